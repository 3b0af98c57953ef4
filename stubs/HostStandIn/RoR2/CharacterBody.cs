// A stand-in for the game's CharacterBody (RoR2), not the game itself.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Early in the fixed step: buffs tick and stats settle before states and the motor read them.
    [DefaultExecutionOrder(-50)]
    public class CharacterBody : NetworkBehaviour
    {
        // The game's defaults for what no body here sets.
        private const float BaseJumpPower = 15f;
        private const float BaseAttackSpeed = 1f;
        private const float BaseCrit = 1f;

        /// <summary>
        /// Only the fall-damage flag is defined here. The game's BodyFlags has many more, such as
        /// Mechanical.
        /// </summary>
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 0x1,
        }

        private sealed class TimedBuff
        {
            internal BuffDef buffDef;
            internal float timer;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public float radius = 0.5f;

        public float baseMaxHealth = 100f;
        public float baseRegen;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public int baseJumpCount = 1;
        public float baseDamage = 12f;
        public float baseArmor;

        // Every body stays at level 1 in the stand-in's runs, so the per-level figures never add.
        public float levelMaxHealth;
        public float levelRegen;
        public float levelDamage;
        public float levelArmor;

        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        /// <summary>
        /// Never set in this stub, so it stays 1 and max health is just the base figure. In the
        /// game, curses raise it and shrink the health bar.
        /// </summary>
        public float cursePenalty { get; private set; } = 1f;
        public float aimTimer { get; private set; }
        public bool statsDirty { get; private set; } = true;

        public CharacterMaster master { get; private set; }
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject);

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * radius;
        public Vector3 aimOrigin => corePosition;

        // Nothing here sprints (no input sets it): the plug-in's states only clear it.
        public bool isSprinting { get; set; }

        private void Awake()
        {
            if (CharacterMaster.spawning) TakeMaster(CharacterMaster.spawning);
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        // Authority follows the master's: the local player's body and every server-run body are the host's.
        private void TakeMaster(CharacterMaster owner)
        {
            master = owner;
            if (teamComponent) teamComponent.teamIndex = owner.teamIndex;
            HostStandIn.Host.GiveAuthority(networkIdentity, !owner.IsRemotePlayer);
        }

        private void Start()
        {
            instancesList.Add(this);
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (!instancesList.Remove(this)) return;
            onBodyDestroyGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            var dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            TickTimedBuffs(dt);
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>
        /// Here only R2API handlers, the Slow80 buff and the HealthDecay item reach the stats. In
        /// the game, items, other buffs and the body's level change them too.
        /// </summary>
        public void RecalculateStats()
        {
            var args = R2API.RecalculateStatsAPI.Collect(this);
            var oldMaxHealth = maxHealth;

            maxHealth = baseMaxHealth / cursePenalty;
            regen = baseRegen;
            if (inventory && inventory.GetItemCount(RoR2Content.Items.HealthDecay) > 0) regen = Mathf.Min(regen, 0f);

            var slowed = HasBuff(RoR2Content.Buffs.Slow80) ? 0.8f : 0f;
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd) / (1f + slowed);
            acceleration = baseAcceleration;
            jumpPower = BaseJumpPower;
            maxJumpCount = baseJumpCount;

            damage = baseDamage;
            attackSpeed = BaseAttackSpeed * (1f + args.attackSpeedMultAdd);
            crit = BaseCrit;
            armor = baseArmor + args.armorAdd;

            foreach (var skill in GetComponents<GenericSkill>()) skill.RecalculateMaxStock();

            statsDirty = false;
            AdjustHealthTo(oldMaxHealth);
        }

        // As the game does: a larger bar heals the difference, a smaller one trims what is over it.
        private void AdjustHealthTo(float oldMaxHealth)
        {
            var health = healthComponent;
            if (!health || !health.alive || oldMaxHealth <= 0f) return;
            var grown = maxHealth - oldMaxHealth;
            if (grown > 0f) health.Heal(grown, default, false);
            else if (health.health > maxHealth) health.health = maxHealth;
        }

        // ---- Buffs -------------------------------------------------------------------------------

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        // What the HUD's buff row shows.
        internal IEnumerable<BuffDef> activeBuffs => buffs.Keys;

        public int GetBuffCount(BuffDef buffDef) =>
            buffDef && buffs.TryGetValue(buffDef, out var count) ? count : 0;

        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            var count = GetBuffCount(buffDef);
            if (count > 0 && !buffDef.canStack) return;
            SetBuffCount(buffDef, count + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            var count = GetBuffCount(buffDef);
            if (count > 0) SetBuffCount(buffDef, count - 1);
        }

        private void SetBuffCount(BuffDef buffDef, int newCount)
        {
            if (!buffDef) return;
            newCount = Mathf.Max(0, newCount);
            if (GetBuffCount(buffDef) == newCount) return;
            if (newCount == 0) buffs.Remove(buffDef);
            else buffs[buffDef] = newCount;
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            if (!buffDef.canStack)
            {
                // A non-stacking buff keeps one timer, refreshed to the longer of the two.
                var existing = timedBuffs.Find(t => t.buffDef == buffDef);
                if (existing != null)
                {
                    existing.timer = Mathf.Max(existing.timer, duration);
                    AddBuff(buffDef);
                    return;
                }
            }
            AddBuff(buffDef);
            timedBuffs.Add(new TimedBuff { buffDef = buffDef, timer = duration });
        }

        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef) return;
            var own = timedBuffs.FindAll(t => t.buffDef == buffDef);
            if (own.Count < maxStacks)
            {
                AddTimedBuff(buffDef, duration);
                return;
            }
            if (own.Count == 0) return;
            // At the cap the stack nearest its end is renewed.
            own.Sort((a, b) => a.timer.CompareTo(b.timer));
            own[0].timer = Mathf.Max(own[0].timer, duration);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            for (var i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffDef != buffDef) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffDef);
            }
        }

        private void TickTimedBuffs(float dt)
        {
            for (var i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.buffDef);
            }
        }

        // ---- Small helpers the game's states call --------------------------------------------------

        public void SetAimTimer(float duration) => aimTimer = duration;

        public bool RollCrit() => Util.CheckRoll(crit, master);

        public string GetDisplayName() => Language.GetString(baseNameToken);
    }

    public enum BodyIndex
    {
        None = -1,
    }
}
