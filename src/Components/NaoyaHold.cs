/*
 * A server-side hold on a single body, added or reused by Pin and driven from FixedUpdate while
 * enabled. Pin sets the anchor, lifetime and sealer. Each tick then zeroes motion, sets the body
 * back on its anchor, re-stuns it and re-arms the frozen flag. A damage listener calls Shatter for
 * a direct blow that is allowed to break the hold, while reaching the lifetime or losing Framed
 * calls Lash. LetGo and LetGoAllSealedBy end holding early, but may keep the frozen flag for
 * ShatterThawDelay so a following blow can still execute the body.
 */
using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Holds a body still for a while: re-stunned, pinned to its anchor and, unless it is a
    // boss, champion or player, wearing the vanilla frozen flag so the frozen execute applies.
    // A blow may shatter the hold early; a hold that lapses unbroken lashes the body and
    // leaves it Cracked.
    internal sealed class NaoyaHold : MonoBehaviour, IJujutsuPin
    {
        private const float RestunInterval = 0.5f;
        internal const float FrozenExecuteFraction = 0.30f;
        internal const float ShatterThawDelay = 0.25f;
        /// <summary>
        /// Log-once flags shared by every hold.
        /// </summary>
        private static bool executeLogged;
        private static bool anchoredLogged;
        private static bool releaseLogged;
        // How far the body may drift from the anchor before it is set back.
        private const float DriftAllowance = 0.12f;
        // How long after the hold begins before a blow can break it.
        private const float BreakGrace = 0.2f;
        // Damage coefficient of the lash when a hold lapses unbroken.
        internal const float ExitCoefficient = 5f;
        // How long a hold that lapses unbroken leaves the body Cracked.
        internal const float CrackedSeconds = 4f;
        /// <summary>
        /// Keeps Initialize from subscribing the listener twice.
        /// </summary>
        private static bool hooked;
        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidbodyMotor;
        private Rigidbody physicsBody;
        private CharacterBody sealer;
        private SetStateOnHurt stateOnHurt;
        private Vector3 anchor;
        private float age;
        private float life;
        private float sinceRestun;
        private bool holding;
        private bool breaking;   // a second strike landing inside the break window must not pay for the mark twice
        private bool executable;
        /// <summary>
        /// True only when this component set isInFrozenState itself; Thaw clears the flag only
        /// then, so a freeze from elsewhere is left alone.
        /// </summary>
        private bool ownsFrozenFlag;
        /// <summary>
        /// A body that JujutsuWorldRules.Anchored reports keeps its velocity handling but is never
        /// moved back to the anchor.
        /// </summary>
        private bool anchored;
        /// <summary>
        /// Infinity means no thaw is pending; ReleaseForBreak sets a real deadline.
        /// </summary>
        private float thawAt = float.PositiveInfinity;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            // Struck receives every damage report the server deals and filters them itself.
            GlobalEventManager.onServerDamageDealt += Struck;
        }

        // A direct blow from someone allowed to break the hold shatters it once its grace has
        // passed; DoT ticks and the domain's own billing never do.
        private static void Struck(DamageReport report)
        {
            // The object casts compare references directly; zero damage and damage-over-time ticks
            // are also ignored.
            if (report == null || !NetworkServer.active || (object)report.victim == (object)NaoyaDomainField.Billing
                || report.damageDealt <= 0f
                || report.dotType != DotController.DotIndex.None) return;
            try
            {
                CharacterBody victim = report.victimBody;
                CharacterBody striker = report.attackerBody;
                if (!victim || !striker) return;
                NaoyaHold hold = victim.GetComponent<NaoyaHold>();
                // Example: a blow 0.1 s after Pin is ignored because age is below BreakGrace
                // (0.2); at 0.25 s it shatters if MayBreak agrees.
                if (hold && hold.holding && hold.age >= BreakGrace && hold.MayBreak(striker))
                    hold.Shatter(striker);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning($"glass: blow break failed seal=unaffected ex={e}");
            }
        }

        // Any Naoya may break a hold. Otherwise only a player: one on the sealer's team, or,
        // with no sealer known, one hostile to the held body.
        private bool MayBreak(CharacterBody breaker)
        {
            // Any body with NaoyaFilm may break, regardless of team or control.
            if (breaker.GetComponent<NaoyaFilm>()) return true;
            if (!breaker.isPlayerControlled || !breaker.teamComponent) return false;
            TeamIndex breakerTeam = breaker.teamComponent.teamIndex;
            // With a sealer known, the breaker must be on the sealer's team; a non-player on that
            // team still cannot break.
            if (sealer && sealer.teamComponent) return breakerTeam == sealer.teamComponent.teamIndex;
            // Without a sealer or its team, any player not on the held body's team may break.
            return body && body.teamComponent && breakerTeam != body.teamComponent.teamIndex;
        }

        // Lets go of a held body so the blow that follows can shatter it.
        internal static void LetGo(CharacterBody victim)
        {
            NaoyaHold hold = victim ? victim.GetComponent<NaoyaHold>() : null;
            if (hold) hold.ReleaseForBreak();
        }

        internal static void LetGoAllSealedBy(CharacterBody by, Vector3 centre, float reach)
        {
            // Runs only on the server; a zero or negative reach releases nothing.
            if (!NetworkServer.active || !by || reach <= 0f) return;
            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody body = all[i];
                NaoyaHold hold = body ? body.GetComponent<NaoyaHold>() : null;
                // Only holds still holding and sealed by this exact body are released.
                if (!hold || !hold.holding || hold.sealer != by) continue;
                // The body's radius is added, so a body whose edge is in reach counts: a reach of
                // 5 and a radius of 1.5 accept centres up to 6.5 away.
                float r = reach + body.radius;
                if ((body.corePosition - centre).sqrMagnitude <= r * r) hold.ReleaseForBreak();
            }
        }

        private void ReleaseForBreak()
        {
            // A hold that neither holds nor owns the flag has nothing to release, so a repeated
            // call does nothing.
            if (!holding && !ownsFrozenFlag) return;
            holding = false;
            if (!ownsFrozenFlag || breaking)
            {
                // Nothing of ours for a break blow to shatter: just wake the body.
                Sleep(quiet: true);
                return;
            }
            // Keep the frozen flag for the break blow; FixedUpdate thaws it after
            // ShatterThawDelay if no blow comes.
            thawAt = Time.fixedTime + ShatterThawDelay;
            // Re-enabled so FixedUpdate reaches its not-holding branch and thaws once thawAt
            // passes.
            enabled = true;
            if (!releaseLogged)
            {
                releaseLogged = true;
                Plugin.Log.LogInfo($"frame: let go for the break body={name} frozen flag kept {ShatterThawDelay:0.##}s " +
                    "so the break blow can shatter");
            }
        }

        private void Shatter(CharacterBody breaker)
        {
            // The breaking flag blocks re-entry, so a second blow in the same window cannot
            // shatter twice.
            if (breaking || !body || !breaker) return;
            breaking = true;
            try
            {
                float potency = NaoyaFilm.SealedWeight;
                NaoyaFilm.ShatterFrame(body);
                NaoyaGlassCase.Break(body);
                // Sleep runs while breaking is true, so it skips Thaw and the frozen flag is still
                // set when the damage below lands.
                Sleep(quiet: true);

                HealthComponent health = body.healthComponent;
                if (!health) return;
                Vector3 away = body.corePosition - breaker.corePosition;
                away.y = 0f;
                // Horizontal direction from breaker to body; when they stand on the same spot,
                // world forward is used.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
                // Example: a breaker damage stat of 12 passes 12 × 9 × 1.4 = 151.2, with a push of
                // 2400 outward and 700 upward and crit rolled from the breaker's crit chance.
                GojoDamageUtility.ApplyDamage(breaker.gameObject, health, breaker.damage * 9f * potency,
                    away * 2400f + Vector3.up * 700f,
                    Util.CheckRoll(breaker.crit, breaker.master), 1f,
                    DamageTypeCombo.GenericSecondary | DamageType.Freeze2s, DamageColorIndex.Default, NaoyaLanguage.Colour);
                // Three bleeds on top of the blow, credited to the breaker.
                for (int i = 0; i < 3; i++)
                    DotController.InflictDot(body.gameObject, breaker.gameObject, null,
                        DotController.DotIndex.Bleed, 5f, 1f, null);

                Plugin.Log.LogInfo($"frame: broken by blow body={name} " +
                    $"breaker={breaker.GetDisplayName()} age={age:0.##}s " +
                    $"dmg={StatText.Percent(9f * potency)} " +
                    "bleeds=3");
            }
            finally
            {
                // Runs even when the damage throws, so the flag is thawed and breaking cleared
                // only after the blow has landed.
                Thaw();
                breaking = false;
            }
        }

        // A hold that lapsed unbroken: the frame breaks, the body is Cracked for a while, and
        // the sealer's blow and bleeds land on it.
        private void Lash()
        {
            // Unlike in Shatter, the flag is cleared before this hold's own blow lands.
            Thaw();
            if (breaking || !body) return;
            // Set during the lash so a blow landing meanwhile cannot also shatter.
            breaking = true;
            try
            {
                NaoyaFilm.ShatterFrame(body);
                NaoyaGlassCase.Break(body);
                // Cracked is applied even without a sealer; only the damage and bleeds need one.
                if (NaoyaBuffs.Cracked) body.AddTimedBuff(NaoyaBuffs.Cracked, CrackedSeconds, 1);

                HealthComponent health = body.healthComponent;
                if (!sealer || !health) return;
                // Example: a sealer damage stat of 12 passes 12 × 5 = 60, with no push.
                GojoDamageUtility.ApplyDamage(sealer.gameObject, health, sealer.damage * ExitCoefficient,
                    Vector3.zero,
                    Util.CheckRoll(sealer.crit, sealer.master), 1f,
                    DamageTypeCombo.GenericSecondary, DamageColorIndex.Default, NaoyaLanguage.Colour);
                // Three bleeds, credited to the sealer.
                for (int i = 0; i < 3; i++)
                    DotController.InflictDot(body.gameObject, sealer.gameObject, null,
                        DotController.DotIndex.Bleed, 5f, 1f, null);

                Plugin.Log.LogInfo($"frame: expired unbroken body={name} age={age:0.##}s " +
                    $"dmg={StatText.Percent(ExitCoefficient)} " +
                    $"bleeds=3 cracked={CrackedSeconds:0.#}s");
            }
            finally
            {
                breaking = false;
            }
        }

        internal static void Pin(CharacterBody victim, float seconds, CharacterBody sealer = null)
        {
            // Pinning is server-only, and a zero or negative duration does nothing.
            if (!NetworkServer.active || !victim || seconds <= 0f) return;
            NaoyaHold hold = victim.GetComponent<NaoyaHold>();
            // An existing hold is reused, so pinning again restarts the timer, anchor and sealer
            // rather than stacking.
            if (!hold) hold = victim.gameObject.AddComponent<NaoyaHold>();
            hold.enabled = true;      // FixedUpdate only runs while the behaviour is enabled
            hold.Begin(seconds, sealer);
            if (sealer) JujutsuKillCredit.Tag(victim, sealer);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            physicsBody = GetComponent<Rigidbody>();
            stateOnHurt = GetComponent<SetStateOnHurt>();
        }

        // For movers that place a held body elsewhere: the hold then keeps it where it now is.
        public void Reanchor()
        {
            // Does nothing outside a hold.
            if (holding) anchor = transform.position;
        }

        // Eligible bodies wear the vanilla frozen flag while held, so the frozen execute applies.
        private void ArmExecute()
        {
            HealthComponent health = body ? body.healthComponent : null;
            // Skips a body already frozen by something else, so ownsFrozenFlag stays false and
            // Thaw will leave that freeze alone.
            if (!executable || !health || health.isInFrozenState) return;
            health.isInFrozenState = true;
            ownsFrozenFlag = true;
            if (!executeLogged)
            {
                executeLogged = true;
                Plugin.Log.LogInfo($"frame: held body shatters below {StatText.Fraction(FrozenExecuteFraction)} body={name} " +
                    "(vanilla frozen execute, not bosses or champions)");
            }
        }

        private void Thaw()
        {
            if (!ownsFrozenFlag) return;
            ownsFrozenFlag = false;
            HealthComponent health = body ? body.healthComponent : null;
            if (!health) return;
            // A body whose state machine sits in FrozenState keeps the flag; ownership is still
            // given up above.
            if (stateOnHurt && stateOnHurt.targetStateMachine
                && stateOnHurt.targetStateMachine.state is EntityStates.FrozenState) return;
            health.isInFrozenState = false;
        }

        private void Begin(float seconds, CharacterBody by)
        {
            age = 0f;
            life = seconds;
            sealer = by;
            sinceRestun = RestunInterval;   // grips immediately, then re-grips before the stun decays
            holding = true;
            breaking = false;
            // Drops any thaw still pending from an earlier ReleaseForBreak.
            thawAt = float.PositiveInfinity;
            anchor = transform.position;
            anchored = body && JujutsuWorldRules.Anchored(body);
            if (anchored && !anchoredLogged)
            {
                anchoredLogged = true;
                Plugin.Log.LogInfo($"frame: anchored body={name} held without the snap " +
                    "(velocity and stun kept)");
            }
            // Bosses, champions and player-controlled bodies are held but never get the frozen
            // flag.
            executable = body && !body.isBoss && !body.isChampion && !body.isPlayerControlled;
            ArmExecute();
        }

        private void FixedUpdate()
        {
            if (!holding)
            {
                // After a release for a break, waits until thawAt while the flag is still ours,
                // then thaws and disables itself.
                if (ownsFrozenFlag && Time.fixedTime < thawAt) return;
                Thaw();
                thawAt = float.PositiveInfinity;
                enabled = false;
                return;
            }
            // Off the server the hold simply ends.
            if (!NetworkServer.active) { Sleep(quiet: true); return; }

            age += Time.fixedDeltaTime;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Sleep(quiet: false);
                return;
            }
            // Lapsed, or the Framed mark is gone: the hold lashes out and lets go.
            if (age >= life || (NaoyaBuffs.Framed && !body.HasBuff(NaoyaBuffs.Framed)))
            {
                Lash();
                Sleep(quiet: true);
                return;
            }
            Still();
            // Re-stun every RestunInterval for what is left of the hold.
            sinceRestun += Time.fixedDeltaTime;
            if (sinceRestun >= RestunInterval)
            {
                sinceRestun = 0f;
                // Example: with a 3 s life at age 1 s it stuns for 2 s; near the end the 0.1 s
                // floor applies.
                SetStateOnHurt.SetStunOnObject(body.gameObject, Mathf.Max(0.1f, life - age));
            }
            // Re-arm if something else cleared the frozen flag mid-hold.
            ArmExecute();
        }

        private void Still()
        {
            if (motor)
            {
                motor.moveDirection = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                motor.velocity = Vector3.zero;
                // Set the body back on its anchor once it drifts past DriftAllowance.
                Vector3 drift = transform.position - anchor;
                // An anchored body is left where it is.
                if (!anchored && drift.sqrMagnitude > DriftAllowance * DriftAllowance)
                {
                    // The kinematic motor is moved through SetPosition; without one the transform
                    // is set directly.
                    if (motor.Motor) motor.Motor.SetPosition(anchor, true);
                    else transform.position = anchor;
                }
            }
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
            if (physicsBody && !physicsBody.isKinematic)
            {
                physicsBody.velocity = Vector3.zero;
                physicsBody.angularVelocity = Vector3.zero;
                // Non-kinematic rigidbodies are stopped and, unless anchored, put back on the
                // anchor.
                if (!anchored) physicsBody.position = anchor;
            }
        }

        private void Sleep(bool quiet)
        {
            if (holding && !quiet) Plugin.Log.LogInfo($"frame: released body={name} age={age:0.##}s life={life:0.##}s");
            // During a break Thaw is skipped so the flag survives for the breaking blow; Shatter's
            // finally block clears it afterwards.
            if (!breaking) Thaw();
            holding = false;
            // Stays disabled until Pin or ReleaseForBreak enables it again.
            enabled = false;
        }
    }
}
