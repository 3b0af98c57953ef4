/*
 * Defines three skill states: a long straight stab that wounds everything along its line, a
 * sideways glide that keeps facing the aim, and a state that pins a body in place. The stab and
 * the step fix their direction on the authority in OnEnter and send it through OnSerialize and
 * OnDeserialize, so a copy built from the wire sets fromWire and skips reading its own aim. The
 * stab hits once, when fixedAge passes its contact fraction of the attack-speed-scaled duration.
 * On later ticks it breaks its laid panes in order, and it closes them on exit. Its bleeding is
 * not applied where the hit lands: a landed stab sends a request through JujutsuHitSync, and
 * Initialize registers the static Bleed handler under the same key, which only acts on the server.
 */
using System;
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
    /// <summary>Bleedout: a long straight stab along the aim line. Panes are laid along the line, every enemy
    /// in the corridor takes the hit, and a landed stab opens heavy bleeding on everything it touched.</summary>
    public sealed class NaoyaBleedoutState : BaseSkillState
    {
        /// <summary>
        /// Damage multiplier at each sample point along the line, before the film weight and the
        /// Black Flash multiplier.
        /// </summary>
        internal const float Coefficient = 6.5f;
        /// <summary>
        /// Length of the stab line, used both for the sample points and for the segment that Bleed
        /// tests against.
        /// </summary>
        internal const float Reach = 42f;
        /// <summary>
        /// Radius of each sample sphere and of the Bleed segment test; samples are spaced twice
        /// this apart, so neighbouring spheres just touch.
        /// </summary>
        internal const float Corridor = 1.9f;
        /// <summary>
        /// Number of separate Bleed inflictions each wounded target receives.
        /// </summary>
        internal const int Stacks = 3;
        internal const float BleedSeconds = 5f;
        internal const float HemorrhageSeconds = 7f;

        /// <summary>
        /// Base length in seconds before attack speed scaling.
        /// </summary>
        const float Duration = 0.66f;
        /// <summary>
        /// Fraction of the scaled duration at which the stab fires; at attack speed 1 that is 0.66
        /// × 0.44 ≈ 0.29 s.
        /// </summary>
        const float Contact = 0.44f;
        const float Travel = 1.1f;
        /// <summary>
        /// Number of panes laid along the line, and the list's initial capacity.
        /// </summary>
        const int Frames = 10;
        /// <summary>
        /// Key shared by Register and Request, so a request made with it reaches Bleed.
        /// </summary>
        const string Wound = "naoya-bleedout";

        private float duration;
        private Vector3 origin, heading;
        /// <summary>
        /// struck keeps Stab to a single call; fromWire is set only by OnDeserialize.
        /// </summary>
        private bool struck, fromWire;
        private readonly List<NaoyaPane> panes = new List<NaoyaPane>(Frames);
        private float stabbedAt;
        /// <summary>
        /// Index of the next pane Ripples will break.
        /// </summary>
        private int broken;
        /// <summary>
        /// Seconds after the stab by which every pane is owed a break; this is not scaled by attack
        /// speed.
        /// </summary>
        const float Ripple = 0.19f;

        internal static void Initialize()
        {
            JujutsuHitSync.Register(Wound, 50f, Bleed);
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // A deserialized copy keeps the authority's heading instead of reading its own aim.
            if (!fromWire)
            {
                heading = GetAimRay().direction.normalized;
                // Falls back to the body's forward when the aim direction is zero.
                if (heading.sqrMagnitude < 0.01f) heading = characterBody.transform.forward;
                origin = characterBody.corePosition;
            }

            // The 0.1 floor caps the stretch at ten times the base; at attack speed 2 the duration
            // is 0.33 s.
            duration = Duration / Mathf.Max(0.1f, attackSpeedStat);
            characterBody.SetAimTimer(duration + 0.2f);
            if (characterDirection)
            {
                // The body turns to the flattened heading, and stays as it was when the aim is
                // nearly vertical.
                var flat = Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat;
            }

            var animator = GojoModelAnimator.Find(characterBody);
            if (animator) animator.TriggerPunch(true, duration, 1, Contact);

            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.7f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(origin);
            writer.Write(heading);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            origin = reader.ReadVector3();
            heading = reader.ReadVector3();
            fromWire = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.45f);
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority,
                Vector3.ProjectOnPlane(heading, Vector3.up).normalized, Travel, fixedAge, duration, Contact);

            // Ripples does not run on the tick the stab fires, only on ticks after it.
            if (!struck && fixedAge >= duration * Contact) Stab();
            else if (struck) Ripples();

            // Only the authority advances to the main state.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        // Breaks the laid panes one after another, in the order they were laid, over the ripple time.
        void Ripples()
        {
            // With 10 panes, 0.095 s after the stab gives ceil(0.5 × 10) = 5 owed; from 0.19 s on,
            // all 10 are owed.
            int owed = Mathf.CeilToInt((fixedAge - stabbedAt) / Ripple * panes.Count);
            while (broken < owed && broken < panes.Count)
            {
                NaoyaPane pane = panes[broken++];
                // Destroyed or already spent panes are skipped, but the index still advances past
                // them.
                if (pane && !pane.Spent) pane.Break(heading);
            }
        }

        private void Stab()
        {
            struck = true;
            // stabbedAt is set on this tick so Ripples measures its timing from the moment of the
            // stab.
            stabbedAt = fixedAge;
            Vector3 from = characterBody.corePosition;
            Vector3 to = from + heading * Reach;

            // Panes are laid on every instance, outside the authority check, so each one has its
            // own list to ripple and close.
            NaoyaPanes.Line(panes, characterBody, from, heading, Reach, Frames, NaoyaLanguage.Colour, 0.69f);

            if (isAuthority)
            {
                // A single Black Flash roll covers every sample point of this stab.
                BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);
                int hit = 0;
                float step = Corridor * 2f;
                // With step 3.8, points = ceil(42 / 3.8) = 12; the centres sit at 1.9, 5.7 … 43.7,
                // so the spheres cover 0 to 45.6 along the heading.
                int points = Mathf.CeilToInt(Reach / step);
                for (int i = 0; i < points; i++)
                {
                    Vector3 point = from + heading * (step * (i + .5f));
                    // The weight is computed separately at each point and scales that point's
                    // damage.
                    float weight = NaoyaFilm.Weigh(GetTeam(), point, Corridor);
                    hit += GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), point, Corridor,
                        damageStat * Coefficient * weight * flash.Multiplier, heading * 400f + Vector3.up * 90f,
                        RollCrit() || flash.Landed, DamageTypeCombo.GenericSecondary, flash.ProcMask);
                }
                // Recorded only when it landed.
                if (hit > 0)
                {
                    if (flash.Landed)
                    {
                        BlackFlash.Land(from + heading * 4f, "Naoya", true);
                        BlackFlash.Landed(characterBody, from + heading * 4f, false);
                    }
                    NaoyaFilm.ReportHit(characterBody);
                    characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(NaoyaSurvivor.Costs.BlowRestore);
                    // Sends the line's ends and radius; Bleed receives them as from, to and
                    // radius.
                    JujutsuHitSync.Request(characterBody, Wound,
                        from, to, Corridor);
                }
            }

            // The cut, motes, sound and hit stop play on every instance, whether or not anything
            // was hit.
            JujutsuImpact.Cut(from, heading * Reach, NaoyaLanguage.Colour, Reach, JujutsuFxScale.Weight(Coefficient));
            JujutsuMotes.Burst(from + heading * 3f, heading, NaoyaLanguage.Colour,
                          NaoyaFx.Reach(characterBody, Corridor * 1.4f), JujutsuMoteKind.Directed, 9);
            JujutsuSfxAssets.PlaySlash(from + heading * 2f, 0.78f);
            JujutsuFxHitStop.Hold(characterBody, 0.04f);
        }

        public override void OnExit()
        {
            // Runs even if the state ends before the stab; struck tells Close whether the stab
            // happened.
            NaoyaPanes.Close(panes, heading, struck);
            base.OnExit();
        }

        // The wounds land on everything the line touched at once.
        private static void Bleed(CharacterBody attacker, Vector3 from, Vector3 to, float radius,
                                  bool unusedFlash)
        {
            // Does nothing off the server or when the attacker is gone.
            if (!NetworkServer.active || !attacker) return;
            // An attacker without a team component is treated as the Player team.
            var team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;
            var all = CharacterBody.readOnlyInstancesList;
            if (all == null) return;

            int wounded = 0, hemorrhaged = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody body = all[i];
                // Allies, dead bodies and bodies without health are skipped.
                if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team ||
                    !body.healthComponent || !body.healthComponent.alive) continue;

                // A body counts when its core lies within radius + its own radius of the segment;
                // a 1.9 corridor and a body of radius 1 reach to 2.9 from the line.
                Vector3 near = ClosestPointOnSegment(from, to, body.corePosition);
                float reach = radius + body.radius;
                if ((body.corePosition - near).sqrMagnitude > reach * reach) continue;
                if (DomainBarrier.Divides(attacker, body) != null) continue;

                // Read BEFORE this hit lands: a target that was already bleeding also hemorrhages.
                bool open = RoR2Content.Buffs.Bleeding && body.HasBuff(RoR2Content.Buffs.Bleeding);

                // Applied N times rather than once with N stacks.
                for (int s = 0; s < Stacks; s++)
                    DotController.InflictDot(body.gameObject, attacker.gameObject, null,
                        DotController.DotIndex.Bleed, BleedSeconds);
                // The count covers every body that took the Bleed inflictions and is only used for
                // the log line.
                wounded++;

                // SuperBleed is added only to targets that were already bleeding before this
                // stab's Bleed.
                if (open)
                {
                    DotController.InflictDot(body.gameObject, attacker.gameObject, null,
                        DotController.DotIndex.SuperBleed, HemorrhageSeconds);
                    hemorrhaged++;
                }
            }

            if (wounded > 0) Plugin.Log.LogInfo($"bleedout: wounded={wounded} stacks={Stacks} " +
                                                $"hemorrhaged={hemorrhaged}");
        }

        private static Vector3 ClosestPointOnSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            Vector3 delta = end - start;
            float lengthSq = delta.sqrMagnitude;
            // A degenerate segment collapses to its start point.
            if (lengthSq < .0001f) return start;
            // t is clamped to the segment; with start (0,0,0), end (10,0,0) and point (15,3,0), t
            // = 1.5 clamps to 1, giving (10,0,0).
            float t = Mathf.Clamp01(Vector3.Dot(point - start, delta) / lengthSq);
            return start + delta * t;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>A quick sideways step. Side and facing are fixed on entry and carried over the wire, so the
    /// body keeps facing the aim while it glides aside.</summary>
    public sealed class NaoyaSidestepState : BaseSkillState
    {
        /// <summary>
        /// Total distance GlideIntoBlow moves the body sideways.
        /// </summary>
        internal const float Metres = 12f;

        /// <summary>
        /// Fixed length in seconds, not scaled by attack speed.
        /// </summary>
        internal const float Duration = 0.25f;

        /// <summary>
        /// Contact fraction handed to GlideIntoBlow for this glide.
        /// </summary>
        const float Push = .35f;

        private Vector3 heading;
        private Vector3 facing;
        /// <summary>
        /// fallsIgnored makes sure OnExit turns fall-ignoring off only once, and only after OnEnter
        /// turned it on.
        /// </summary>
        private bool fromWire, fallsIgnored;

        public override void OnEnter()
        {
            base.OnEnter();

            if (!fromWire)
            {
                facing = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
                if (facing.sqrMagnitude < .01f) facing = characterBody.transform.forward;

                var sidestep = characterBody.GetComponent<NaoyaSidestep>();
                // Cross(up, facing) is the right-hand perpendicular, so facing +z gives +x; it is
                // multiplied by the NaoyaSidestep Side, or by 1 when the body has none.
                heading = Vector3.Cross(Vector3.up, facing).normalized * (sidestep ? sidestep.Side : 1f);
            }

            characterBody.SetAimTimer(.45f);
            Aim();
            // This is turned on for every instance and undone in OnExit.
            JujutsuCloseDash.IgnoreFalls(characterBody, true);
            fallsIgnored = true;

            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.75f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(heading);
            writer.Write(facing);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            heading = reader.ReadVector3();
            facing = reader.ReadVector3();
            fromWire = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The facing is re-applied every tick so movement input cannot turn the body during
            // the glide.
            Aim();
            GojoStateUtils.GlideIntoBlow(characterMotor, isAuthority, heading, Metres, fixedAge, Duration, Push);
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Aim()
        {
            // Only the authority writes the direction, and only when a facing exists.
            if (isAuthority && characterDirection && facing.sqrMagnitude > .01f)
            {
                characterDirection.moveVector = facing;
                characterDirection.forward = facing;
            }
        }

        public override void OnExit()
        {
            if (fallsIgnored)
            {
                JujutsuCloseDash.IgnoreFalls(characterBody, false);
                fallsIgnored = false;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>Sealed in a glass case: the body is held in place for the duration.</summary>
    public sealed class NaoyaSealedState : BaseState
    {
        /// <summary>
        /// Default hold time; a deserialized copy overwrites it with the sender's value.
        /// </summary>
        public float duration = 0.75f;

        public override void OnEnter()
        {
            base.OnEnter();
            // The glass case is stood on every instance, facing the body's current forward.
            NaoyaGlassCase.Stand(characterBody,
                characterDirection ? characterDirection.forward : transform.forward, duration);
            if (characterBody) characterBody.isSprinting = false;
            if (characterDirection) characterDirection.moveVector = characterDirection.forward;
            // Stop where he already is, letting him fall but not rise.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
                // Horizontal speed is cleared and upward speed is dropped; (3, 5, -2) becomes (0,
                // 0, 0) and (3, -4, 2) becomes (0, -4, 0).
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                v.y = Mathf.Min(0f, v.y);
                characterMotor.velocity = v;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority keeps cancelling movement and ends the hold.
            if (!isAuthority) return;
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        // The real duration is carried over the wire, so the client does not fall back to the default.
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(duration); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); duration = reader.ReadSingle(); }

        /// <summary>
        /// Only an interrupt of Death priority or higher can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
