/*
 * How a jujutsu blow reaches bodies. A melee swing hits every living body of another team within its
 * reach, one hit each, through HealthComponent.TakeDamage so every damage hook sees it. The owner runs
 * the hit test and counts what it touched; the damage itself is the server's, so a client's swing is
 * sent over as one MeleeHitMessage per body it touched.
 */
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    internal static class GojoMeleeAttackUtility
    {
        // Once per process: JujutsuStartup.UseHost runs the installs only for the first plug-in.
        internal static void Install()
        {
            NetworkingAPI.RegisterMessageType<MeleeHitMessage>();
        }

        // What one attacker's Fire calls struck in this step: a blow laid as a row of points in one step
        // (the long stab) strikes each body once.
        private static readonly HashSet<CharacterBody> struck = new HashSet<CharacterBody>();
        private static GameObject struckBy;
        private static float struckAt = -1f;

        // A blow with one push for all: the kick's forward throw.
        internal static int Fire(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius,
            float damage, Vector3 force, bool crit, DamageTypeCombo damageType, ProcChainMask procChainMask = default)
        {
            if (struckBy != attacker || struckAt != Time.fixedTime) struck.Clear();
            struckBy = attacker;
            struckAt = Time.fixedTime;
            int hits = 0;
            foreach (CharacterBody victim in InReach(body, team, centre, radius))
            {
                if (!struck.Add(victim)) continue;
                Strike(attacker, victim, damage, force, crit, damageType, procChainMask);
                hits++;
            }
            return hits;
        }

        // A blow from a point: each body is pushed straight away from it, and lifted.
        internal static int FireRadial(GameObject attacker, CharacterBody body, TeamIndex team, Vector3 centre, float radius,
            float damage, float force, float lift, bool crit, DamageTypeCombo damageType, ProcChainMask procChainMask)
        {
            int hits = 0;
            foreach (CharacterBody victim in InReach(body, team, centre, radius))
            {
                Vector3 away = victim.corePosition - centre;
                away.y = 0f;
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.zero;
                Strike(attacker, victim, damage, away * force + Vector3.up * lift, crit, damageType, procChainMask);
                hits++;
            }
            return hits;
        }

        // Living bodies of another team whose edge lies within the radius, and no domain wall between.
        private static List<CharacterBody> InReach(CharacterBody attacker, TeamIndex team, Vector3 centre, float radius)
        {
            var found = new List<CharacterBody>();
            var all = CharacterBody.readOnlyInstancesList;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                CharacterBody victim = all[i];
                if (!victim || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive) continue;
                if (victim.teamComponent && victim.teamComponent.teamIndex == team) continue;
                float reach = radius + victim.radius;
                if ((victim.corePosition - centre).sqrMagnitude > reach * reach) continue;
                if (attacker && DomainBarrier.Divides(attacker, victim) != null) continue;
                found.Add(victim);
            }
            return found;
        }

        private static void Strike(GameObject attacker, CharacterBody victim, float damage, Vector3 force, bool crit,
            DamageTypeCombo damageType, ProcChainMask procChainMask)
        {
            if (NetworkServer.active)
            {
                Deal(attacker, victim.healthComponent, damage, force, crit, 1f, damageType, procChainMask, DamageColorIndex.Default);
                return;
            }
            NetworkIdentity from = attacker ? attacker.GetComponent<NetworkIdentity>() : null;
            NetworkIdentity to = victim.GetComponent<NetworkIdentity>();
            if (from && to)
                new MeleeHitMessage(from.netId, to.netId, damage, force, crit, damageType, procChainMask).Send(NetworkDestination.Server);
        }

        // The one place a blow is dealt; returns what the victim took, or null when it was already gone.
        internal static DamageInfo Deal(GameObject attacker, HealthComponent victim, float damage, Vector3 force, bool crit,
            float procCoefficient, DamageTypeCombo damageType, ProcChainMask procChainMask, DamageColorIndex colorIndex)
        {
            if (!victim || !victim.alive) return null;
            var info = new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = damage,
                force = force,
                crit = crit,
                damageType = damageType,
                procChainMask = procChainMask,
                procCoefficient = procCoefficient,
                damageColorIndex = colorIndex,
                position = victim.body ? victim.body.corePosition : victim.transform.position
            };
            victim.TakeDamage(info);
            return info;
        }
    }

    // One server-side hit that a caller already chose its victim for (breaking glass, the corridor).
    internal static class GojoDamageUtility
    {
        // The mark a blow leaves where it lands, in the caller's colour.
        private const float MarkSize = 1.2f;

        internal static void ApplyDamage(GameObject attacker, HealthComponent victim, float damage, Vector3 force, bool crit,
            float procCoefficient, DamageTypeCombo damageType, DamageColorIndex colorIndex, Color colour)
        {
            if (!NetworkServer.active) return;
            DamageInfo info = GojoMeleeAttackUtility.Deal(attacker, victim, damage, force, crit, procCoefficient, damageType,
                default, colorIndex);
            if (info == null || info.rejected) return;
            Vector3 heading = force.sqrMagnitude > 0.0001f ? force.normalized : Vector3.up;
            JujutsuImpact.Strike(info.position, heading, colour, MarkSize, JujutsuFxScale.Weight(1f), false, false);
        }
    }

    /// <summary>
    /// A client's melee hit on one body, for the server to deal.
    /// </summary>
    internal sealed class MeleeHitMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId attacker;
        private NetworkInstanceId victim;
        private float damage;
        private Vector3 force;
        private bool crit;
        private DamageTypeCombo damageType;
        private ProcChainMask procChainMask;

        public MeleeHitMessage() { }

        public MeleeHitMessage(NetworkInstanceId attacker, NetworkInstanceId victim, float damage, Vector3 force, bool crit,
            DamageTypeCombo damageType, ProcChainMask procChainMask)
        {
            this.attacker = attacker;
            this.victim = victim;
            this.damage = damage;
            this.force = force;
            this.crit = crit;
            this.damageType = damageType;
            this.procChainMask = procChainMask;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(attacker);
            writer.Write(victim);
            writer.Write(damage);
            writer.Write(force);
            writer.Write(crit);
            writer.Write((uint)damageType.damageType);
            writer.Write((byte)damageType.damageSource);
            writer.Write(procChainMask.mask);
        }

        public void Deserialize(NetworkReader reader)
        {
            attacker = reader.ReadNetworkId();
            victim = reader.ReadNetworkId();
            damage = reader.ReadSingle();
            force = reader.ReadVector3();
            crit = reader.ReadBoolean();
            damageType = new DamageTypeCombo((DamageType)reader.ReadUInt32(), (DamageSource)reader.ReadByte());
            procChainMask = new ProcChainMask { mask = reader.ReadUInt32() };
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            GameObject from = Util.FindNetworkObject(attacker);
            GameObject to = Util.FindNetworkObject(victim);
            HealthComponent health = to ? to.GetComponent<HealthComponent>() : null;
            // The attacker may have died on the way over; a blow with nobody behind it is dropped.
            if (!from || !health) return;
            CharacterBody striker = from.GetComponent<CharacterBody>();
            if (striker && health.body && DomainBarrier.Divides(striker, health.body) != null) return;
            GojoMeleeAttackUtility.Deal(from, health, damage, force, crit, 1f, damageType, procChainMask, DamageColorIndex.Default);
        }
    }
}
