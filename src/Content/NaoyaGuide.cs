/*
 * Builds the guide book for the Naoya survivor. It is a fixed run of pages plus two triggered
 * moments. Each page carries a predicate on the GuideContext, so a page shows only for the
 * matching form (living body or flying curse) and the matching utility (step-by-step trace run or
 * glass lane). Cards hold text with placeholders such as {Primary} and {Skill:token}, targets to
 * highlight, and completion checks that take a CharacterBody. All body checks read one shared
 * BodyParts cache, so component lookups are repeated only when the queried body changes.
 */
using System;
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.States;
using RoR2;
using RoR2.Skills;

namespace GojoSatoruMod.Content;

internal static class NaoyaGuide
{
    /// <summary>
    /// Skill name tokens, wrapped by Skill into {Skill:...} placeholders. Corridor is also compared
    /// against the utility skill's skillNameToken in RunsLane, so it must match the token on the
    /// lane skill's SkillDef.
    /// </summary>
    private const string Kicks = "CODEX_NAOYA_PRIMARY_NAME";
    private const string Palm = "CODEX_NAOYA_SECONDARY_NAME";
    private const string Break = "CODEX_NAOYA_SHATTER_NAME";
    private const string Trace = "CODEX_NAOYA_UTILITY_NAME";
    private const string Corridor = "CODEX_NAOYA_CORRIDOR_NAME";
    private const string Frames = "CODEX_NAOYA_SPECIAL_NAME";
    private const string Palace = "CODEX_NAOYA_DOMAIN_NAME";
    private const string Blade = "CODEX_NAOYA_BLEEDOUT_NAME";
    private const string Step = "CODEX_NAOYA_SIDESTEP_NAME";
    private const string CursePalace = "CODEX_NAOYA_CURSE_DOMAIN_NAME";
    /// <summary>
    /// Page ids are shared between a page and a moment. SelfSealed points at RunTrapsPage, which is
    /// the id given to RunTraps, and Risen points at CursePage, the id given to Curse. Changing one
    /// side of a pair breaks the link.
    /// </summary>
    private const string RunTrapsPage = "naoya.run.traps@2";
    private const string CursePage = "naoya.curse";

    internal static GuideBook Build()
    {
        // The trace-run energy sheet lists landed kicks paying HitRestore, the break paying 5, and
        // each answered run letter spending TraceStepEnergy. The lane sheet on the next line is
        // the same without the per-letter spend, since the lane has no letters.
        GuideEnergy run = GuideEnergy.Of().Pay(Skill(Kicks), NaoyaSurvivor.Costs.HitRestore).Pay(Skill(Break), 5f)
            .Spend("each run letter", NaoyaSurvivor.Costs.TraceStepEnergy);
        GuideEnergy lane = GuideEnergy.Of().Pay(Skill(Kicks), NaoyaSurvivor.Costs.HitRestore).Pay(Skill(Break), 5f);
        GuideDomain dome = GuideDomain.Of(NaoyaDomainField.BaseSeconds);
        GuideBook book = new();
        // The order here is the reading order. Man pages are hidden in curse form, and RunsTrace
        // and RunsLane pick between the two utility variants. Only passes a null page through
        // unchanged, which is why the lane energy page's As call uses ?.; the run energy page is
        // renamed before gating instead.
        book.Add(GuideShared.Welcome()).Add(Man(Different()))
            .Add(Man(KickPage()))
            .Add(Only(GuideShared.Energy(run).As("energy@2"), RunsTrace))
            .Add(Only(GuideShared.Energy(lane), RunsLane)?.As("naoya.energy.lane@2"))
            .Add(Man(SealPage()))
            .Add(Only(RunPage(), RunsTrace)).Add(Only(RunTraps(), RunsTrace))
            .Add(Only(LanePage(), RunsLane))
            .Add(Man(RoomPage()))
            .Add(Man(StabPage()))
            .Add(Man(PalacePage()))
            .Add(Man(GuideShared.Domain(dome)))
            .Add(Curse());
        // Moments are added after every page, and each one refers back to a page by its id.
        book.Add(SelfSealed()).Add(Risen());
        return book;
    }

