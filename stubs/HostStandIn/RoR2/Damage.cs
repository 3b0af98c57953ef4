// A stand-in for the game's damage types (RoR2), not the game itself.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 0x1,
        BypassArmor = 0x2,
        Freeze2s = 0x100,
        Silent = 0x800,
        VoidDeath = 0x10000,
        FallDamage = 0x20000,
    }

    public enum DamageSource : byte
    {
        NoneSpecified,
        Primary,
        Secondary,
        Utility,
        Special,
    }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType damageType) =>
            new DamageTypeCombo(damageType, DamageSource.NoneSpecified);

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo(a.damageType | b.damageType,
                a.damageSource != DamageSource.NoneSpecified ? a.damageSource : b.damageSource);

        // Whether any of the given flags is set: what the game's own checks ask.
        internal bool Has(DamageType flags) => (damageType & flags) != 0;
    }

    // Which procs a blow has already started; the stand-in starts none.
    public struct ProcChainMask
    {
        public uint mask;
    }

    public enum DamageColorIndex : byte
    {
        Default,
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public float damageDealt;
        public DotController.DotIndex dotType;

        /// <summary>
        /// Fills only the attacker and victim bodies; the game's report also names both masters,
        /// their team indices and further fields.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    // What every client is told about a blow (the host is a client too).
    public class DamageDealtMessage
    {
        public GameObject victim;
        public float damage;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        internal static void RaiseDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            onClientDamageNotified?.Invoke(new DamageDealtMessage
            {
                victim = report.victim ? report.victim.gameObject : null,
                damage = report.damageDealt,
            });
        }

        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
    }

    public class TeamComponent : NetworkBehaviour
    {
        [SerializeField]
        private TeamIndex _teamIndex = TeamIndex.None;

        /// <summary>
        /// The setter only stores the team here; the game's setter also moves the component between
        /// its per-team member lists.
        /// </summary>
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set => _teamIndex = value;
        }
    }

    // One per body; blows land on it and it names the body's health.
    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }
}
