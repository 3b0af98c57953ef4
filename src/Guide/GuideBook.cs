using System;
using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.Guide;

// A character's guide: pages read in order, and moments that interrupt them when something happens.
// The data only; GuideReader decides what shows and when.
internal sealed class GuideBook
{
    internal readonly List<GuidePage> Pages = new();
    internal readonly List<GuideMoment> Moments = new();

    // Null is allowed: a filtered page (`Only(…)?.As(…)`) arrives as null and is simply left out.
    internal GuideBook Add(GuidePage page)
    {
        if (page != null) Pages.Add(page);
        return this;
    }

    internal GuideBook Add(GuideMoment moment)
    {
        if (moment != null) Moments.Add(moment);
        return this;
    }

    internal GuidePage Find(string id)
    {
        for (int i = 0; i < Pages.Count; i++)
            if (Pages[i].Id == id) return Pages[i];
        return null;
    }
}

// What a page's test is given: the body the guide is read for.
internal sealed class GuideContext
{
    internal CharacterBody Body;
}

internal sealed class GuidePage
{
    // The id is what the reader remembers as read; a revised page takes a new id ("…@2") so that
    // readers of the old one see it again.
    internal string Id { get; private set; }
    internal readonly string Title;
    internal readonly GuideCard[] Cards;

    // Null: the page is for every body the book is read for.
    internal Func<GuideContext, bool> When { get; set; }

    internal GuidePage(string id, string title, GuideCard[] cards)
    {
        Id = id;
        Title = title;
        Cards = cards ?? new GuideCard[0];
    }

    internal GuidePage As(string id)
    {
        Id = id;
        return this;
    }

    internal bool Applies(GuideContext context) => When == null || When(context);
}

// A card that shows once its test turns true, pointing on to the page that explains it.
internal sealed class GuideMoment
{
    internal readonly string Id;
    internal readonly string PageId;
    internal readonly Func<GuideContext, bool> When;
    internal readonly GuideCard Card;

    private GuideMoment(string id, string pageId, Func<GuideContext, bool> when, GuideCard card)
    {
        Id = id;
        PageId = pageId;
        When = when;
        Card = card;
    }

    internal static GuideMoment Of(string id, string page, Func<GuideContext, bool> when, GuideCard card) =>
        new(id, page, when, card);
}

// One block of a page. Text may hold {Key} and {Skill:TOKEN} placeholders; the reader fills them in.
internal sealed class GuideCard
{
    internal readonly string Title;
    internal string Text = string.Empty;
    internal Func<GuideContext, string> Live;
    internal GuideTarget Target;
    internal string Task;
    internal Func<CharacterBody, bool> TaskDone;
    internal GuideCap[] Caps = new GuideCap[0];
    internal GuideTimeline Timeline;

    private GuideCard(string title)
    {
        Title = title;
    }

    internal static GuideCard Of(string title) => new(title);

    internal GuideCard Say(string text)
    {
        Text = text ?? string.Empty;
        return this;
    }

    // Shown after the fixed text, worked out for the body each time the card is drawn.
    internal GuideCard SayLive(Func<GuideContext, string> text)
    {
        Live = text;
        return this;
    }

    internal GuideCard At(GuideTarget target)
    {
        Target = target;
        return this;
    }

    internal GuideCard Do(string task, Func<CharacterBody, bool> done)
    {
        Task = task;
        TaskDone = done;
        return this;
    }

    internal GuideCard Keys(params GuideCap[] caps)
    {
        Caps = caps ?? new GuideCap[0];
        return this;
    }

    // What the card documents, the skill tokens it teaches and the code it describes, is for whoever
    // reads the guide's source: the reader draws neither, so neither is kept.
    internal GuideCard Teaches(params string[] nameTokens) => this;

    internal GuideCard Anchored(params Type[] types) => this;

    internal GuideCard Over(GuideTimeline timeline)
    {
        Timeline = timeline;
        return this;
    }
}

// A strip of time under a card: when to press, what each stretch does.
internal sealed class GuideTimeline
{
    internal GuideKey Key;
    internal float Length;
    internal GuideMark[] Marks = new GuideMark[0];
    internal GuideZone[] Zones = new GuideZone[0];
}

internal readonly struct GuideMark
{
    internal readonly float At;
    internal readonly string Label;

    internal GuideMark(float at, string label)
    {
        At = at;
        Label = label;
    }
}

internal readonly struct GuideZone
{
    internal readonly float From;
    internal readonly float To;
    internal readonly string Label;
    internal readonly bool Bad;

    internal GuideZone(float from, float to, string label, bool bad)
    {
        From = from;
        To = to;
        Label = label;
        Bad = bad;
    }
}