    private static GuidePage Different()
    {
        // The card completes once FilmFull reports the film full on the current body.
        GuideCard film = GuideCard.Of("Your film")
            .Say("The cells over your skills are your film: moving and landed blows fill it, standing drains it. Each makes you faster.")
            .At(GuideTarget.Registered("naoya.film"))
            .Do("Fill your film", FilmFull)
            .Anchored(typeof(NaoyaFilm), typeof(NaoyaFilmHud));
        // The static text is left empty and the live text is picked per context. It shows the lane
        // line when RunsLane holds and the trace line otherwise. The label string and a second
        // TraceLine are handed to GuideShared.Safe along with the selector.
        GuideCard utility = GuideCard.Of("Your {Utility}").Keys(GuideCap.Tap(GuideKey.Utility))
            .Say(string.Empty).SayLive(GuideShared.Safe("naoya.different card=2 part=Live", context => RunsLane(context) ? CorridorLine() : TraceLine(), TraceLine()))
            .At(GuideTarget.Skill(SkillSlot.Utility)).Teaches(Trace, Corridor);
        // Dead caps show Side1, Stance and Rct as keys with no action for this survivor. The
        // target highlights the whole side-skill strip.
        GuideCard keys = GuideCard.Of("Keys that do nothing").Keys(GuideCap.Dead(GuideKey.Side1), GuideCap.Dead(GuideKey.Stance), GuideCap.Dead(GuideKey.Rct))
            .Say("{Side1}, {Stance} and {Rct} do nothing on you. Your extra keys are {Side2} and {Domain}.")
            .At(GuideTarget.StripAll).Anchored(typeof(NaoyaSideSkillController), typeof(NaoyaSurvivor));
        return GuideShared.Page("naoya.different", "What is different", film, utility, keys);
    }

    private static string TraceLine() => "{Utility} is " + Skill(Trace) +
        ", a run step by step: press the letter shown over your crosshair, and your camera steers.";

    private static string CorridorLine() => "{Utility} is " + Skill(Corridor) +
        ": a lane of glass laid down your aim, then run through at speed.";

    private static GuidePage KickPage()
    {
        // Used only to build the text below, so it has to be kept in step with the sidestep's real
        // cooldown by hand.
        float cooldown = 3f;
        GuideCard row = GuideCard.Of("{Primary}: free kicks").Keys(GuideCap.Hold(GuideKey.Primary).Labelled("keeps kicking"))
            .Say("Hold {Primary} to keep kicking, every third a heel that throws. They hit only at your level. Free; landed kicks pay energy.")
            .At(GuideTarget.Skill(SkillSlot.Primary)).Teaches(Kicks);
        GuideCard side = GuideCard.Of("Double-tap to sidestep").Keys(GuideCap.Twice(GuideKey.MoveLeft), GuideCap.Twice(GuideKey.MoveRight).Or)
            .Say("Tap {MoveLeft} or {MoveRight} twice, quickly: a long step that way, still facing your aim." +
                " Free, one every " + GuideText.Seconds(cooldown) + ".")
            .Do("Sidestep once", Sidestepping).Teaches(Step);
        return GuideShared.Page("naoya.kicks", "Kicks and sidestep", row, side);
    }

    private static GuidePage SealPage()
    {
        GuideCard seal = GuideCard.Of("{Secondary}: seal in glass")
            .Keys(GuideCap.Tap(GuideKey.Secondary), GuideCap.Words("sealed").Then)
            .Say("{Secondary} palms the nearest enemy you aim at, close by. It and all near it are sealed for " +
                GuideText.Seconds(1f) + ", more on a full film.")
            .At(GuideTarget.Skill(SkillSlot.Secondary)).Do("Seal an enemy in glass", ShatterOpen).Teaches(Palm);
        GuideCard shatter = GuideCard.Of("{Secondary} again breaks it")
            .Keys(GuideCap.Tap(GuideKey.Secondary), GuideCap.Again(GuideKey.Secondary).Then, GuideCap.Words("all break").Then)
            .Say("While that glass stands, {Secondary} is " + Skill(Break) + ": it breaks all of it at once, from any distance, for heavy damage. Free.")
            .At(GuideTarget.Skill(SkillSlot.Secondary)).Do("Break the glass: {Secondary} again", Breaking).Teaches(Palm, Break);
        GuideCard sealed_ = GuideCard.Of("Sealed: held and hurt")
            .Say("A sealed enemy is pinned and takes more damage from you and everyone else. Big ones may still attack.")
            .Anchored(typeof(NaoyaHold), typeof(NaoyaFrameMark));
        return GuideShared.Page("naoya.seal", "Seal and shatter", seal, shatter, sealed_);
    }

