/*
 * What a hold needs to know about the world it holds bodies in: which bodies stand where they were
 * built and must not be snapped back (JujutsuWorldRules), who is owed a death the hold set up
 * (JujutsuKillCredit), and how a mover tells a hold that it has put a held body somewhere else
 * (IJujutsuPin).
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // A hold that a mover can tell: keep the body where it now is.
    internal interface IJujutsuPin
    {
        void Reanchor();
    }

    internal static class JujutsuWorldRules
    {
        // A body with no motor of either kind never moves by itself (turrets, pots, bosses rooted in
        // the floor), so there is nothing to pull back to the anchor.
        internal static bool Anchored(CharacterBody body)
        {
            return body && !body.characterMotor && !body.GetComponent<RigidbodyMotor>();
        }
    }

    // A death that nobody dealt, on a body that was sealed a moment ago, belongs to the sealer: his
    // kill events (the curse's feeding, the game's rewards) see him as the killer.
    internal static class JujutsuKillCredit
    {
        // The longest seal (4.5 s at a full film) with time left for the break that follows it.
        internal const float CreditSeconds = 8f;

        internal static void Install()
        {
            On.RoR2.HealthComponent.TakeDamage += Credit;
        }

        // Server only, like the seal that calls it.
        internal static void Tag(CharacterBody victim, CharacterBody credit)
        {
            if (!NetworkServer.active || !victim || !credit) return;
            Owed owed = victim.GetComponent<Owed>();
            if (!owed) owed = victim.gameObject.AddComponent<Owed>();
            owed.Credit = credit;
            owed.Until = Time.fixedTime + CreditSeconds;
        }

        private static void Credit(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            // Only the blow that ends the body takes the sealer's name: a harmless one with no
            // attacker must not read as his hit (a blow of his own breaks his glass).
            if (NetworkServer.active && self && self.body && damageInfo != null && !damageInfo.attacker
                && Kills(self, damageInfo))
            {
                Owed owed = self.body.GetComponent<Owed>();
                if (owed && owed.Credit && Time.fixedTime <= owed.Until)
                    damageInfo.attacker = owed.Credit.gameObject;
            }

            original(self, damageInfo);
        }

        // Judged before armour, which only makes a blow smaller, so a blow that kills is never missed;
        // the frozen execute, like the game's, by what the blow leaves.
        private static bool Kills(HealthComponent health, DamageInfo damageInfo)
        {
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            return damage >= health.combinedHealth || health.isInFrozenState
                && health.combinedHealth - damage < NaoyaHold.FrozenExecuteFraction * health.fullCombinedHealth;
        }

        // Who a body's death is owed to, and until when.
        internal sealed class Owed : MonoBehaviour
        {
            internal CharacterBody Credit;
            internal float Until;
        }
    }
}
