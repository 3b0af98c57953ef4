/*
 * Shows a character's guide on the local player's HUD, one page or moment at a time. A player body
 * with local authority starting picks the book, clears the per-body state and wakes the single
 * reader object. Each frame Update then runs a fixed order: find the HUD, rebuild the panel if
 * needed, refilter the pages, tick tasks, queue moments, pick what to show, draw it and count
 * reading time. The static Read and Ticked sets, the cached books and the one instance outlast
 * each body. So a new body picks up where the last left off, and only its unread pages are shown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace GojoSatoruMod.Guide;

// Reads a character's guide to the local player: when their body starts, the character's book is
// built (once a session), and a small panel on their HUD shows the first unread page that fits the
// body, then the next. Moments cut in when their test turns true. Read ids are kept for the session.
internal sealed class GuideReader : MonoBehaviour
{
    // A page or moment counts as read once it has been on screen this long: three short cards' worth.
    internal const float ReadSeconds = 12f;
    private const float PanelWidth = 380f;
    private const float PanelHeight = 330f;
    private const float Margin = 24f;
    private const float Pad = 12f;
    private const float TitleSize = 18f;
    private const float TitleHeight = 28f;
    private const float BodySize = 13f;
    private const float MarkAlpha = 0.3f;
    private static readonly Color Accent = new Color(1f, 0.86f, 0.45f, 1f);
    private static readonly Color Back = new Color(0.02f, 0.05f, 0.06f, 0.82f);
    /// <summary>
    /// Indexed by GuideCap.Joint, so the order must match that enum's: Beside, Then, Or, Plus.
    /// </summary>
    private static readonly string[] Joints = { "  ", " > ", " or ", " + " };
    /// <summary>
    /// Group 1 is the name and group 2 the optional part after a colon: "{Skill:TOKEN}" gives
    /// "Skill" and "TOKEN", "{Jump}" gives only "Jump".
    /// </summary>
    private static readonly Regex Placeholder = new Regex(@"\{(\w+)(?::([^}]*))?\}");

    // One page or moment as it was put on screen, its text refreshed while it stays there.
    internal sealed class Shown
    {
        /// <summary>
        /// The page or moment id, which is what goes into Read.
        /// </summary>
        internal string Id;
        internal bool Moment;
        internal string Title;
        internal string Text;
        /// <summary>
        /// Rebuilt by Point on every Draw, with one entry per distinct target id, including targets
        /// that found neither a rectangle nor a ghost.
        /// </summary>
        internal readonly List<Aim> Targets = new();
    }

    // Where one of the shown cards points: the HUD part's rectangle, or its ghost while hidden.
    internal struct Aim
    {
        internal string Id;
        internal RectTransform Rect;
        internal GuideGhost Ghost;
    }

    // The reading as it stands, for whoever needs to check it.
    internal static readonly List<GuidePage> Applying = new();
    internal static Shown Current { get; private set; }
    /// <summary>
    /// Keyed by the task's text, so two cards with the same task wording share one tick.
    /// </summary>
    internal static readonly List<string> Ticked = new();
    internal static readonly HashSet<string> Read = new();

    private static CharacterBody Body { get; set; }
    private static GuideBook Book { get; set; }
    /// <summary>
    /// Keyed by character key, and a failed build stores null so it is not retried.
    /// </summary>
    private static readonly Dictionary<string, GuideBook> books = new();
    private static readonly GuideContext context = new();
    private static readonly List<GuideMoment> pending = new();
    /// <summary>
    /// Parallel to Book.Moments by index, holding each test's result on the previous frame; it is
    /// resized whenever a body starts.
    /// </summary>
    private static bool[] wasTrue = new bool[0];
    private static GuideReader instance;

    /// <summary>
    /// A GuidePage, a GuideMoment or null, compared by reference with what Pick returns.
    /// </summary>
    private object onScreen;
    private float onScreenFor;
    private HUD hud;
    private RectTransform container;
    private RectTransform panel;
    private TextMeshProUGUI titleText;
    private TextMeshProUGUI bodyText;
    /// <summary>
    /// Indexed by placement order, not by target; a slot stays null until Place first needs it.
    /// </summary>
    private readonly List<RectTransform> marks = new();
    private bool reportedAnchor;

    internal static void Install()
    {
        CharacterBody.onBodyStartGlobal += BodyStarted;
        JujutsuGuideTargets.RegisterGameHud();
    }

    private static void BodyStarted(CharacterBody started)
    {
        // Other bodies, such as remote players or monsters, leave the reading as it is.
        if (!started || !started.isPlayerControlled || !started.hasEffectiveAuthority) return;
        JujutsuCharacter character = CharacterFor(started);
        Book = character != null ? BookFor(character) : null;
        // Body is set only when a book exists, so a character whose guide failed to build is
        // treated like one without a guide, and Update then hides the panel.
        Body = Book != null ? started : null;
        Applying.Clear();
        pending.Clear();
        // Sized here so that index i always refers to Book.Moments[i].
        wasTrue = new bool[Book != null ? Book.Moments.Count : 0];
        if (Body == null) return;

        if (!instance)
        {
            var manager = new GameObject("JujutsuGuideReader");
            DontDestroyOnLoad(manager);
            instance = manager.AddComponent<GuideReader>();
        }
        // A new body (the curse after a death) starts its reading afresh.
        instance.Leave();
        // character is not null here, because Body is only set when a book was found for a
        // character.
        Plugin.Log.LogInfo("guide: reading character=" + character.Key + " body=" + BodyName(started));
    }

    // The character whose body this is, or who lists it among the bodies its guide is read for.
    private static JujutsuCharacter CharacterFor(CharacterBody body)
    {
        // A character's own body wins; only then are other characters' GuideBodies lists searched,
        // in JujutsuCharacters.All order.
        JujutsuCharacter own = JujutsuCharacters.ForBody(body);
        if (own?.Guide != null) return own;
        string name = BodyName(body);
        foreach (JujutsuCharacter character in JujutsuCharacters.All)
            if (character.Guide != null && character.GuideBodies != null && Array.IndexOf(character.GuideBodies, name) >= 0)
                return character;
        return null;
    }

    /// <summary>
    /// Matches the prefab name, so "SomeBody(Clone)" compares as "SomeBody".
    /// </summary>
    private static string BodyName(CharacterBody body) =>
        body.gameObject.name.Replace("(Clone)", string.Empty).Trim();

    // Built once a session, even when building failed: a broken guide is not rebuilt on every spawn.
    private static GuideBook BookFor(JujutsuCharacter character)
    {
        // A null key maps to the empty string, so all characters without a key share one cached
        // book.
        string key = character.Key ?? string.Empty;
        if (books.TryGetValue(key, out GuideBook book)) return book;
        try
        {
            book = character.Guide();
            Plugin.Log.LogInfo("guide: built character=" + key + " pages=" + (book?.Pages.Count ?? 0) +
                " moments=" + (book?.Moments.Count ?? 0));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("guide: build failed character=" + key + " ex=" + ex);
        }
        books[key] = book;
        return book;
    }

    private void Update()
    {
        // A destroyed body tests false, which gives no HUD and hides the panel.
        HUD found = Body ? JujutsuHudAnchor.For(Body.gameObject) : null;
        if (!found)
        {
            Leave();
            return;
        }
        // Rebuilt when the HUD changes or when the panel was destroyed along with an old HUD.
        if (found != hud || !panel) Build(found);
        // With no container, Build leaves panel unset, so this frame shows nothing and the next
        // frame tries Build again.
        if (!panel) return;

        context.Body = Body;
        // Refilled every frame, so a page whose When turns false drops out at once, and TickTasks
        // and Pick both see this frame's list.
        Applying.Clear();
        foreach (GuidePage page in Book.Pages)
            if (page.Applies(context)) Applying.Add(page);
        TickTasks();
        PollMoments();
        object next = Pick();
        // Keeps the same object on screen without resetting its timer.
        if (next != onScreen) Open(next);
        if (onScreen == null)
        {
            if (panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
            return;
        }

        if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
        Draw();
        onScreenFor += Time.deltaTime;
        // Read.Add is true only the first time, so the log line appears once. At 60 frames a
        // second, 12 s is 720 frames, and on the next frame Pick passes the read item by.
        if (onScreenFor >= ReadSeconds && Read.Add(Current.Id))
            Plugin.Log.LogInfo("guide: read id=" + Current.Id);
    }

    // A task ticks the first time its test holds, whether or not its page is on screen.
    private static void TickTasks()
    {
        foreach (GuidePage page in Applying)
        {
            foreach (GuideCard card in page.Cards)
            {
                // The test is given the body, not the context, and runs each frame until it first
                // holds.
                if (card?.TaskDone == null || Ticked.Contains(card.Task) || !card.TaskDone(Body)) continue;
                Ticked.Add(card.Task);
                Plugin.Log.LogInfo("guide: task done page=" + page.Id + " task=" + card.Task);
            }
        }
    }

    // A moment is queued on the frame its test turns true, unless it was read already.
    private void PollMoments()
    {
        List<GuideMoment> moments = Book.Moments;
        for (int i = 0; i < moments.Count; i++)
        {
            GuideMoment moment = moments[i];
            // A moment with no test never fires.
            bool now = moment.When != null && moment.When(context);
            // Fires only on a false-to-true edge, and not for a moment already read, already on
            // screen or already queued.
            if (now && !wasTrue[i] && !Read.Contains(moment.Id) && moment != onScreen && !pending.Contains(moment))
                pending.Add(moment);
            // Updated even when nothing is queued, so a test that stays true queues its moment
            // once and must turn false before it can queue again.
            wasTrue[i] = now;
        }
    }

    // A moment stays until read; then queued moments; then the first unread page that fits the body.
    private object Pick()
    {
        // An unread moment on screen is never replaced, not even by a queued moment.
        if (onScreen is GuideMoment showing && !Read.Contains(showing.Id)) return showing;
        if (pending.Count > 0)
        {
            // Queued moments come out first in, first out.
            GuideMoment moment = pending[0];
            pending.RemoveAt(0);
            return moment;
        }
        // Pages follow the book's order, filtered by Applying.
        foreach (GuidePage page in Applying)
            if (!Read.Contains(page.Id)) return page;
        return null;
    }

    private void Open(object next)
    {
        onScreen = next;
        onScreenFor = 0f;
        // Marks are destroyed, not reused, between different items.
        ClearMarks();
        Current = null;
        if (next == null) return;

        Current = new Shown { Id = next is GuideMoment moment ? moment.Id : ((GuidePage)next).Id, Moment = next is GuideMoment };
        Plugin.Log.LogInfo("guide: shown id=" + Current.Id + " moment=" + Current.Moment);
    }

    private void Leave()
    {
        if (onScreen != null) Open(null);
        if (panel && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
    }

    private void Build(HUD found)
    {
        hud = found;
        ClearMarks();
        // Marks are cleared first because they may be parented under the old HUD's parts.
        if (panel) Destroy(panel.gameObject);
        container = JujutsuHudAnchor.Container(found, ref reportedAnchor);
        if (!container) return;

        var panelObject = new GameObject("JujutsuGuide", typeof(RectTransform));
        panel = (RectTransform)panelObject.transform;
        panel.SetParent(container, false);
        // Hung from the right edge of the container and centred vertically, then moved 24 left by
        // Margin.
        panel.anchorMin = new Vector2(1f, 0.5f);
        panel.anchorMax = new Vector2(1f, 0.5f);
        panel.pivot = new Vector2(1f, 0.5f);
        panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        panel.anchoredPosition = new Vector2(-Margin, 0f);
        JujutsuHudAnchor.Fill(panel, "Back", Back, 0f);

        titleText = JujutsuHudAnchor.Text(panel, "Title", TitleSize, Accent);
        titleText.fontStyle = FontStyles.Bold;
        titleText.alignment = TextAlignmentOptions.TopLeft;
        // The title is 356 wide with 12 of padding on each side, 28 high, and starts 12 below the
        // panel's top.
        Lay(titleText.rectTransform, new Vector2(0f, 1f), new Vector2(-2f * Pad, TitleHeight), new Vector2(Pad, -Pad));
        bodyText = JujutsuHudAnchor.Text(panel, "Body", BodySize, Color.white);
        bodyText.alignment = TextAlignmentOptions.TopLeft;
        bodyText.enableWordWrapping = true;
        // The body stretches both ways: its height is 330 - (28 + 36) = 266, and its top sits 28 +
        // 24 = 52 below the panel top. That leaves a 12 gap under the title and 12 at the bottom
        // (52 + 266 = 318).
        Lay(bodyText.rectTransform, new Vector2(0f, 0f), new Vector2(-2f * Pad, -(TitleHeight + 3f * Pad)),
            new Vector2(Pad, -(TitleHeight + 2f * Pad)));
        // Hidden until Update has something to show.
        panelObject.SetActive(false);
    }

    // Stretched across the panel's width, hung from its top edge.
    private static void Lay(RectTransform rect, Vector2 anchorMin, Vector2 size, Vector2 position)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    private void Draw()
    {
        var text = new StringBuilder();
        if (onScreen is GuideMoment moment)
        {
            Current.Title = Resolve(moment.Card.Title);
            // Drawn without its title, because that title becomes the panel's title.
            AppendCard(text, moment.Card, false);
            GuidePage page = Book.Find(moment.PageId);
            // Points to the page the moment belongs to, by that page's title.
            if (page != null) text.Append("\n\nMore: ").Append(page.Title);
            Point(new[] { moment.Card });
        }
        else
        {
            var page = (GuidePage)onScreen;
            Current.Title = Resolve(page.Title);
            foreach (GuideCard card in page.Cards)
                if (card != null) AppendCard(text, card, true);
            Point(page.Cards);
        }
        // The whole text is resolved at once, so placeholders in live text, task lines and the
        // page link are filled too.
        Current.Text = Resolve(text.ToString());
        // Draw runs every frame; comparing first means the text components are set only when the
        // resolved text actually changed, for example a live value or a key binding.
        if (titleText.text != Current.Title) titleText.text = Current.Title;
        if (bodyText.text != Current.Text) bodyText.text = Current.Text;
    }

    private void AppendCard(StringBuilder text, GuideCard card, bool titled)
    {
        var lines = new List<string>();
        string head = titled ? card.Title : string.Empty;
        string caps = Caps(card.Caps);
        // With title "Dash" and caps "[M1] > [A]×2", the head reads "Dash   [M1] > [A]×2".
        if (caps.Length > 0) head = head.Length > 0 ? head + "   " + caps : caps;
        if (head.Length > 0) lines.Add(head);
        string say = card.Text;
        string live = card.Live != null ? card.Live(context) : null;
        if (!string.IsNullOrEmpty(live)) say = say.Length > 0 ? say + " " + live : live;
        if (say.Length > 0) lines.Add(say);
        if (card.Timeline != null) lines.Add(Timeline(card.Timeline));
        if (card.Task != null) lines.Add((Ticked.Contains(card.Task) ? "[x] " : "[ ] ") + card.Task);
        // Cards are separated by a blank line; a card with no lines still adds that separator.
        if (text.Length > 0) text.Append("\n\n");
        text.Append(string.Join("\n", lines));
    }

    private string Caps(GuideCap[] caps)
    {
        var text = new StringBuilder();
        foreach (GuideCap cap in caps)
        {
            if (cap == null) continue;
            // The separator goes before each cap except the first non-null one, so the first cap's
            // Join is never used. Tap(Secondary), Words("sealed").Then reads "[key] > sealed".
            if (text.Length > 0) text.Append(Joints[(int)cap.Join]);
            text.Append(Cap(cap));
            if (cap.Label != null) text.Append(" (").Append(cap.Label).Append(')');
        }
        return text.ToString();
    }

    private string Cap(GuideCap cap)
    {
        string key = "[" + KeyName(cap.Key) + "]";
        switch (cap.Kind)
        {
            case GuideCap.Press.Hold: return "hold " + key;
            case GuideCap.Press.Twice: return key + "×2";
            case GuideCap.Press.Again: return key + " again";
            case GuideCap.Press.Dead: return key + " does nothing";
            case GuideCap.Press.Words: return cap.Text;
            default: return key;
        }
    }

    // "letter lit · 0.8s · 2.5s: ends", then each stretch with its span.
    private string Timeline(GuideTimeline timeline)
    {
        var text = new StringBuilder();
        // Marks share one line, joined by " · ".
        if (timeline.Key != GuideKey.None) text.Append('[').Append(KeyName(timeline.Key)).Append("] ");
        for (int i = 0; i < timeline.Marks.Length; i++)
            text.Append(i > 0 ? " · " : string.Empty).Append(timeline.Marks[i].Label);
        for (int i = 0; i < timeline.Zones.Length; i++)
        {
            GuideZone zone = timeline.Zones[i];
            // The first zone starts a new line and later zones are joined by ", ".
            text.Append(i > 0 ? ", " : "\n").Append(zone.Label).Append(' ')
                .Append(GuideText.Number(zone.From)).Append('–').Append(GuideText.Seconds(zone.To))
                .Append(zone.Bad ? " (bad)" : string.Empty);
        }
        return text.ToString();
    }

    // {Skill:TOKEN} → the token's text; {Key} → the bound key's name. Anything else stays as written.
    private string Resolve(string text) => Placeholder.Replace(text ?? string.Empty, match =>
    {
        string name = match.Groups[1].Value;
        // Group 2 succeeds only when a colon was written, so "{Other:X}" stays as written.
        if (match.Groups[2].Success)
            return name == "Skill" ? Language.GetString(match.Groups[2].Value) : match.Value;
        // Enum.IsDefined compares names case-sensitively, so "{jump}" stays as written while
        // "{Jump}" becomes the bound key.
        return Enum.IsDefined(typeof(GuideKey), name)
            ? KeyName((GuideKey)Enum.Parse(typeof(GuideKey), name))
            : match.Value;
    });

    // An unbound key (another character's extra key) is named rather than left blank.
    private string KeyName(GuideKey key)
    {
        string label = GuideText.Label(hud, key);
        // With no label, the enum name is shown, for example "Rct".
        return string.IsNullOrEmpty(label) ? key.ToString() : label;
    }

    // One mark per distinct target of the shown cards, on the HUD part or where its ghost says.
    private void Point(GuideCard[] cards)
    {
        Current.Targets.Clear();
        int placed = 0;
        foreach (GuideCard card in cards)
        {
            string id = card?.Target?.Id;
            if (id == null || Current.Targets.Exists(aim => aim.Id == id)) continue;
            JujutsuGuideTargets.Resolve(hud, id, out RectTransform rect, out GuideGhost ghost);
            Current.Targets.Add(new Aim { Id = id, Rect = rect, Ghost = ghost });
            // Only resolved targets use a mark slot, so placed counts the marks in use.
            if (rect || ghost != null) Place(placed++, rect, ghost);
        }
        // Leftover marks are hidden rather than destroyed, ready for the next frame.
        for (int i = placed; i < marks.Count; i++)
            if (marks[i] && marks[i].gameObject.activeSelf) marks[i].gameObject.SetActive(false);
    }

    private void Place(int index, RectTransform rect, GuideGhost ghost)
    {
        while (marks.Count <= index) marks.Add(null);
        RectTransform mark = marks[index];
        if (!mark) mark = marks[index] = Mark();
        Transform parent = rect ? rect : container;
        // Layout is applied only when the mark moves to a new parent; a mark that stays where it
        // is keeps the layout it already has.
        if (mark.parent != parent)
        {
            mark.SetParent(parent, false);
            if (rect) Cover(mark);
            else Ghost(mark, ghost);
        }
        if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
    }

    private RectTransform Mark()
    {
        var markObject = new GameObject("GuideMark", typeof(RectTransform));
        var mark = (RectTransform)markObject.transform;
        // Born on the panel, so that Place lays it out wherever it goes first.
        mark.SetParent(panel, false);
        JujutsuHudAnchor.Fill(mark, "Tint", new Color(Accent.r, Accent.g, Accent.b, MarkAlpha), 0f);
        return mark;
    }

    private static void Cover(RectTransform mark)
    {
        // Fills the target part's rectangle exactly.
        mark.anchorMin = new Vector2(0f, 0f);
        mark.anchorMax = new Vector2(1f, 1f);
        mark.pivot = new Vector2(0.5f, 0.5f);
        mark.sizeDelta = new Vector2(0f, 0f);
        mark.anchoredPosition = new Vector2(0f, 0f);
    }

    private static void Ghost(RectTransform mark, GuideGhost ghost)
    {
        // The anchor is at the container's centre with a bottom-left pivot, so the ghost's X and Y
        // place its lower-left corner relative to that centre.
        mark.anchorMin = new Vector2(0.5f, 0.5f);
        mark.anchorMax = new Vector2(0.5f, 0.5f);
        mark.pivot = new Vector2(0f, 0f);
        mark.sizeDelta = new Vector2(ghost.Width, ghost.Height);
        mark.anchoredPosition = new Vector2(ghost.X, ghost.Y);
    }

    private void ClearMarks()
    {
        foreach (RectTransform mark in marks)
            if (mark) Destroy(mark.gameObject);
        marks.Clear();
    }
}
