/*
 * Holds two melee states that hit once, when fixedAge crosses a contact fraction of an
 * attack-speed-scaled duration, deal damage only on the authority, and let only the authority
 * return to the main state. The kick takes its combo step from the body's NaoyaFilm on entry and
 * uses it to index parallel per-step tables. The palm picks its target point on the authority and
 * sends heading and point to other instances. At contact it freezes and damages around that point,
 * then seals what is caught in glass cases. When nothing is sealed, it draws a pane at the point
 * instead.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>The three-step kick string. Each entry plays the next step of the combo; the third step is
    /// the finisher.</summary>
    public sealed class NaoyaKickState : BaseSkillState
    {
        /// <summary>
        /// Index of the third step in the per-step tables.
        /// </summary>
        const int FinisherStep = 2;

        /// <summary>
        /// The per-step tables are parallel, and the step index is clamped only against this
        /// array's length, so every table must have at least as many entries.
        /// </summary>
        static readonly float[] StepDurations = { 0.32f, 0.30f, 0.42f };
        /// <summary>
        /// Summed by Coefficient to 1.1 + 1.2 + 1.9 = 4.2.
        /// </summary>
        static readonly float[] StepDamage    = { 1.1f, 1.2f, 1.9f };
        /// <summary>
        /// Only feeds the visual weight of the strike effect, not damage.
        /// </summary>
        static readonly float[] StepImpact    = { 2.4f, 2.5f, 4.1f };
        static readonly float[] StepRadius    = { 2.7f, 2.7f, 3.4f };
        // The blow LANDS where the hand arrives, not where the animation ends — a melee state that waited out
        // its own windup before hurting anything is the lag the player feels between input and damage.
        private static readonly float[] StepContact = { 0.48f, 0.42f, 0.54f };
        // The step travels with it: 1.3m a step, 2.2 on the finisher.
        static readonly float[] StepTravel    = { 1.3f, 1.3f, 2.2f };

        private float duration;
        private Vector3 aimDirection;
        private bool struck;

        private int step;

        /// <summary>The summed damage coefficient of the whole string.</summary>
        internal static float Coefficient
        {
            // Returns 4.2 with the tables as they stand.
            get { float sum = 0f; for (int i = 0; i < StepDamage.Length; i++) sum += StepDamage[i]; return sum; }
        }

        internal static int Steps => StepDurations.Length;
        internal static float RunSeconds
        {
            // Base seconds of the whole string, 0.32 + 0.30 + 0.42 = 1.04, before attack speed.
            get { float sum = 0f; for (int i = 0; i < StepDurations.Length; i++) sum += StepDurations[i]; return sum; }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            var film = NaoyaFilm.Of(characterBody);
            // Without a film the step is 0; an out-of-range value is clamped, so 5 becomes 2.
            step = Mathf.Clamp(film ? film.ConsumeComboStep() : 0, 0, StepDurations.Length - 1);
            // The finisher at attack speed 1.5 lasts 0.42 / 1.5 = 0.28 s and strikes at 0.28 ×
            // 0.54 ≈ 0.151 s.
            duration = StepDurations[step] / Mathf.Max(0.1f, attackSpeedStat);
            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + .2f);

            var animator = GojoModelAnimator.Find(characterBody);
            // The first argument is true for every step after the opener.
            if (animator) animator.TriggerPunch(step != 0, duration, step, StepContact[step]);
            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);
            if (step == FinisherStep) JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
            else JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.55f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, moveSpeedScale: .8f);
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority, aimDirection, StepTravel[step], fixedAge,
                duration, StepContact[step]);

            // The hit is delivered at the contact point; what the animation still owes after it is only the
            // recovery.
            if (!struck && fixedAge >= duration * StepContact[step])
            {
                struck = true;
                Vector3 flatAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
                // When the aim is nearly vertical, the strike goes along the body's forward
                // instead.
                if (flatAim.sqrMagnitude < .01f) flatAim = characterBody.transform.forward;
                // The hit sphere is centred 2.2 ahead of the core along the flat aim.
                Vector3 from = characterBody.corePosition + flatAim * 2.2f;

                if (isAuthority)
                {
                    BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);
                    // The film's weight for this spot multiplies the step's damage together with
                    // the Black Flash multiplier.
                    float weight = NaoyaFilm.Weigh(GetTeam(), from, StepRadius[step]);
                    int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody,
                        GetTeam(), from, StepRadius[step], damageStat * StepDamage[step] * weight * flash.Multiplier,
                        flatAim * (step == FinisherStep ? 4200f : 800f) + Vector3.up * (step == FinisherStep ? 1000f : 110f),
                        RollCrit() || flash.Landed, DamageTypeCombo.GenericPrimary, flash.ProcMask);
                    // Recorded only when it hit.
                    if (hits > 0)
                    {
                        if (flash.Landed)
                        {
                            BlackFlash.Land(from, "Naoya", true);
                            BlackFlash.Landed(characterBody, from, false);
                        }
                        NaoyaFilm.ReportHit(characterBody);
                        JujutsuSfxAssets.PlayMeleeHeavy(from);
                        // The finisher restores a different amount than the other steps.
                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(step == FinisherStep ? NaoyaSurvivor.Costs.FinisherRestore : NaoyaSurvivor.Costs.HitRestore);
                    }
                }

                // The strike effect and the finisher's hold and motes play on every instance, hit
                // or miss.
                float mark = NaoyaFx.Reach(characterBody, StepRadius[step]);
                JujutsuImpact.Strike(from, flatAim, NaoyaLanguage.Colour, mark, JujutsuFxScale.Weight(StepImpact[step]), false, true);
                if (step == FinisherStep)
                {
                    // The finisher adds a brief hold and a burst of motes.
                    JujutsuFxHitStop.Hold(characterBody, 0.05f);
                    JujutsuMotes.Burst(from, flatAim, NaoyaLanguage.Colour, mark * 0.7f, JujutsuMoteKind.Directed, 10);
                }
            }

            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>Open palm. Strikes a point ahead of him (or the nearest enemy along the aim), freezes what is
    /// there and seals it in glass; when nothing is caught, a pane is drawn at the point instead.</summary>
    public sealed class NaoyaPalmState : BaseSkillState
    {
        const float Duration = 0.44f;
        const float Contact = 0.42f;

        /// <summary>
        /// duration is attack-speed scaled; laid keeps Lay to a single call; fromWire is set only
        /// by OnDeserialize.
        /// </summary>
        private float duration;
        private Vector3 heading;
        private Vector3 point;
        private bool laid;
        private bool fromWire;

        /// <summary>The strike's gameplay coefficient, read by the input handler.</summary>
        internal const float Coefficient = 3f;

        /// <summary>How far ahead the palm lands when no enemy is aimed at.</summary>
        internal const float Forward = 4f;

        /// <summary>Radius of the palm's hit, freeze and seal.</summary>
        internal const float Radius = 4.6f;

        /// <summary>
        /// Distance GlideIntoBlow carries the body toward the blow.
        /// </summary>
        const float Travel = 1.4f;

        public override void OnEnter()
        {
            base.OnEnter();

            if (!fromWire)
            {
                heading = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
                if (heading.sqrMagnitude < .01f) heading = characterBody.transform.forward;
                // heading is set first because Aimed falls back to it when the aim direction is
                // zero.
                point = Aimed(Forward, Radius);
            }

            duration = Duration / Mathf.Max(0.1f, attackSpeedStat);
            characterBody.SetAimTimer(duration + .2f);
            // The body is turned to the flattened heading on every instance.
            if (characterDirection) characterDirection.forward = heading;

            var animator = GojoModelAnimator.Find(characterBody);
            if (animator) animator.TriggerPunch(true, duration, 0, Contact);

            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.8f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(heading);
            writer.Write(point);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            heading = reader.ReadVector3();
            point = reader.ReadVector3();
            fromWire = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, .4f);
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority, heading, Travel, fixedAge, duration, Contact);

            // Lay fires once, at 0.42 of the scaled duration.
            if (!laid && fixedAge >= duration * Contact) Lay();

            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        // The nearest living enemy ahead along the aim, within reach of the aim line; otherwise a point
        // straight ahead.
        private Vector3 Aimed(float forward, float radius)
        {
            Ray aim = GetAimRay();
            Vector3 from = characterBody.corePosition;
            Vector3 direction = aim.direction.normalized;
            if (direction.sqrMagnitude < .01f) direction = heading;

            var all = CharacterBody.readOnlyInstancesList;
            TeamIndex team = GetTeam();
            CharacterBody target = null;
            float nearest = float.MaxValue;
            // The null check is part of the loop condition, so a missing instance list leaves
            // target null.
            for (int i = 0; all != null && i < all.Count; i++)
            {
                CharacterBody body = all[i];
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team ||
                    !body.healthComponent || !body.healthComponent.alive) continue;

                Vector3 offset = body.corePosition - from;
                float along = Vector3.Dot(offset, direction);
                // Only bodies ahead and no farther than forward plus their radius count; with
                // forward 4 and radius 1 the distance along the aim must lie in (0, 5] and beat
                // the best so far.
                if (along <= 0f || along > forward + body.radius || along >= nearest) continue;
                // The perpendicular distance, minus the body's radius, must be within radius; 5
                // aside with radius 1 gives 4, which passes against 4.6.
                if ((offset - direction * along).magnitude - body.radius > radius) continue;

                nearest = along;
                target = body;
            }

            // Without a target, the point lies forward along the full aim direction, pitch
            // included, not the flattened heading.
            return target ? target.corePosition : from + direction * forward;
        }

        private void Lay()
        {
            laid = true;
            var film = NaoyaFilm.Of(characterBody);
            // The freeze lasts as long as the film's FreezeLength, or 1 s without a film, and the
            // same length is used for the seal or pane.
            float seconds = film ? film.FreezeLength : 1f;
            // Freeze runs on every instance, before the authority's damage.
            NaoyaFilm.Freeze(GetTeam(), point, Radius, seconds, characterBody);

            if (isAuthority)
            {
                // No Black Flash roll applies to the palm; the damage is a plain damageStat × 3.
                int hit = GojoMeleeAttackUtility.FireRadial(gameObject, characterBody, GetTeam(), point, Radius,
                    damageStat * Coefficient, 0f, 0f, RollCrit(), DamageTypeCombo.GenericSecondary, default(ProcChainMask));
                if (hit > 0)
                {
                    NaoyaFilm.ReportHit(characterBody);
                    characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(NaoyaSurvivor.Costs.BlowRestore);
                }
            }

            float mark = NaoyaFx.Reach(characterBody, Radius);
            JujutsuImpact.Strike(point, heading, NaoyaLanguage.Colour, mark, JujutsuFxScale.Weight(Coefficient), false, true);
            JujutsuMotes.Burst(point, heading, NaoyaLanguage.Colour, mark * 0.8f, JujutsuMoteKind.Directed, 14);
            JujutsuSfxAssets.PlayMeleeHeavy(point);
            JujutsuFxHitStop.Hold(characterBody, 0.06f);

            // Any sealed body means no pane is drawn.
            if (Seal(point, Radius, seconds) > 0) return;

            NaoyaPanes.Draw(point, -heading, Radius * 0.75f, Radius, NaoyaLanguage.Colour, seconds,
                NaoyaPanes.SeedFrom(point), 1f);
            // The miss is logged only on the authority.
            if (isAuthority)
                Plugin.Log.LogInfo("palm: caught nothing radius=" + StatText.Metres(Radius) + " " +
                                   $"dist={Vector3.Distance(point, characterBody.corePosition):0.#}m frame=volume");
        }

        // Encases what the palm sealed; returns how many were sealed.
        private int Seal(Vector3 point, float radius, float seconds)
        {
            var caught = new List<CharacterBody>(8);
            int count = NaoyaSeal.Sealed(GetTeam(), point, radius, caught);
            // Nothing caught means no cases are stood and Lay goes on to draw a pane.
            if (count <= 0) return 0;

            // At most MaxCases bodies get a glass case, even when more were caught.
            for (int i = 0; i < caught.Count && i < NaoyaSeal.MaxCases; i++)
                NaoyaGlassCase.Stand(caught[i], heading, seconds);

            // Opening the seal happens only on the authority and passes the shatter state's
            // coefficient.
            if (isAuthority) NaoyaSeal.Of(characterBody)?.Open(point, radius, seconds, NaoyaShatterState.Coefficient);
            // The return value is the full caught count, not the number of cases stood.
            return count;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