    /// <summary>
    /// Each card targets the registered "naoya.trace" element where it has one. The last card has
    /// no target because it explains camera steering rather than a HUD part.
    /// </summary>
    private static GuidePage RunPage() => GuideShared.Page("naoya.run", "How to run",
        GuideCard.Of("{Utility} plants you").Keys(GuideCap.Tap(GuideKey.Utility), GuideCap.Words("a letter shows").Then)
            .Say("Tap {Utility}: you plant your feet and a big letter lights over your crosshair. Nothing moves you until you press it.")
            .At(GuideTarget.Registered("naoya.trace")).Teaches(Trace),
        GuideCard.Of("Press the letter shown").Keys(GuideCap.Tap(GuideKey.MoveLeft), GuideCap.Tap(GuideKey.MoveBack).Then, GuideCap.Tap(GuideKey.MoveRight).Then, GuideCap.Again(GuideKey.MoveLeft).Then)
            .Say("The letters go {MoveLeft}, {MoveBack}, {MoveRight}, round again. Each right one buys one step. Press each once.")
            .At(GuideTarget.Registered("naoya.trace"))
            .Do("Answer " + GuideText.Number(3f) + " letters in one run", AnsweredQueue).Teaches(Trace),
        GuideCard.Of("The camera steers").Keys(GuideCap.Tap(GuideKey.Look).Labelled("look"), GuideCap.Words("then the letter").Then)
            .Say("Each step goes where your camera looks, not where the letter points. All near your path is hurt and sealed.")
            .Teaches(Trace));

    private static GuidePage RunTraps()
    {
        float fast = NaoyaTraceState.QuickSeconds;
        float slow = NaoyaTraceState.SlowSeconds;
        float end = NaoyaTraceState.KeySeconds;
        // Places the boundary between the "grows" and "shrinks" zones 8/22 of the way from slow
        // toward fast. For example, with fast 1 and slow 2, turn = 2 + (1 − 2)·8/22 ≈ 1.64. The
        // zones line up in order only when fast < slow and end is at least turn.
        float turn = slow + (fast - slow) * 8f / 22f;
        GuideCard answer = GuideCard.Of("Answer fast to go far");
        // The timeline spans from the letter lighting up (0) to end, when an unanswered letter
        // ends the run. Only the last zone is flagged true, marking it as the shrinking, bad part
        // of the window.
        GuideTimeline timeline = new GuideTimeline
        {
            Key = GuideKey.None,
            Length = end,
            Marks = new[]
            {
                new GuideMark(0f, "letter lit"),
                new GuideMark(fast, GuideText.Seconds(fast)),
                new GuideMark(end, GuideText.Seconds(end) + ": ends")
            },
            Zones = new[]
            {
                new GuideZone(0f, fast, "grows most", false),
                new GuideZone(fast, turn, "grows", false),
                new GuideZone(turn, end, "shrinks", true)
            }
        };
        // The builder returns the card, so the result of Over is reassigned to answer before the
        // text and target are added.
        answer = answer.Over(timeline)
            .Say("Answer within " + GuideText.Seconds(fast) + " and each step grows; slow answers shrink it. Steps open at " +
                GuideText.Share(NaoyaTraceState.WindUpStart) + " and are full " + GuideText.Seconds(NaoyaTraceState.WindUpSeconds) + " in. A letter left " +
                GuideText.Seconds(end) + " ends the run.")
            .At(GuideTarget.Registered("naoya.trace")).Teaches(Trace);
        // Targets the Framed buff icon, the same one SelfSealed watches, so the card points at
        // what the player sees when the trap springs.
        GuideCard wrong = GuideCard.Of("A wrong letter seals you")
            .Keys(GuideCap.Twice(GuideKey.MoveLeft).Labelled("double tap"), GuideCap.Words("sealed").Then)
            .Say("A wrong letter seals you in glass and empties your film. So does a double tap: its second press answers the next letter.")
            .At(FramedIcon()).Teaches(Trace).Anchored(typeof(NaoyaSealedState));
        GuideCard stop = GuideCard.Of("Stop with no penalty")
            .Keys(GuideCap.Again(GuideKey.Utility), GuideCap.Tap(GuideKey.Jump).Or, GuideCap.Words("run ends").Then)
            .Say("{Utility} again or {Jump} ends the run: every seal stays and the film you gained is kept.")
            .Teaches(Trace);
        return GuideShared.Page(RunTrapsPage, "Running on", answer, wrong, stop);
    }

