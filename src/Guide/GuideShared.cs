using System;
using System.Collections.Generic;
using System.Text;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Guide;

// Pages every jujutsu character's guide shares, filled in with the character's own figures.
internal static class GuideShared
{
    private static readonly HashSet<string> reported = new();

    internal static GuidePage Page(string id, string title, params GuideCard[] cards) => new(id, title, cards);

    // Only for the character's own body: a form it takes later (a GuideBodies body) starts mid-run.
    internal static GuidePage Welcome()
    {
        GuidePage page = Page("welcome", "Welcome",
            GuideCard.Of("This guide")
                .Say("Pages like this one teach your character as you play. Each stays a while, then the next one that fits what you are doing takes its place."),
            GuideCard.Of("Tasks and pointers")
                .Say("A box ticks when you do what a card asks. A frame marks the part of your screen a card talks about."));
        page.When = context => context?.Body && JujutsuCharacters.ForBody(context.Body) != null;
        return page;
    }

    internal static GuidePage Energy(GuideEnergy energy)
    {
        var cards = new List<GuideCard>
        {
            GuideCard.Of("Your cursed energy")
                .Say("Skills with a cost pay it from your cursed energy bar, whether they connect or not. Short of it, they wait.")
        };
        if (energy.Pays.Count > 0)
            cards.Add(GuideCard.Of("Earn it back").Say("Landed blows pay energy back: " + List(energy.Pays) + "."));
        if (energy.Spends.Count > 0)
            cards.Add(GuideCard.Of("Spent as you go").Say("Some things cost as they go: " + List(energy.Spends) + "."));
        return Page("energy", "Cursed energy", cards.ToArray());
    }

    internal static GuidePage Domain(GuideDomain domain) => Page("domain", "Your domain",
        GuideCard.Of("It stands " + GuideText.Seconds(domain.Seconds))
            .Say("A domain stands " + GuideText.Seconds(domain.Seconds) + " where it was cast. Its wall divides: blows do not cross it, in or out."),
        GuideCard.Of("Keep it, or let it fall")
            .Keys(GuideCap.Tap(GuideKey.Domain).Labelled("keep it up"), GuideCap.Hold(GuideKey.Domain).Labelled("let it fall").Or)
            .Say("While it stands, tap {Domain} to keep it up past its time, paying energy every second; hold {Domain} to let it fall early and take back part of its cost. Its cooldown waits until it falls.")
            .At(GuideTarget.Strip(GuideKey.Domain)));

    // A live line that cannot break the page: if it throws, the fixed text shows and the failure is
    // logged once under `where`.
    internal static Func<GuideContext, string> Safe(string where, Func<GuideContext, string> live, string fallback) =>
        context =>
        {
            try
            {
                return live(context);
            }
            catch (Exception ex)
            {
                if (reported.Add(where))
                    Plugin.Log?.LogWarning("guide: live text failed where=" + where + " ex=" + ex.Message);
                return fallback;
            }
        };

    private static string List(List<GuideEnergy.Amount> amounts)
    {
        var text = new StringBuilder();
        for (int i = 0; i < amounts.Count; i++)
        {
            if (i > 0) text.Append(", ");
            text.Append(amounts[i].What).Append(' ').Append(GuideText.Number(amounts[i].Value));
        }
        return text.ToString();
    }
}

// The energy a character's skills give back and spend as they go, as its energy page states them.
internal sealed class GuideEnergy
{
    internal readonly struct Amount
    {
        internal readonly string What;
        internal readonly float Value;

        internal Amount(string what, float value)
        {
            What = what;
            Value = value;
        }
    }

    internal readonly List<Amount> Pays = new();
    internal readonly List<Amount> Spends = new();

    internal static GuideEnergy Of() => new();

    // `skillText` may be a {Skill:TOKEN} placeholder.
    internal GuideEnergy Pay(string skillText, float amount)
    {
        Pays.Add(new Amount(skillText, amount));
        return this;
    }

    internal GuideEnergy Spend(string what, float amount)
    {
        Spends.Add(new Amount(what, amount));
        return this;
    }
}

// The character's domain, as the shared domain page states it.
internal sealed class GuideDomain
{
    internal readonly float Seconds;

    private GuideDomain(float seconds)
    {
        Seconds = seconds;
    }

    internal static GuideDomain Of(float seconds) => new(seconds);
}
