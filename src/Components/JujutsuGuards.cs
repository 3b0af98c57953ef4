/*
 * Protections a body wears only while one of its moves is running. RootedArmorController armours a
 * body that a cast roots in place (the domain's wind-up, the stomp); JujutsuCloseDash spares a dashing
 * body its fall damage. The states that ask for them run on every peer, so each copy counts its own
 * requests and every peer ends up with the same stats and flags.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Extra armour while at least one cast holds the body rooted.
    internal sealed class RootedArmorController : MonoBehaviour
    {
        // Halves a blow on a body with no armour of its own, as Naoya has.
        internal const float RootedArmor = 100f;

        private static bool hooked;
        private CharacterBody body;
        private int roots;

        internal bool Rooted => roots > 0;

        // A real null when the body has none, so callers can write Find(body)?.Push().
        internal static RootedArmorController Find(CharacterBody body)
        {
            RootedArmorController found = body ? body.GetComponent<RootedArmorController>() : null;
            return found ? found : null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Hooked by the first body that carries one, so a run without such a body adds nothing to
            // every stat pass.
            if (hooked) return;
            hooked = true;
            RecalculateStatsAPI.GetStatCoefficients += AddArmor;
        }

        // Pushes and pops pair up per cast; only the first push and the last pop change the stats.
        internal void Push()
        {
            roots++;
            if (roots == 1) Restat();
        }

        internal void Pop()
        {
            if (roots == 0) return;
            roots--;
            if (roots == 0) Restat();
        }

        private void Restat()
        {
            if (body) body.MarkAllStatsDirty();
        }

        private static void AddArmor(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            RootedArmorController rooted = sender ? sender.GetComponent<RootedArmorController>() : null;
            if (rooted && rooted.Rooted) args.armorAdd += RootedArmor;
        }
    }

    // No fall damage while a dash carries the body.
    internal static class JujutsuCloseDash
    {
        // ignore true starts a protection, false ends one. untilGrounded ends it only once the body
        // next stands on something, for dashes that leave him flying on after they stop.
        internal static void IgnoreFalls(CharacterBody body, bool ignore, bool untilGrounded = false)
        {
            if (!body) return;
            FallGuard guard = body.GetComponent<FallGuard>();
            if (!guard)
            {
                if (!ignore) return;
                guard = body.gameObject.AddComponent<FallGuard>();
            }

            if (ignore) guard.Hold();
            else if (untilGrounded) guard.ReleaseOnLanding();
            else guard.Release();
        }

        // Keeps IgnoreFallDamage set while any dash holds it, and gives back the body's own setting
        // after the last one.
        internal sealed class FallGuard : MonoBehaviour
        {
            private CharacterBody body;
            private int holds;
            // Holds already let go that still wait for the ground.
            private int landing;
            private bool hadFlag;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
            }

            internal void Hold()
            {
                if (holds == 0)
                {
                    // A body that never takes fall damage (the curse) keeps the flag after the dash.
                    hadFlag = (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
                    body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                }
                holds++;
            }

            internal void Release()
            {
                if (holds - landing <= 0) return;
                holds--;
                if (holds == 0) Restore();
            }

            internal void ReleaseOnLanding()
            {
                if (holds - landing <= 0) return;
                landing++;
            }

            private void FixedUpdate()
            {
                if (landing == 0) return;
                // Standing means the landing that could have hurt was judged with the flag still set,
                // so it can come off now. A body with no motor cannot fall.
                CharacterMotor motor = body ? body.characterMotor : null;
                if (motor && !motor.isGrounded) return;
                holds -= landing;
                landing = 0;
                if (holds == 0) Restore();
            }

            private void Restore()
            {
                if (!hadFlag) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            }
        }
    }
}