    private static GuidePage LanePage() => GuideShared.Page("naoya.corridor", Skill(Corridor),
        GuideCard.Of("Lay a lane, then run it").Keys(GuideCap.Tap(GuideKey.Utility), GuideCap.Words("lane sealed").Then)
            .Say("{Utility} lays glass down your aim, sealing all inside, then you charge through it, breaking the glass round each body.")
            .At(GuideTarget.Skill(SkillSlot.Utility)).Teaches(Corridor),
        GuideCard.Of("Aim it to fly").Say("Aimed up it climbs, aimed down it lies level. Off the far end you fly on until you touch something. No steering.")
            .Teaches(Corridor));

    private static GuidePage RoomPage()
    {
        // Seal duration text comes from NaoyaStompState.SealSeconds, so it follows that constant.
        // The secondary's seal text above uses a literal 1 second instead.
        GuideCard seal = GuideCard.Of("{Special}: seal the room")
            .Keys(GuideCap.Tap(GuideKey.Special), GuideCap.Words("room sealed").Then)
            .Say("{Special} brings your heel down: all around you is hurt and sealed in violet glass for " +
                GuideText.Seconds(NaoyaStompState.SealSeconds) + ", more on a full film.")
            .At(GuideTarget.Skill(SkillSlot.Special)).Teaches(Frames);
        // Keys show Special then Secondary, because Secondary turns into the break skill only
        // while this glass stands.
        GuideCard shatter = GuideCard.Of("Then {Secondary} breaks it")
            .Keys(GuideCap.Tap(GuideKey.Special), GuideCap.Tap(GuideKey.Secondary).Then, GuideCap.Words("all break").Then)
            .Say("While the violet glass stands, {Secondary} is " + Skill(Break) + " for the whole room: all of it breaks at once. Free.")
            .At(GuideTarget.Skill(SkillSlot.Secondary)).Teaches(Frames, Palm);
        return GuideShared.Page("naoya.frames", "The sealed room", seal, shatter);
    }

    private static GuidePage StabPage()
    {
        // Targets the Side2 strip slot rather than a skill slot, since the stab sits on the side
        // key.
        GuideCard cut = GuideCard.Of("{Side2}: the long stab")
            .Keys(GuideCap.Tap(GuideKey.Side2), GuideCap.Words("whole line").Then)
            .Say("{Side2} stabs down your aim, up or down too, striking everything far along that line at once. All it hits bleeds.")
            .At(GuideTarget.Strip(GuideKey.Side2)).Teaches(Blade);
        GuideCard bleeding = GuideCard.Of("Stab what already bleeds")
            .Say("Stab something already bleeding and it hemorrhages too. Broken glass leaves bleeds: break it, then stab.")
            .At(GuideTarget.Strip(GuideKey.Side2)).Teaches(Blade);
        return GuideShared.Page("naoya.blade", Skill(Blade), cut, bleeding);
    }

