/*
 * Registers the display text for one playable fighter as language tokens through R2API's
 * LanguageAPI, then writes info log lines that restate the tuning numbers the text quotes.
 * Register is the only entry point. It adds every token under one shared key prefix and builds
 * each description by joining literals with StatText helper calls. It then calls
 * LogResolvedNumbers. The kick figures, the domain upkeep and every figure that an accessible
 * constant of a state, a component or NaoyaSurvivor names are read from those types, so the
 * descriptions and the log follow a tuning change made there. Every other number is a literal that
 * appears in both the descriptions and the log, so a change to it has to be made in both places to
 * keep them in agreement.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.States;

namespace GojoSatoruMod.Content
{
    internal static class NaoyaLanguage
    {
        /// <summary>
        /// Every key below is this prefix plus a suffix, so NAME becomes CODEX_NAOYA_NAME. Anything
        /// that looks a token up must build the same string, and changing the prefix renames every
        /// key at once.
        /// </summary>
        internal const string Prefix = "CODEX_NAOYA_";

        /// <summary>
        /// Unity colour components run from 0 to 1, given in RGBA order; an alpha of 1 makes the
        /// colour fully opaque.
        /// </summary>
        internal static readonly UnityEngine.Color Colour = new UnityEngine.Color(0.70f, 0.90f, 0.86f, 1f);
        internal static readonly UnityEngine.Color RoomColour = new UnityEngine.Color(0.78f, 0.70f, 0.96f, 1f);

        /// <summary>
        /// Builds every string at call time, so the NaoyaKickState values are whatever they hold
        /// when Register runs. The upkeep figure from DomainSustain.UpkeepFor is likewise read at
        /// that moment. A second call passes the same keys to LanguageAPI.Add again and logs the
        /// whole block again.
        /// </summary>
        internal static void Register()
        {
            R2API.LanguageAPI.Add(Prefix + "NAME", "Naoya Zenin");
            R2API.LanguageAPI.Add(Prefix + "SUBTITLE", "The Fastest");
            R2API.LanguageAPI.Add(Prefix + "DESCRIPTION",
                "Naoya is the frailest body here and by a distance the quickest. He fights unarmed, "
                + "builds " + StatText.Utility("film") + " by never standing still, and spends it on a technique "
                + "that divides a second into " + StatText.Utility("twenty-four frames") + ": anything his palm "
                + "reaches has to keep up, and what cannot is " + StatText.Damage("frozen where it stands") + ".");

            R2API.LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Projection Sorcery");
            // The film figures are 24 frames at 0.009 attack speed and 0.006 movement each. At a
            // full reel that gives 24 × 0.009 = 0.216 and 24 × 0.006 = 0.144, the full_atk and
            // full_move values the log prints. The 0.12 to 0.38 refusal band, the 2.1s interval
            // and the 5-frame cost match the log's step line.
            R2API.LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION",
                "A palm " + StatText.Damage("freezes") + " what it reaches for " + StatText.Damage(StatText.Seconds(1f) + "s") + "; a frozen body takes "
                + StatText.Damage("+" + StatText.Fraction(0.4f)) + " from every blow, " + StatText.Sub("his and his team's alike")
                + ", and one left at " + StatText.Damage(StatText.Fraction(NaoyaHold.FrozenExecuteFraction) + " health shatters")
                + StatText.Sub(" (not bosses or champions)") + ".\n\nFilm builds while he moves, to "
                + StatText.Utility(StatText.Number(NaoyaFilm.MaxFrames) + " frames") + ", each " + StatText.Utility(StatText.Fraction(0.009f) + " attack speed")
                + " and " + StatText.Utility(StatText.Fraction(0.006f) + " movement")
                + ". Standing spends it; a hit taken costs " + StatText.Damage(StatText.Number(4f))
                + StatText.Sub(", once per " + StatText.Seconds(0.5f) + "s") + ".\n\n"
                + "Film also " + StatText.Healing("refuses " + StatText.Fraction(NaoyaFrameStep.BaseChance) + " to " + StatText.Fraction(NaoyaFrameStep.FullChance))
                + " of blows as the reel fills" + StatText.Sub(", once per " + StatText.Seconds(NaoyaFrameStep.Interval) + "s, for "
                + StatText.Number(NaoyaFrameStep.FilmCost) + " frames")
                + ".\n\n" + StatText.EnergyRule());

            R2API.LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Zenin Style");
            // The kick count and total coefficient come from NaoyaKickState, so this text follows
            // that state's values. The 1.1s reset is a literal; the 3 refunded per landed kick and
            // the 5 on the heel are read from the constants NaoyaSurvivor.Costs owns, and reappear
            // in the kick_fee log line.
            R2API.LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION",
                StatText.Utility(StatText.Number(NaoyaKickState.Steps) + " kicks") + " for "
                + StatText.Damage(StatText.Percent(NaoyaKickState.Coefficient) + " damage") + " in all, the last a heel that "
                + "throws what it hits. The run restarts after " + StatText.Number(1.1f)
                + "s of not swinging.\n\n" + StatText.Utility("No energy to swing")
                + ", and " + StatText.Healing(StatText.Number(NaoyaSurvivor.Costs.HitRestore) + " back") + " where a kick lands, "
                + StatText.Healing(StatText.Number(NaoyaSurvivor.Costs.FinisherRestore)) + " on the heel.");

            R2API.LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Frame Lock");
            // The palm deals 3 damage across a 4.6m radius, centred on a point up to 4m out, with
            // a 4.5s cooldown, 14 energy and a refund of 4; these are read from the same constants
            // the palm log line prints. The 12.599999 breaking figure is the Shatter's 9 raised by
            // the 0.4 seal bonus: 9 × 1.4 = 12.6.
            R2API.LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION",
                "An open palm for " + StatText.Damage(StatText.Percent(NaoyaPalmState.Coefficient) + " damage") + ": everything within "
                + StatText.Metres(NaoyaPalmState.Radius) + " of what he points at, up to " + StatText.Metres(NaoyaPalmState.Forward)
                + " away, is " + StatText.Damage("sealed in glass") + ": held still, and nothing can throw it.\n\n"
                + StatText.Healing("Hit the glass and it breaks") + ", with them still in it, for "
                + StatText.Damage(StatText.Percent(NaoyaShatterState.Coefficient * NaoyaFilm.SealedWeight) + " damage")
                + " on top of the blow. " + StatText.Sub("Any player on your team breaks it too.") + " " + StatText.Healing("Press again")
                + " to break every frame standing at once instead.\n\n" + StatText.Seconds(NaoyaSurvivor.Costs.PalmCooldown) + "s cooldown, "
                + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.PalmEnergy) + " energy") + ", "
                + StatText.Healing(StatText.Number(NaoyaSurvivor.Costs.BlowRestore) + " back") + " on a hit.");

            R2API.LanguageAPI.Add(Prefix + "SHATTER_NAME", "Shatter");
            // Shatter quotes 9 against unsealed targets and 12.599999 against sealed ones, which
            // is the same 1.4 multiplier. It states no cooldown or energy because the text ties
            // its cost to Frame Lock.
            R2API.LanguageAPI.Add(Prefix + "SHATTER_DESCRIPTION",
                "Break every frame standing at once, at any range, with what they caught still inside them: "
                + StatText.Damage(StatText.Percent(NaoyaShatterState.Coefficient) + " damage") + ", " + StatText.Damage(StatText.Percent(NaoyaShatterState.Coefficient * NaoyaFilm.SealedWeight))
                + " against anything still standing in glass, " + StatText.Utility("thrown") + " and left bleeding "
                + StatText.Damage(StatText.Number(NaoyaShatterState.SealedBleeds) + " stacks") + " deep.\n\n" + StatText.Damage("It spends the seal")
                + ": the " + StatText.Utility("+" + StatText.Fraction(0.4f)) + " everything else collects off a sealed body goes with it.\n\n"
                + StatText.Utility("No cooldown and no energy") + ": Frame Lock has already paid for both.");

            R2API.LanguageAPI.Add(Prefix + "UTILITY_NAME", "Trace");
            // Step length runs from 3.3333335 to 7.5 metres. That equals the log's 40 to 90 m/s
            // speed range multiplied by one twelfth of a second: 40 / 12 ≈ 3.33 and 90 / 12 = 7.5.
            // The A → S → D letters here are text only and are not read from any binding.
            R2API.LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION",
                "A letter flashes (your move keys in turn, " + StatText.Utility("A → S → D") + " by default, from the first you are not holding) and "
                + StatText.Healing("every correct press is one step") + " of " + StatText.Metres(NaoyaTraceState.MinStep)
                + "-" + StatText.Metres(NaoyaTraceState.MaxStep) + ": " + StatText.Damage(StatText.Percent(NaoyaTraceState.Coefficient) + " damage")
                + " to everything on the way, all of it " + StatText.Damage("sealed in glass") + " behind him. "
                + StatText.Healing("The sooner you answer, the longer the step") + ". The run winds up over its first "
                + StatText.Seconds(NaoyaTraceState.WindUpSeconds) + "s: steps open at " + StatText.Fraction(NaoyaTraceState.WindUpStart) + " of their length.\n\n"
                + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.TraceEnergy) + " energy") + " to stand and " + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.TraceStepEnergy) + " a step")
                + ", " + StatText.Seconds(NaoyaSurvivor.Costs.TraceCooldown) + "s cooldown; Hardlight Afterburner shortens it and adds no charge. "
                + "Shift, jump, a letter left standing or an empty bar ends it where he stopped.\n\n" + StatText.Damage("A key he did not set")
                + ", or a step the level stops dead, seals him in his own glass for " + StatText.Damage(StatText.Seconds(NaoyaTraceState.SelfFreezeSeconds) + "s")
                + " (" + StatText.Damage("+" + StatText.Fraction(0.4f) + " from everything")
                + " while it holds him, as for anyone he seals) and " + StatText.Damage("costs him the film") + ".");

            R2API.LanguageAPI.Add(Prefix + "CORRIDOR_NAME", "Frame Corridor");
            // The corridor is 30m long and 3m wide. Its seal lasts 2s, rising to 2.6s at a full
            // film, and each break deals 8, or 11.2 against sealed targets, which is again 8 ×
            // 1.4. These figures are read from the constants NaoyaCorridorState and NaoyaFilm own;
            // none of them has a matching line in the log block.
            R2API.LanguageAPI.Add(Prefix + "CORRIDOR_DESCRIPTION",
                "Write a corridor of glass " + StatText.Utility(StatText.Metres(NaoyaCorridorState.Length) + " down the aim") + ", "
                + StatText.Metres(NaoyaCorridorState.Corridor) + " wide, and " + StatText.Damage("seal everything standing in it")
                + " for " + StatText.Utility(StatText.Seconds(NaoyaCorridorState.SealSeconds) + "s") + " (" + StatText.Utility(StatText.Seconds(NaoyaCorridorState.FullFilmSealSeconds) + "s") + " at a full film).\n\n"
                + StatText.Healing("Then he runs the row.") + " Every frame he reaches " + StatText.Damage("breaks with its body still inside it")
                + " for " + StatText.Damage(StatText.Percent(NaoyaCorridorState.BreakCoefficient)) + ", " + StatText.Damage(StatText.Percent(NaoyaCorridorState.BreakCoefficient * NaoyaFilm.SealedWeight))
                + " against anything the corridor sealed, thrown and left bleeding.\n\nIt " + StatText.Utility("cannot be steered")
                + ", and " + StatText.Utility("aimed upward it leaves the ground") + ". " + StatText.Damage("A wall stops it") + ".\n\n"
                + StatText.Seconds(NaoyaSurvivor.Costs.CorridorCooldown) + "s cooldown (Hardlight Afterburner shortens it, no extra charge), "
                + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.CorridorEnergy) + " energy") + ".");

            R2API.LanguageAPI.Add(Prefix + "SPECIAL_NAME", "Twenty-Four Frames");
            // The special deals 12 on landing within 14m and seals for 3.5s, or 4.5s at a full
            // film. The follow-up break quotes 15 and 21, and 21 is 15 × 1.4, the same sealed
            // multiplier every other break uses.
            R2API.LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION",
                "The heel brought down: " + StatText.Damage(StatText.Percent(NaoyaStompState.Coefficient) + " damage") + " to everything within "
                + StatText.Metres(NaoyaStompState.Radius) + ", and the whole of it " + StatText.Damage("sealed in glass at once") + " for "
                + StatText.Utility(StatText.Seconds(NaoyaStompState.SealSeconds) + "s") + " (" + StatText.Utility(StatText.Seconds(NaoyaStompState.FullFilmSealSeconds) + "s")
                + " at a full film). It " + StatText.Utility("throws nothing") + ".\n\n" + StatText.Healing("The sealed room is the payload.")
                + " M2 becomes the break for as long as it stands: one press shatters every frame in it for "
                + StatText.Damage(StatText.Percent(NaoyaStompState.BreakCoefficient)) + " each, "
                + StatText.Damage(StatText.Percent(NaoyaStompState.BreakCoefficient * NaoyaFilm.SealedWeight))
                + " against anything still sealed.\n\n" + StatText.Seconds(NaoyaSurvivor.Costs.FramesCooldown) + "s cooldown, "
                + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.FramesEnergy) + " energy") + ".");

            R2API.LanguageAPI.Add(Prefix + "DOMAIN_NAME", "Time Cell Moon Palace");
            // Billing is quoted per metre in both directions: 0.3 for each metre short of the 8.6
            // m/s pace and 0.13 for each metre covered. There is a floor of 0.39540002 every 0.3s
            // and a cap of 0.85. SustainRule receives NaoyaDomainField.BaseSeconds, the same 10s the
            // palace lasts and the same value the log passes to DomainSustain.UpkeepFor.
            R2API.LanguageAPI.Add(Prefix + "DOMAIN_DESCRIPTION",
                "Seal a " + StatText.Metres(NaoyaDomainField.Radius) + " palace for " + StatText.Seconds(NaoyaDomainField.BaseSeconds)
                + "s and " + StatText.Utility("slow everything in it to a crawl") + ". "
                + StatText.WallsRule() + " " + StatText.PoolingRule(true)
                + "\n\nInside, the bill runs both ways: " + StatText.Damage("+" + StatText.Percent(0.3f) + " a metre it falls short")
                + " of his " + StatText.Utility(StatText.Number(NaoyaSurvivor.BaseMoveSpeed) + " m/s") + " pace, and " + StatText.Damage("+" + StatText.Percent(0.13f)
                + " a metre it actually covers") + ": the cheapest place to be is his own pace, exactly. At least "
                + StatText.Damage(StatText.Percent(0.39540002f)) + " every " + StatText.Seconds(0.3f)
                + "s, capped at " + StatText.Damage(StatText.Percent(0.85f)) + ".\n\n"
                + StatText.Seconds(NaoyaSurvivor.Costs.DomainCooldown) + "s cooldown, and it does not start until the palace falls.\n\n"
                + StatText.Utility("Hold " + JujutsuConfig.DomainKey.Value) + " to let the palace fall early and take back "
                + StatText.Fraction(0.5f) + " of the unused share. "
                + StatText.SustainRule(NaoyaDomainField.BaseSeconds) + StatText.Sub("\n\n< ! > The room is the host's to run."));

            R2API.LanguageAPI.Add(Prefix + "BLEEDOUT_NAME", "Bleedout");
            // The 42m reach, 1.9m width, 3 stacks for 5s and the 7s hemorrhage are the values
            // logged on the blade line, which uses a different label from the token.
            R2API.LanguageAPI.Add(Prefix + "BLEEDOUT_DESCRIPTION",
                "One stab, projected the whole way down the line: " + StatText.Damage(StatText.Percent(NaoyaBleedoutState.Coefficient) + " damage")
                + " to everything within " + StatText.Metres(NaoyaBleedoutState.Corridor) + " of it, out to "
                + StatText.Utility(StatText.Metres(NaoyaBleedoutState.Reach)) + ", aimed " + StatText.Utility("wherever he is looking")
                + ", up as well as along.\n\nEverything it opens takes " + StatText.Damage(StatText.Number(NaoyaBleedoutState.Stacks) + " stacks of Bleed")
                + " for " + StatText.Seconds(NaoyaBleedoutState.BleedSeconds) + "s. " + StatText.Healing("Stab something already bleeding")
                + " and it " + StatText.Damage("hemorrhages") + " for a further " + StatText.Seconds(NaoyaBleedoutState.HemorrhageSeconds) + "s.\n\n"
                + StatText.Seconds(NaoyaSurvivor.Costs.BleedoutCooldown) + "s cooldown, " + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.BleedoutEnergy) + " energy") + ", "
                + StatText.Healing(StatText.Number(NaoyaSurvivor.Costs.BlowRestore) + " back") + " on a hit.");

            R2API.LanguageAPI.Add(Prefix + "SIDESTEP_NAME", "Sidestep");
            // The sidestep covers 12m in 0.25s, an average of 12 / 0.25 = 48 m/s, which is the avg
            // figure on the dash log line. The text says the step returns 3s after the last one
            // ended; the log's cd_run of 3s matches that and sits beside a separate cd of 4s.
            R2API.LanguageAPI.Add(Prefix + "SIDESTEP_DESCRIPTION",
                StatText.Utility("Double-tap move left or move right") + " (A or D by default). He steps " + StatText.Utility(StatText.Metres(NaoyaSidestepState.Metres))
                + " that way in " + StatText.Seconds(NaoyaSidestepState.Duration) + "s, still facing where he was looking: the step goes where the key went, not where his shoulders are.\n\n"
                + "No damage, no window and " + StatText.Utility("no energy") + ", but it reaches " + StatText.Healing("out of a kick or a palm")
                + ". " + StatText.Utility(StatText.Number(NaoyaSurvivor.Costs.SidestepCharges) + " step banked") + ", back " + StatText.Seconds(3f)
                + "s after the last one ended, and he cannot swing until it is over." + StatText.Sub("\n\n< ! > Not out of a Trace, the reel or the palace."));

            // The cursed-form tokens use the same prefix, which gives keys such as
            // CODEX_NAOYA_CURSE_NAME.
            R2API.LanguageAPI.Add(Prefix + "CURSE_NAME", "Cursed Naoya");
            R2API.LanguageAPI.Add(Prefix + "CURSE_SUBTITLE", "Vengeful Cursed Spirit");
            R2API.LanguageAPI.Add(Prefix + "CURSE_DOMAIN_NAME", "Time Cell Moon Palace");
            // The cursed palace reuses the living version's name, 28m radius and 10s duration. The
            // new figures are the zero cost, the hull's 0.1 per metre-per-second of its own speed
            // and the 0.04 of maximum health fed back per kill.
            R2API.LanguageAPI.Add(Prefix + "CURSE_DOMAIN_DESCRIPTION",
                StatText.Utility("Domain Expansion") + ": the room he died perfecting, and in death it costs nothing: no bar, "
                + "because there is no bar left. The same palace as in life, " + StatText.Metres(NaoyaDomainField.Radius) + " for "
                + StatText.Seconds(NaoyaDomainField.BaseSeconds) + "s, billing everything inside for its speed. The hull is the only other "
                + "weapon the curse owns: everything it flies through takes " + StatText.Damage(StatText.Percent(NaoyaCurseForm.NaoyaCurseRam.DamagePerSpeed)) + " per metre a second of its own speed, and is thrown. "
                + StatText.WallsRule() + " " + StatText.PoolingRule(true)
                + StatText.Sub("\n\n< ! > From the first frame of the opening until the palace lets go, "
                + StatText.Healing("the fuse holds") + ": the form does not burn down casting or keeping its own room. It cannot heal; kills feed it "
                + StatText.Percent(NaoyaCurseForm.KillRefundFraction) + " of its maximum health, and nothing else does. It flies with Gojo's hands: "
                + "the cursor steers, Jump with a direction climbs, Jump alone stops dead."));

            // The outro lines are plain literals with no StatText calls.
            R2API.LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so he left, certain he had always been the fastest.");
            R2API.LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so he vanished, one frame behind.");

            // Logging runs last, after every token has been added. An exception while building any
            // description would leave Register before any numbers are logged.
            LogResolvedNumbers();
        }

        /// <summary>
        /// Writes one header line and then one line of key=value pairs per ability, to be read
        /// against the descriptions. Most values go through the same StatText helpers the
        /// descriptions use, so a given figure is formatted the same way in both. Plain ints such
        /// as 24 and 3 are concatenated directly.
        /// </summary>
        private static void LogResolvedNumbers()
        {
            Plugin.Log.LogInfo("text: resolved from live values");
            Plugin.Log.LogInfo(
                "  film: frames=" + NaoyaFilm.MaxFrames + " atk=+" + StatText.Fraction(0.009f)
                + " move=+" + StatText.Fraction(0.006f) + " full_atk=+"
                + StatText.Fraction(0.21599999f) + " full_move=+" + StatText.Fraction(0.144f)
                + " gain=" + StatText.Number(0.22f) + "s decay=" + StatText.Number(0.8f)
                + "s hit_loss=" + 4 + " hit_gap=" + StatText.Seconds(0.5f) + "s");
            // breakThaw is formatted with ToString("0.##") instead of a StatText helper. It prints
            // at most two decimals, so 0.25 appears as 0.25, using the current culture's decimal
            // separator.
            Plugin.Log.LogInfo(
                "  rule: freeze=" + StatText.Seconds(1f) + "s full=" + StatText.Seconds(1.5f)
                + "s bonus=+" + StatText.Fraction(0.4f) + " own=swing others=blow collapse="
                + StatText.Percent(NaoyaHold.ExitCoefficient) + " bleeds=" + 3 + " cracked="
                + StatText.Seconds(NaoyaHold.CrackedSeconds) + "s execute=" + StatText.Fraction(NaoyaHold.FrozenExecuteFraction)
                + "_not_bosses_or_champions breakThaw=" + NaoyaHold.ShatterThawDelay.ToString("0.##") + "s");
            // per_s divides the total kick coefficient by RunSeconds. For example, a coefficient
            // of 6 over a 1.5s run would log 4.
            Plugin.Log.LogInfo(
                "  kicks: steps=" + NaoyaKickState.Steps + " dmg=" + StatText.Percent(NaoyaKickState.Coefficient)
                + " run=" + StatText.Number(NaoyaKickState.RunSeconds) + "s per_s="
                + StatText.Percent(NaoyaKickState.Coefficient / NaoyaKickState.RunSeconds));
            // net_full_run counts a refund of 3 for every kick except the last and 5 for the heel.
            // With Steps at 4 it gives 3 × 3 + 5 = 14; with Steps at 1 only the heel's 5 remains.
            Plugin.Log.LogInfo(
                "  kick_fee: cost=none hit=" + StatText.Number(NaoyaSurvivor.Costs.HitRestore) + " heel=" + StatText.Number(NaoyaSurvivor.Costs.FinisherRestore)
                + " net_full_run=" + StatText.Number(NaoyaSurvivor.Costs.HitRestore * (NaoyaKickState.Steps - 1) + NaoyaSurvivor.Costs.FinisherRestore));
            Plugin.Log.LogInfo(
                "  palm: dmg=" + StatText.Percent(NaoyaPalmState.Coefficient) + " radius=" + StatText.Metres(NaoyaPalmState.Radius) + " reach="
                + StatText.Metres(NaoyaPalmState.Forward) + " cd=" + StatText.Seconds(NaoyaSurvivor.Costs.PalmCooldown) + "s energy=" + StatText.Number(NaoyaSurvivor.Costs.PalmEnergy)
                + " refund=" + StatText.Number(NaoyaSurvivor.Costs.BlowRestore));
            // pair is 15.599999, the palm's 3 plus the sealed shatter's 12.599999. pair_cd repeats
            // the palm's 4.5s cooldown, since the shatter itself costs nothing.
            Plugin.Log.LogInfo(
                "  shatter: dmg=" + StatText.Percent(NaoyaShatterState.Coefficient) + " sealed=" + StatText.Percent(NaoyaShatterState.Coefficient * NaoyaFilm.SealedWeight)
                + " bleeds=+" + NaoyaShatterState.SealedBleeds + " margin=+" + StatText.Metres(NaoyaSeal.BreakMargin) + " cost=free window="
                + StatText.Seconds(1f) + "-" + StatText.Seconds(1.5f) + "s pair="
                + StatText.Percent(NaoyaPalmState.Coefficient + NaoyaShatterState.Coefficient * NaoyaFilm.SealedWeight) + " pair_cd="
                + StatText.Seconds(NaoyaSurvivor.Costs.PalmCooldown) + "s");
            // This line also carries values the description never quotes, such as the 2.5s key
            // time, the 0.8s quick and 1.8s slow marks, the 0.5 step refund and the 0.25 fail
            // threshold.
            Plugin.Log.LogInfo(
                "  trace: dmg_step=" + StatText.Percent(NaoyaTraceState.Coefficient) + " step=" + StatText.Metres(NaoyaTraceState.MinStep) + "-" + StatText.Metres(NaoyaTraceState.MaxStep)
                + " speed=" + StatText.Number(NaoyaTraceState.MinSpeed) + "-" + StatText.Number(NaoyaTraceState.MaxSpeed) + "m/s windUp=" + StatText.Seconds(NaoyaTraceState.WindUpSeconds)
                + "s start=" + StatText.Fraction(NaoyaTraceState.WindUpStart) + " keys=A-S-D key_time=" + StatText.Seconds(NaoyaTraceState.KeySeconds) + "s gain=+"
                + StatText.Number(NaoyaTraceState.SpeedGain) + " quick=" + StatText.Seconds(NaoyaTraceState.QuickSeconds)
                + "s bleed=-" + StatText.Number(NaoyaTraceState.SpeedBleed) + " slow=" + StatText.Seconds(NaoyaTraceState.SlowSeconds)
                + "s pace_bonus=+" + StatText.Percent(NaoyaTraceState.PaceDamageBonus) + " lookahead=" + NaoyaTraceCheck.Lookahead
                + " frames_step=" + NaoyaTraceState.FramesPerSegment + " film_full=" + NaoyaFilm.MaxFrames
                + " turn=" + StatText.Number(NaoyaTraceState.TurnLimit) + "deg cd=" + StatText.Seconds(NaoyaSurvivor.Costs.TraceCooldown)
                + "s energy=" + StatText.Number(NaoyaSurvivor.Costs.TraceEnergy) + " step_energy=" + StatText.Number(NaoyaSurvivor.Costs.TraceStepEnergy)
                + " step_refund=" + StatText.Number(NaoyaSurvivor.Costs.LineRestore) + " fail_under=" + StatText.Percent(NaoyaTraceState.CompletionShare)
                + " self_seal=" + StatText.Seconds(NaoyaTraceState.SelfFreezeSeconds) + "s self_bonus=+" + StatText.Fraction(0.4f) + " fail_film=lost");
            Plugin.Log.LogInfo(
                "  special: dmg=" + StatText.Percent(NaoyaStompState.Coefficient) + " radius=" + StatText.Metres(NaoyaStompState.Radius) + " thrown=none seal="
                + StatText.Seconds(NaoyaStompState.SealSeconds) + "-" + StatText.Seconds(NaoyaStompState.FullFilmSealSeconds) + "s break=M2 cd="
                + StatText.Seconds(NaoyaSurvivor.Costs.FramesCooldown) + "s energy=" + StatText.Number(NaoyaSurvivor.Costs.FramesEnergy));
            Plugin.Log.LogInfo(
                "  blade: dmg=" + StatText.Percent(NaoyaBleedoutState.Coefficient) + " reach=" + StatText.Metres(NaoyaBleedoutState.Reach)
                + " width=" + StatText.Metres(NaoyaBleedoutState.Corridor) + " stacks=" + NaoyaBleedoutState.Stacks
                + " bleed=" + StatText.Seconds(NaoyaBleedoutState.BleedSeconds) + "s hemorrhage=" + StatText.Seconds(NaoyaBleedoutState.HemorrhageSeconds)
                + "s cd=" + StatText.Seconds(NaoyaSurvivor.Costs.BleedoutCooldown)
                + "s energy=" + StatText.Number(NaoyaSurvivor.Costs.BleedoutEnergy));
            // taps=AA|DD and the 0.18s tap window describe the double-tap that the sidestep text
            // asks for.
            Plugin.Log.LogInfo("  dash: dist=" + StatText.Metres(NaoyaSidestepState.Metres) + " time=" + StatText.Seconds(NaoyaSidestepState.Duration) + "s avg=" + StatText.Number(NaoyaSidestepState.Metres / NaoyaSidestepState.Duration) + "m/s taps=AA|DD tap_window=" + StatText.Seconds(NaoyaSidestep.TapWindow) + "s charges=" + NaoyaSurvivor.Costs.SidestepCharges + " cd=" + StatText.Seconds(NaoyaSurvivor.Costs.SidestepCooldown) + "s cd_run=" + StatText.Seconds(3f) + "s energy=0 dmg=0 window=none");
            // cost=5 is the five frames that the passive text says each refusal spends.
            Plugin.Log.LogInfo(
                "  step: refuse=" + StatText.Fraction(NaoyaFrameStep.BaseChance) + "-" + StatText.Fraction(NaoyaFrameStep.FullChance)
                + " frames=0-" + NaoyaFilm.MaxFrames + " interval=" + StatText.Seconds(NaoyaFrameStep.Interval)
                + "s cost=" + NaoyaFrameStep.FilmCost);
            // floor=0.06 and pool=0.9 appear only in the log. The palace description quotes the
            // 0.3 short rate, the 0.13 covered rate, the 8.6 m/s pace, the 0.3s tick and the 0.85
            // cap.
            Plugin.Log.LogInfo(
                "  palace: radius=" + StatText.Metres(NaoyaDomainField.Radius) + " time=" + StatText.Seconds(NaoyaDomainField.BaseSeconds) + "s floor="
                + StatText.Percent(0.06f) + " short=" + StatText.Percent(0.3f) + "/m pace="
                + StatText.Number(NaoyaSurvivor.BaseMoveSpeed) + "m/s covered=" + StatText.Percent(0.13f) + "/m tick="
                + StatText.Number(0.3f) + "s cap=" + StatText.Percent(0.85f) + " cd=" + StatText.Seconds(NaoyaSurvivor.Costs.DomainCooldown)
                + "s pool=" + StatText.Fraction(0.9f));
            // upkeep is the only palace value computed rather than read from a constant or written
            // as a literal; it comes from DomainSustain.UpkeepFor with the same 10s given to
            // SustainRule, NaoyaDomainField.BaseSeconds. The 0.5 refund matches the share of unused
            // upkeep the text says holding T returns.
            Plugin.Log.LogInfo(
                "  palace2: refund=" + StatText.Fraction(0.5f) + " min_stand=" + StatText.Seconds(0.4f)
                + "s upkeep=" + StatText.Number(DomainSustain.UpkeepFor(NaoyaDomainField.BaseSeconds)) + "/s growth=x" + StatText.Number(DomainSustain.Growth)
                + " every=" + StatText.Seconds(DomainSustain.GrowthEvery) + "s cap=none cd=held");
        }
    }
}
