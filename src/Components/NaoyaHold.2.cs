using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Holds a struck body at the point it was pinned for a fixed time. A player's blow landing
    // after a short grace shatters the hold; running out unbroken lashes the body instead.
    // Non-boss, non-player bodies wear the frozen flag while held, so the vanilla frozen
    // execute applies to them.
    internal sealed class NaoyaHold : MonoBehaviour, IJujutsuPin
    {
        // How often a held body is re-stunned.
        private const float RestunInterval = 0.5f;

        internal const float FrozenExecuteFraction = 30f / 100f;

        // How long a released body keeps its frozen flag so a following blow can still shatter it.
        internal const float ShatterThawDelay = 1f / 4f;

        private static bool executeLogged;
        private static bool anchoredLogged;
        private static bool releaseLogged;

        // Movement drift tolerated before the anchor is re-asserted.
        private const float DriftAllowance = 0.12f;

        // The time after the hold begins during which no blow may break it.
        private const float BreakGrace = 0.20f;

        internal const float ExitCoefficient = 5f;

        // How long the Cracked buff lasts after a hold runs out unbroken.
        internal const float CrackedSeconds = 4f;

        private static bool hooked;

        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidbodyMotor;
        private Rigidbody physicsBody; // non-character ragdoll and log shapes
        private CharacterBody sealer;
        private SetStateOnHurt stateOnHurt;
        private Vector3 anchor;
        private float age;
        private float life;
        private float sinceRestun;
        private float thawAt = float.PositiveInfinity;
        private bool holding;
        private bool breaking;
        private bool executable;
        private bool ownsFrozenFlag;
        private bool anchored;

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }

            hooked = true;
            GlobalEventManager.onServerDamageDealt += Struck;
        }

        // A blow on a held body, after the grace, shatters it. Host only; damage over time and
        // the domain field's own damage are ignored.
        private static void Struck(DamageReport report)
        {
            if (report == null || !NetworkServer.active || report.victim == NaoyaDomainField.Billing ||
                report.damageDealt <= 0f || report.dotType != DotController.DotIndex.None)
            {
                return;
            }

            try
            {
                CharacterBody victim = report.victimBody;
                CharacterBody attacker = report.attackerBody;
                if (!victim || !attacker)
                {
                    return;
                }

                NaoyaHold hold = victim.GetComponent<NaoyaHold>();
                if (hold && hold.holding && hold.age >= BreakGrace && hold.MayBreak(attacker))
                {
                    hold.Shatter(attacker);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogWarning($"glass: blow break failed seal=unaffected ex={exception}");
            }
        }

        // A film-bearing body may always break the hold; otherwise only a player on the sealer's
        // team, or, without a sealer, on a team other than the held body's.
        private bool MayBreak(CharacterBody breaker)
        {
            if (breaker.GetComponent<NaoyaFilm>())
            {
                return true;
            }

            if (!breaker.isPlayerControlled || !breaker.teamComponent)
            {
                return false;
            }

            TeamIndex breakerTeam = breaker.teamComponent.teamIndex;
            if (sealer && sealer.teamComponent)
            {
                return breakerTeam == sealer.teamComponent.teamIndex;
            }

            return body && body.teamComponent && breakerTeam != body.teamComponent.teamIndex;
        }

        // Releases a single held body.
        internal static void LetGo(CharacterBody victim)
        {
            NaoyaHold hold = victim ? victim.GetComponent<NaoyaHold>() : null;
            if (hold)
            {
                hold.ReleaseForBreak();
            }
        }

        // Releases every body held by the given sealer within reach of the centre.
        internal static void LetGoAllSealedBy(CharacterBody by, Vector3 centre, float reach)
        {
            if (!NetworkServer.active || !by || reach <= 0f || CharacterBody.readOnlyInstancesList == null)
            {
                return;
            }

            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody body = CharacterBody.readOnlyInstancesList[i];
                NaoyaHold hold = body ? body.GetComponent<NaoyaHold>() : null;
                if (!hold || !hold.holding || hold.sealer != by)
                {
                    continue;
                }

                float within = reach + body.radius;
                if ((body.corePosition - centre).sqrMagnitude <= within * within)
                {
                    hold.ReleaseForBreak();
                }
            }
        }

        // A released body keeps the frozen flag it owns for a short delay, so a blow landing
        // right after the release can still shatter it.
        private void ReleaseForBreak()
        {
            if (!holding && !ownsFrozenFlag)
            {
                return;
            }

            holding = false;
            if (!ownsFrozenFlag || breaking)
            {
                Sleep(true);
                return;
            }

            thawAt = Time.fixedTime + ShatterThawDelay;
            enabled = true;
            if (!releaseLogged)
            {
                releaseLogged = true;
                Plugin.Log.LogInfo($"frame: let go for the break body={name} frozen flag kept {ShatterThawDelay:0.##}s so the break blow can shatter");
            }
        }

        // A blow breaks the case: the breaker's hit lands with knockback and three bleeds.
        private void Shatter(CharacterBody breaker)
        {
            if (breaking || !body || !breaker)
            {
                return;
            }

            // The shatter's own hit must not re-enter the damage observer.
            breaking = true;
            try
            {
                float scale = 1.4f;
                NaoyaFilm.ShatterFrame(body);
                NaoyaGlassCase.Break(body);
                Sleep(true);
                HealthComponent health = body.healthComponent;
                if (!health)
                {
                    return;
                }

                Vector3 away = body.corePosition - breaker.corePosition;
                away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
                GojoSatoruMod.States.GojoDamageUtility.ApplyDamage(
                    breaker.gameObject,
                    health,
                    breaker.damage * 9f * scale,
                    away * 2400f + Vector3.up * 700f,
                    Util.CheckRoll(breaker.crit, breaker.master),
                    1f,
                    DamageTypeCombo.GenericSecondary | DamageType.ClayGoo,
                    DamageColorIndex.Default,
                    NaoyaLanguage.Colour);

                for (int i = 0; i < 3; i++)
                {
                    DotController.InflictDot(body.gameObject, breaker.gameObject, null, DotController.DotIndex.Bleed, 5f, 1.0f);
                }

                Plugin.Log.LogInfo($"frame: broken by blow body={name} breaker={breaker.GetDisplayName()} age={age:0.##}s dmg={StatText.Percent(9f * scale)} bleeds={3}");
            }
            finally
            {
                Thaw();
                breaking = false;
            }
        }

        // The hold ran out unbroken: the case breaks, the body is cracked and the sealer's lash lands.
        private void Lash()
        {
            Thaw();
            if (breaking || !body)
            {
                return;
            }

            breaking = true;
            try
            {
                NaoyaFilm.ShatterFrame(body);
                NaoyaGlassCase.Break(body);
                if (NaoyaBuffs.Cracked)
                {
                    body.AddTimedBuff(NaoyaBuffs.Cracked, CrackedSeconds, 1);
                }

                HealthComponent health = body.healthComponent;
                if (!sealer || !health)
                {
                    return;
                }

                GojoSatoruMod.States.GojoDamageUtility.ApplyDamage(
                    sealer.gameObject,
                    health,
                    sealer.damage * 5f,
                    Vector3.zero,
                    Util.CheckRoll(sealer.crit, sealer.master),
                    1f,
                    DamageTypeCombo.GenericSecondary,
                    DamageColorIndex.Default,
                    NaoyaLanguage.Colour);

                for (int i = 0; i < 3; i++)
                {
                    DotController.InflictDot(body.gameObject, sealer.gameObject, null, DotController.DotIndex.Bleed, 5f, 1.0f);
                }

                Plugin.Log.LogInfo($"frame: expired unbroken body={name} age={age:0.##}s dmg={StatText.Percent(5f)} bleeds={3} cracked={CrackedSeconds:0.#}s");
            }
            finally
            {
                breaking = false;
            }
        }

        // Server only: holds the victim where it stands for the given time.
        internal static void Pin(CharacterBody victim, float seconds, CharacterBody sealer = null)
        {
            if (!NetworkServer.active || !victim || seconds <= 0f)
            {
                return;
            }

            NaoyaHold hold = victim.GetComponent<NaoyaHold>();
            if (!hold)
            {
                hold = victim.gameObject.AddComponent<NaoyaHold>();
            }

            hold.enabled = true;
            hold.Begin(seconds, sealer);

            if (sealer)
            {
                JujutsuKillCredit.Tag(victim, sealer);
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            physicsBody = GetComponent<Rigidbody>();
            stateOnHurt = GetComponent<SetStateOnHurt>();
        }

        // Moves the anchor to the body's current position while holding.
        public void Reanchor()
        {
            if (holding)
            {
                anchor = transform.position;
            }
        }

        // Marks an executable held body as frozen so the vanilla frozen execute applies.
        private void ArmExecute()
        {
            HealthComponent health = body ? body.healthComponent : null;
            if (!executable || !health || health.isInFrozenState)
            {
                return;
            }

            health.isInFrozenState = true;
            ownsFrozenFlag = true;

            if (!executeLogged)
            {
                executeLogged = true;
                Plugin.Log.LogInfo($"frame: held body shatters below {StatText.Fraction(FrozenExecuteFraction)} body={name} (vanilla frozen execute, not bosses or champions)");
            }
        }

        // Only a flag this component wrote is ever taken back. A body in an actual frozen state
        // keeps its flag.
        private void Thaw()
        {
            if (!ownsFrozenFlag)
            {
                return;
            }

            ownsFrozenFlag = false;
            HealthComponent health = body ? body.healthComponent : null;
            if (!health)
            {
                return;
            }

            if (stateOnHurt && stateOnHurt.targetStateMachine &&
                stateOnHurt.targetStateMachine.state is FrozenState)
            {
                return;
            }

            health.isInFrozenState = false;
        }

        private void Begin(float seconds, CharacterBody by)
        {
            age = 0f;
            life = seconds;
            sealer = by;
            sinceRestun = RestunInterval;
            holding = true;
            breaking = false;
            thawAt = float.PositiveInfinity;
            anchor = transform.position;
            anchored = body && JujutsuWorldRules.Anchored(body);

            // An anchored body is held without being snapped back to the anchor.
            if (anchored && !anchoredLogged)
            {
                anchoredLogged = true;
                Plugin.Log.LogInfo($"frame: anchored body={name} held without the snap (velocity and stun kept)");
            }
            executable = body && !body.isBoss && !body.isChampion && !body.isPlayerControlled;
            ArmExecute();
        }

        // FixedUpdate, not Update: physics moves bodies in the fixed step.
        private void FixedUpdate()
        {
            if (!holding)
            {
                if (!ownsFrozenFlag || Time.fixedTime >= thawAt)
                {
                    Thaw();
                    thawAt = float.PositiveInfinity;
                    enabled = false;
                }

                return;
            }

            if (!NetworkServer.active)
            {
                Sleep(true);
                return;
            }

            age += Time.fixedDeltaTime;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Sleep(false);
                return;
            }

            if (age >= life || (NaoyaBuffs.Framed && !body.HasBuff(NaoyaBuffs.Framed)))
            {
                Lash();
                Sleep(true);
                return;
            }

            Still();
            sinceRestun += Time.fixedDeltaTime;
            if (sinceRestun >= RestunInterval)
            {
                sinceRestun = 0f;
                SetStateOnHurt.SetStunOnObject(body.gameObject, Mathf.Max(0.1f, life - age));
            }

            ArmExecute();
        }

        private void Still()
        {
            if (motor)
            {
                motor.moveDirection = Vector3.zero;
                motor.rootMotion = Vector3.zero;
                motor.velocity = Vector3.zero;
                Vector3 drift = transform.position - anchor;
                if (!anchored && drift.sqrMagnitude > DriftAllowance * DriftAllowance)
                {
                    // Through the KCC motor: writing the transform underneath the character
                    // controller does not move it.
                    if (motor.Motor)
                    {
                        motor.Motor.SetPosition(anchor, true);
                    }
                    else
                    {
                        transform.position = anchor;
                    }
                }
            }

            if (rigidbodyMotor)
            {
                rigidbodyMotor.moveVector = Vector3.zero;
            }

            if (physicsBody && !physicsBody.isKinematic)
            {
                physicsBody.velocity = Vector3.zero;
                physicsBody.angularVelocity = Vector3.zero;
                if (!anchored)
                {
                    physicsBody.position = anchor;
                }
            }
        }

        private void Sleep(bool quiet)
        {
            if (holding && !quiet)
            {
                Plugin.Log.LogInfo($"frame: released body={name} age={age:0.##}s life={life:0.##}s");
            }

            if (!breaking)
            {
                Thaw();
            }

            holding = false;
            enabled = false;
        }
    }
}