    private static GuidePage PalacePage()
    {
        // Same Palace token is used here for the normal cast; the curse version teaches
        // CursePalace instead.
        GuideCard cast = GuideCard.Of("{Domain}: the palace")
            .Keys(GuideCap.Tap(GuideKey.Domain))
            .Say("{Domain} raises a wide dome that stays where you cast it. Every enemy inside is slowed to a crawl.")
            .At(GuideTarget.Strip(GuideKey.Domain)).Teaches(Palace);
        GuideCard punish = GuideCard.Of("Still enemies are hurt most")
            .Say("Each tick it hurts enemies inside for moving and for lagging your pace. Still or sealed, they are hurt near the most.")
            .Teaches(Palace);
        return GuideShared.Page("naoya.palace", Skill(Palace), cast, punish);
    }

    private static GuidePage Curse()
    {
        // Display-only literal. Risen repeats 15 on its own, so both must change together if the
        // fuse length changes.
        float hold = 15f;
        // The threshold is read from NaoyaCurseForm.EnergyThreshold and shown as a share, so this
        // text tracks that constant.
        GuideCard risen = GuideCard.Of("Die holding energy")
            .Say("Die holding " + GuideText.Share(NaoyaCurseForm.EnergyThreshold) + " of your energy or more and you rise as a flying curse. " +
                "It burns down in about " + GuideText.Seconds(hold) + "; kills add time.")
            .Anchored(typeof(NaoyaCurseForm));
        GuideCard flight = GuideCard.Of("Flying as the curse")
            .Keys(GuideCap.Hold(GuideKey.Jump), GuideCap.Hold(GuideKey.MoveForward).Plus, GuideCap.Words("climb").Then)
            .Say("Move keys fly where you look; {Jump} with a direction climbs, alone it brakes. Ram foes at speed: your only attack.")
            .Anchored(typeof(NaoyaCurseFlightState), typeof(NaoyaCurseForm.NaoyaCurseRam));
        GuideCard domain = GuideCard.Of("{Domain}: a free palace")
            .Keys(GuideCap.Tap(GuideKey.Domain))
            .Say("As the curse, {Domain} opens the same palace at no cost, and your fuse stops while it stands.")
            .At(GuideTarget.Strip(GuideKey.Domain)).Teaches(CursePalace);
        return GuideShared.Page(CursePage, "The curse", risen, flight, domain);
    }

    /// <summary>
    /// Fires whenever the body carries the Framed buff and opens the run traps page. A null context
    /// yields a null body, and SelfFramed returns false for it.
    /// </summary>
    private static GuideMoment SelfSealed() => GuideMoment.Of("naoya.sealedself", RunTrapsPage,
        context => SelfFramed(context?.Body),
        GuideCard.Of("You sealed yourself").Say("A wrong letter, a double tap or a wall sealed you and emptied your film. Press only the letter shown, once.").At(FramedIcon())
            .Teaches(Trace).Anchored(typeof(NaoyaSealedState)));

    /// <summary>
    /// Fires whenever IsCurse holds, which means the body has a NaoyaCurseRam component, and opens
    /// the curse page.
    /// </summary>
    private static GuideMoment Risen() => GuideMoment.Of("naoya.risen", CursePage, IsCurse,
        GuideCard.Of("You rose as a curse").Say("You died holding the bar: you fly on for about " + GuideText.Seconds(15f) +
            ". Ram enemies at speed, kill to last longer; {Domain} is a free palace.")
            .At(GuideTarget.Health).Teaches(CursePalace)
            .Anchored(typeof(NaoyaCurseForm)));

    /// <summary>
    /// For example, Skill(Kicks) gives "{Skill:CODEX_NAOYA_PRIMARY_NAME}", which the guide text
    /// later resolves to the skill's name.
    /// </summary>
    private static string Skill(string token) => "{Skill:" + token + "}";

    /// <summary>
    /// The buff def is passed as a lambda, so NaoyaBuffs.Framed is read when the icon is resolved
    /// rather than when the book is built.
    /// </summary>
    private static GuideTarget FramedIcon() => GuideTarget.BuffIcon("naoya.framed", () => NaoyaBuffs.Framed);

    private static GuidePage Man(GuidePage page) => Only(page, IsMan);

    /// <summary>
    /// Adds a condition to a page's visibility. Any existing When is kept and checked after the new
    /// one, and &amp;&amp; short-circuits, so gating a page twice requires both conditions.
    /// </summary>
    private static GuidePage Only(GuidePage page, Func<GuideContext, bool> when)
    {
        if (page == null) return null;
        Func<GuideContext, bool> before = page.When;
        page.When = before == null ? when : context => when(context) && before(context);
        return page;
    }

