/*
 * The walls of a standing domain. Each peer keeps the list of barriers that stand, raised when a
 * field opens and lowered when it falls, so any skill can ask whether a wall lies between two bodies:
 * one inside, the other outside. The server refuses every blow that would cross one.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class DomainBarrier
    {
        private static readonly List<DomainBarrier> active = new List<DomainBarrier>(2);

        private DomainBarrier(Vector3 centre, float radius, CharacterBody owner)
        {
            Centre = centre;
            Radius = radius;
            Owner = owner;
        }

        internal static IReadOnlyList<DomainBarrier> Active { get { return active; } }

        internal Vector3 Centre { get; }
        internal float Radius { get; }
        internal CharacterBody Owner { get; }

        internal static DomainBarrier Raise(Vector3 centre, float radius, CharacterBody owner)
        {
            var barrier = new DomainBarrier(centre, radius, owner);
            active.Add(barrier);
            return barrier;
        }

        internal void Lower()
        {
            active.Remove(this);
        }

        internal bool Contains(Vector3 point)
        {
            return (point - Centre).sqrMagnitude <= Radius * Radius;
        }

        internal bool Contains(CharacterBody body)
        {
            return body && Contains(body.corePosition);
        }

        // The first standing wall with one body inside and the other out, or null.
        internal static DomainBarrier Divides(CharacterBody from, CharacterBody to)
        {
            if (!from || !to) return null;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                DomainBarrier barrier = active[i];
                if (barrier.Contains(from) != barrier.Contains(to)) return barrier;
            }

            return null;
        }
    }

    // The server's half of the walls: a blow from one side onto the other is refused before anything
    // else in the chain weighs it.
    internal static class DomainBarrierDamage
    {
        /// <summary>
        /// Each caller's first refusal is logged, so a wall under fire does not log every blow.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        internal static void Install()
        {
            On.RoR2.HealthComponent.TakeDamage += Guard;
        }

        private static void Guard(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                Judge(self, damageInfo, "DomainBarrierDamage.Guard");
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning($"domain: wall judge failed blow=unaffected ex={e}");
            }

            // Reached on every path: a refused blow goes on flagged, as the rest of the chain expects.
            original(self, damageInfo);
        }

        // Marks the blow rejected when a wall stands between its attacker and its victim. Safe to
        // call more than once on the same blow. The palace's own bill is its room's to deal, from
        // wherever its owner stands.
        internal static void Judge(HealthComponent victim, DamageInfo damageInfo, string where)
        {
            if (DomainBarrier.Active.Count == 0 || damageInfo == null || damageInfo.rejected || !victim || !victim.body) return;
            if ((object)victim == (object)NaoyaDomainField.Billing) return;

            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker || attacker == victim.body) return;

            DomainBarrier wall = DomainBarrier.Divides(attacker, victim.body);
            if (wall == null) return;

            damageInfo.rejected = true;
            if (reported.Add(where ?? string.Empty))
                Plugin.Log.LogInfo($"domain: wall refused blow where={where} attacker={attacker.name} victim={victim.body.name} " +
                    $"owner={(wall.Owner ? wall.Owner.name : "none")} radius={wall.Radius:0.#}m");
        }
    }
}
