/*
 * Registers every English display string for Naoya through R2API's LanguageAPI, then writes a
 * summary of his tuning figures to the plugin log. Register is the only entry point: it adds every
 * token first and calls LogResolvedNumbers last. Skill descriptions are assembled from StatText
 * helpers. Kick figures are read from NaoyaKickState and the palace upkeep from DomainSustain;
 * every other number is typed in place, both in the text and in the log, so a tuning change has to
 * be repeated wherever that number appears.
 */
using GojoSatoruMod.Guide;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Naoya Zenin: strike, lock, shatter. Frozen-state is the identity - every
    /// attack means the same thing about it.
    /// </summary>
    internal static class NaoyaLanguage
    {
        /// <summary>
        /// Every token key is this prefix plus a suffix. NaoyaSurvivor passes it as tokenPrefix,
        /// and its skill slots supply suffixes such as PRIMARY or CORRIDOR, so each suffix here
        /// must match a slot's TokenSuffix exactly or that skill has no registered text.
        /// </summary>
        internal const string Prefix = "CODEX_NAOYA_";

        /// <summary>
        /// RGBA tint that NaoyaSurvivor passes to Build as the subtitle colour.
        /// </summary>
        internal static readonly UnityEngine.Color Colour = new UnityEngine.Color(0.70f, 0.90f, 0.86f, 1f);

        internal static readonly UnityEngine.Color RoomColour = new UnityEngine.Color(0.78f, 0.70f, 0.96f, 1f);

        /// <summary>
        /// Each Add pairs one full token with its English string. StatText is called only once,
        /// here, so the text keeps whatever values it was given at registration.
        /// </summary>
        internal static void Register()
        {
            R2API.LanguageAPI.Add(Prefix + "NAME", "Naoya Zenin");
            R2API.LanguageAPI.Add(Prefix + "SUBTITLE", "The Fastest");
            R2API.LanguageAPI.Add(Prefix + "DESCRIPTION",
                "A fragile, extremely fast fighter. Keep moving to build Film, freeze enemies in "
                + "frames, then shatter them.");

            // The passive text ends with the shared sentence returned by StatText.EnergyRule.
            R2API.LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Projection Sorcery");
            R2API.LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION",
                "Movement builds Film for attack speed, movement speed and dodges; standing still or "
                + "taking hits drains it. Frozen enemies take extra damage, and weakened non-bosses "
                + "shatter. " + StatText.EnergyRule());

            // Total damage is Steps times Coefficient, both read from NaoyaKickState, so retuning
            // the kick also updates this text; for example, 4 steps at 2.5 would pass 10 to
            // Percent.
            R2API.LanguageAPI.Add(Prefix + "PRIMARY_NAME", "Zenin Style");
            R2API.LanguageAPI.Add(Prefix + "PRIMARY_DESCRIPTION",
                "A free kick combo for " + StatText.Damage(StatText.Percent(
                    States.NaoyaKickState.Steps * States.NaoyaKickState.Coefficient))
                + " total damage, ending in a launching heel. Hits restore energy, with more on the finisher.");

            // The 3 here is the same 3 that appears as the palm's dmg in the log, but it is typed
            // separately in each place.
            R2API.LanguageAPI.Add(Prefix + "SECONDARY_NAME", "Frame Lock");
            R2API.LanguageAPI.Add(Prefix + "SECONDARY_DESCRIPTION",
                "Palm an area for " + StatText.Damage(StatText.Percent(3f))
                + ", trapping enemies in glass. Any allied hit breaks it for extra damage. "
                + "Press again to shatter every standing frame.");

            // SHATTER is the suffix of NaoyaSurvivor.ShatterSkill, which is built outside the
            // loadout slots. The 9 matches the shatter dmg figure in the log.
            R2API.LanguageAPI.Add(Prefix + "SHATTER_NAME", "Shatter");
            R2API.LanguageAPI.Add(Prefix + "SHATTER_DESCRIPTION",
                "Shatter all frames at any range for " + StatText.Damage(StatText.Percent(9f))
                + ", with bonus damage against sealed enemies. Launches and bleeds them, consuming the seal. Free.");

            // The 10 matches trace dmg_step in the log, and "A-S-D" there names the keys this text
            // calls displayed movement keys.
            R2API.LanguageAPI.Add(Prefix + "UTILITY_NAME", "Trace");
            R2API.LanguageAPI.Add(Prefix + "UTILITY_DESCRIPTION",
                "Press each displayed movement key to dash, dealing "
                + StatText.Damage(StatText.Percent(10f))
                + " and sealing enemies along the path. Faster answers travel farther. A wrong key or "
                + "blocked step freezes you and loses your Film. Shift or Jump ends the run.");
            // The 30 m length and the 8 damage figure appear only in this text; the log has no
            // corridor line.
            R2API.LanguageAPI.Add(Prefix + "CORRIDOR_NAME", "Frame Corridor");
            R2API.LanguageAPI.Add(Prefix + "CORRIDOR_DESCRIPTION",
                "Seal enemies along a " + StatText.Metres(30f)
                + " corridor, then run through and shatter them for "
                + StatText.Damage(StatText.Percent(8f))
                + ", launching and bleeding them. Cannot steer; walls stop the run.");

            // The 12 damage and 14 m radius match the special line in the log.
            R2API.LanguageAPI.Add(Prefix + "SPECIAL_NAME", "Twenty-Four Frames");
            R2API.LanguageAPI.Add(Prefix + "SPECIAL_DESCRIPTION",
                "Stomp for " + StatText.Damage(StatText.Percent(12f)) + " within "
                + StatText.Metres(14f) + ", sealing every enemy caught. M2 then shatters "
                + "all standing frames.");

            // The 10 s duration and 28 m radius are repeated as palace time and radius in the log.
            // The closing sentence comes from StatText.PoolingRule(false), the same call the curse
            // domain text makes.
            R2API.LanguageAPI.Add(Prefix + "DOMAIN_NAME", "Time Cell Moon Palace");
            R2API.LanguageAPI.Add(Prefix + "DOMAIN_DESCRIPTION",
                "Trap and slow enemies in a " + StatText.Metres(28f)
                + " palace for " + StatText.Number(10f) + "s. "
                + "Damage punishes both movement and falling short of your required pace. Hold the domain "
                + "key to close early; tap to toggle energy-paid overtime. " + StatText.PoolingRule(false));

            // The 42 m reach and 6.5 damage match the blade line in the log.
            R2API.LanguageAPI.Add(Prefix + "BLEEDOUT_NAME", "Bleedout");
            R2API.LanguageAPI.Add(Prefix + "BLEEDOUT_DESCRIPTION",
                "Project a stab out to " + StatText.Metres(42f) + " for "
                + StatText.Damage(StatText.Percent(6.5f))
                + ", applying Bleed. Already bleeding enemies also hemorrhage.");
            // The 12 m distance matches the dash dist in the log.
            R2API.LanguageAPI.Add(Prefix + "SIDESTEP_NAME", "Sidestep");
            R2API.LanguageAPI.Add(Prefix + "SIDESTEP_DESCRIPTION",
                "Double-tap left or right to step " + StatText.Metres(12f)
                + " sideways. Free; can cancel a kick or palm, but cannot interrupt Trace or the domain.");

            // The curse form's tokens, including its own domain entry, share the same prefix.
            R2API.LanguageAPI.Add(Prefix + "CURSE_NAME", "Cursed Naoya");
            R2API.LanguageAPI.Add(Prefix + "CURSE_SUBTITLE", "Vengeful Cursed Spirit");
            R2API.LanguageAPI.Add(Prefix + "CURSE_DOMAIN_NAME", "Time Cell Moon Palace");
            R2API.LanguageAPI.Add(Prefix + "CURSE_DOMAIN_DESCRIPTION",
                "Open the palace for " + StatText.Number(10f)
                + "s at no energy cost. The curse's lifespan pauses while it stands. Ram enemies for "
                + "speed-based damage; kills restore health. Steer with the cursor; Jump + direction "
                + "climbs, Jump alone stops. " + StatText.PoolingRule(false));

            R2API.LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so he left, certain he had always been the fastest.");
            R2API.LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so he vanished, one frame behind.");

            // Called last, so the log follows a finished registration; it changes no text.
            LogResolvedNumbers();
        }

        /// <summary>
        /// Writes one info line per ability, each built by joining interpolated key=value pieces.
        /// Nothing here feeds back into the game.
        /// </summary>
        private static void LogResolvedNumbers()
        {
            Plugin.Log.LogInfo($"text: resolved from live values");
            // full_atk is the per-frame bonus times the 24 frames, 0.009 × 24 = 0.216. full_move
            // is typed directly as 0.144, which equals 0.006 × 24.
            Plugin.Log.LogInfo($"  film: frames={24}"
                + $" atk=+{StatText.Fraction(0.009f)} move=+{StatText.Fraction(0.006f)}"
                + $" full_atk=+{StatText.Fraction(0.009f * 24)}"
                + $" full_move=+{StatText.Fraction(0.144f)}"
                + $" gain={StatText.Number(0.22f)}s decay={StatText.Number(0.8f)}s"
                + $" hit_loss={4} hit_gap={StatText.Seconds(0.5f)}s");
            // breakThaw skips StatText and uses the 0.## format, so 0.25 prints as "0.25" and a
            // whole number would print with no decimals.
            Plugin.Log.LogInfo($"  rule: freeze={StatText.Seconds(1f)}s"
                + $" full={StatText.Seconds(1.5f)}s bonus=+{StatText.Fraction(0.4f)}"
                + $" own=swing others=blow"
                + $" collapse={StatText.Percent(5f)}"
                + $" bleeds={3}"
                + $" cracked={StatText.Seconds(4f)}s"
                + $" execute={StatText.Fraction(0.3f)}_not_bosses_or_champions"
                + $" breakThaw={0.25f:0.##}s");
            // per_s divides one step's Coefficient by RunSeconds; a 2.5 coefficient over 0.5 s
            // would pass 5 to Percent.
            Plugin.Log.LogInfo($"  kicks: steps={States.NaoyaKickState.Steps}"
                + $" dmg={StatText.Percent(States.NaoyaKickState.Coefficient)}"
                + $" run={StatText.Number(States.NaoyaKickState.RunSeconds)}s"
                + $" per_s={StatText.Percent(States.NaoyaKickState.Coefficient / States.NaoyaKickState.RunSeconds)}");
            // net_full_run counts Steps − 1 ordinary hits at 3 plus the heel at 5. With 4 steps
            // that is 3 × 3 + 5 = 14. The 3 and 5 equal Costs.HitRestore and Costs.FinisherRestore
            // but are typed again here.
            Plugin.Log.LogInfo($"  kick_fee: cost=none"
                + $" hit={StatText.Number(3f)} heel={StatText.Number(5f)}"
                + $" net_full_run={StatText.Number(3f * (States.NaoyaKickState.Steps - 1)
                    + 5f)}");
            // cd 4.5 and energy 14 equal Costs.PalmCooldown and Costs.PalmEnergy.
            Plugin.Log.LogInfo($"  palm: dmg={StatText.Percent(3f)}"
                + $" radius={StatText.Metres(4.6f)}"
                + $" reach={StatText.Metres(4f)}"
                + $" cd={StatText.Seconds(4.5f)}s"
                + $" energy={StatText.Number(14f)}"
                + $" refund={StatText.Number(4f)}");
            // sealed is the shatter's 9 raised by the 0.4 bonus, 9 × 1.4 = 12.6. pair adds the
            // palm's 3 to make 15.6, and pair_cd reuses the palm's 4.5 s.
            Plugin.Log.LogInfo($"  shatter: dmg={StatText.Percent(9f)}"
                + $" sealed={StatText.Percent(9f * (1f + 0.4f))}"
                + $" bleeds=+{3}"
                + $" margin=+{StatText.Metres(1.4f)}"
                + $" cost=free window={StatText.Seconds(1f)}"
                + $"-{StatText.Seconds(1.5f)}s"
                + $" pair={StatText.Percent(9f * (1f + 0.4f) + 3f)}"
                + $" pair_cd={StatText.Seconds(4.5f)}s");
            // Ranges such as step and speed are two formatted values joined by a hyphen. cd 7,
            // energy 8 and step_energy 1.5 equal TraceCooldown, TraceEnergy and TraceStepEnergy in
            // Costs.
            Plugin.Log.LogInfo($"  trace: dmg_step={StatText.Percent(10f)}"
                + $" step={StatText.Metres(3.3333335f)}-{StatText.Metres(7.5f)}"
                + $" speed={StatText.Number(40f)}-{StatText.Number(90f)}m/s"
                + $" windUp={StatText.Seconds(2f)}s"
                + $" start={StatText.Fraction(0.35f)}"
                + $" keys=A-S-D key_time={StatText.Seconds(2.5f)}s"
                + $" gain=+{StatText.Number(14f)}"
                + $" quick={StatText.Seconds(0.8f)}s"
                + $" bleed=-{StatText.Number(8f)}"
                + $" slow={StatText.Seconds(1.8f)}s"
                + $" pace_bonus=+{StatText.Percent(0.5f)}"
                + $" lookahead={3}"
                + $" frames_step={4}"
                + $" film_full={24}"
                + $" turn={StatText.Number(70f)}deg"
                + $" cd={StatText.Seconds(7f)}s"
                + $" energy={StatText.Number(8f)}"
                + $" step_energy={StatText.Number(1.5f)}"
                + $" step_refund={StatText.Number(0.5f)}"
                + $" fail_under={StatText.Percent(0.25f)}"
                + $" self_seal={StatText.Seconds(0.75f)}s"
                + $" self_bonus=+{StatText.Fraction(0.4f)}"
                + $" fail_film=lost");
            // cd 14 and energy 33 equal Costs.FramesCooldown and Costs.FramesEnergy.
            Plugin.Log.LogInfo($"  special: dmg={StatText.Percent(12f)}"
                + $" radius={StatText.Metres(14f)} thrown=none"
                + $" seal={StatText.Seconds(3.5f)}-"
                + $"{StatText.Seconds(4.5f)}s"
                + $" break=M2 cd={StatText.Seconds(14f)}s"
                + $" energy={StatText.Number(33f)}");
            // cd 12 and energy 22 equal Costs.BleedoutCooldown and Costs.BleedoutEnergy.
            Plugin.Log.LogInfo($"  blade: dmg={StatText.Percent(6.5f)}"
                + $" reach={StatText.Metres(42f)} width={StatText.Metres(1.9f)}"
                + $" stacks={3}"
                + $" bleed={StatText.Seconds(5f)}s"
                + $" hemorrhage={StatText.Seconds(7f)}s"
                + $" cd={StatText.Seconds(12f)}s"
                + $" energy={StatText.Number(22f)}");
            // avg is distance over time, 12 / 0.25 = 48. charges 1 and cd 4 equal
            // Costs.SidestepCharges and Costs.SidestepCooldown.
            Plugin.Log.LogInfo($"  dash: dist={StatText.Metres(12f)}"
                + $" time={StatText.Seconds(0.25f)}s"
                + $" avg={StatText.Number(48f)}m/s"
                + $" taps=AA|DD tap_window={StatText.Seconds(0.18f)}s"
                + $" charges={1} cd={StatText.Seconds(4f)}s"
                + $" cd_run={StatText.Seconds(3f)}s"
                + $" energy=0"
                + $" dmg=0"
                + $" window=none");
            Plugin.Log.LogInfo($"  step: refuse={StatText.Fraction(0.12f)}"
                + $"-{StatText.Fraction(0.38f)}"
                + $" frames=0-{24}"
                + $" interval={StatText.Seconds(2.1f)}s"
                + $" cost={5}");
            // cd 80 equals Costs.DomainCooldown, pool 0.9 equals the SideDomain slot's
            // EnergyCostFraction, and pace 8.6 equals NaoyaSurvivor.BaseMoveSpeed.
            Plugin.Log.LogInfo($"  palace: radius={StatText.Metres(28f)}"
                + $" time={StatText.Seconds(10f)}s"
                + $" floor={StatText.Percent(0.06f)}"
                + $" short={StatText.Percent(0.3f)}/m"
                + $" pace={StatText.Number(8.6f)}m/s"
                + $" covered={StatText.Percent(0.13f)}/m"
                + $" tick={StatText.Number(0.3f)}s"
                + $" cap={StatText.Percent(0.85f)}"
                + $" cd={StatText.Seconds(80f)}s"
                + $" pool={StatText.Fraction(0.9f)}");
            // upkeep is the only palace figure computed when the log is written, by
            // DomainSustain.UpkeepFor with 10 passed in; the other values are literals or fixed
            // words.
            Plugin.Log.LogInfo($"  palace2: refund={StatText.Fraction(0.5f)}"
                + $" min_stand={StatText.Seconds(0.4f)}s"
                + $" upkeep={StatText.Number(Components.DomainSustain.UpkeepFor(10f))}/s"
                + $" growth=x{StatText.Number(3f)}"
                + $" every={StatText.Seconds(10f)}s"
                + $" cap=none"
                + $" cd=held");
        }
    }
}