    private static bool IsMan(GuideContext context) => !IsCurse(context);
    /// <summary>
    /// With no body, IsCurse and RunsLane are both false, so the trace pages are the default and
    /// the lane pages stay hidden.
    /// </summary>
    private static bool RunsTrace(GuideContext context) => !IsCurse(context) && !RunsLane(context);
    private static bool RunsLane(GuideContext context)
    {
        CharacterBody body = context?.Body;
        if (!body || IsCurse(context)) return false;
        GenericSkill skill = body.skillLocator ? body.skillLocator.utility : null;
        if (!skill) return false;
        // baseSkill is read first, so the choice follows the loadout skill rather than any
        // skillDef currently set in its place. skillDef is used only when no base is set.
        SkillDef def = skill.baseSkill ? skill.baseSkill : skill.skillDef;
        return def && def.skillNameToken == Corridor;
    }
    private static bool IsCurse(GuideContext context) => Parts(context?.Body).Curse;

    /// <summary>
    /// Holds the component lookups for one body, so repeated checks each frame do not call
    /// GetComponent again.
    /// </summary>
    private sealed class BodyParts
    {
        internal CharacterBody Body;
        internal NaoyaFilm Film;
        internal NaoyaTraceCheck Check;
        internal EntityStateMachine[] Machines = new EntityStateMachine[0];
        internal bool Curse;
    }

    /// <summary>
    /// A single shared instance keyed only by body reference. Fields are rebuilt only when a
    /// different body is passed, so later component changes on the same body are not re-read while
    /// it stays cached.
    /// </summary>
    private static readonly BodyParts parts = new();

    private static BodyParts Parts(CharacterBody body)
    {
        // A null body is cached too. That gives null Film and Check, an empty Machines array and
        // Curse false, so every check below answers false or "not curse".
        if (parts.Body == body) return parts;
        parts.Body = body;
        parts.Film = body ? body.GetComponent<NaoyaFilm>() : null;
        parts.Check = body ? body.GetComponent<NaoyaTraceCheck>() : null;
        parts.Machines = body ? body.GetComponents<EntityStateMachine>() : new EntityStateMachine[0];
        // Curse form is detected only by the presence of the NaoyaCurseRam component, through
        // Unity's implicit object-to-bool test.
        parts.Curse = body && body.GetComponent<NaoyaCurseForm.NaoyaCurseRam>();
        return parts;
    }

    private static bool FilmFull(CharacterBody body)
    {
        NaoyaFilm film = Parts(body).Film;
        return film && film.Full;
    }

    private static bool AnsweredQueue(CharacterBody body)
    {
        NaoyaTraceCheck check = Parts(body).Check;
        // Chain is read from the trace check component. With no component, the task stays
        // incomplete.
        return check && check.Chain > 3;
    }

    private static bool ShatterOpen(CharacterBody body)
    {
        // Compares the secondary's current skillDef, not its base, because ShatterSkill is what
        // the slot holds while sealed glass stands.
        GenericSkill secondary = body && body.skillLocator ? body.skillLocator.secondary : null;
        SkillDef def = NaoyaSurvivor.ShatterSkill;
        return secondary && def && secondary.skillDef == def;
    }

    private static bool Sidestepping(CharacterBody body) => InState<NaoyaSidestepState>(body);
    private static bool Breaking(CharacterBody body) => InState<NaoyaShatterState>(body);

    private static bool SelfFramed(CharacterBody body) => body && NaoyaBuffs.Framed &&
        body.HasBuff(NaoyaBuffs.Framed);

    /// <summary>
    /// Scans every state machine on the body, so the check passes whichever machine runs the state.
    /// The `is` test also matches subclasses of T.
    /// </summary>
    private static bool InState<T>(CharacterBody body) where T : EntityStates.EntityState
    {
        EntityStateMachine[] all = Parts(body).Machines;
        for (int i = 0; i < all.Length; i++)
            if (all[i] && all[i].state is T) return true;
        return false;
    }
}
