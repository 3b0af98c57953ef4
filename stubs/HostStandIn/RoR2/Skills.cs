// A stand-in for the game's skills (RoR2, RoR2.Skills), not the game itself.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        Primary = 0,
        Secondary = 1,
        Utility = 2,
        Special = 3,
    }

    public class GenericSkill : MonoBehaviour
    {
        // The plug-in sets only contextual overrides.
        public enum SkillOverridePriority
        {
            /// <summary>
            /// The game's enum also has other priorities and ranks overrides by them; with only
            /// this member here, no override outranks another.
            /// </summary>
            Contextual = 3,
        }

        public string skillName;
        public SkillFamily _skillFamily;
        public bool hideInCharacterSelect;

        private readonly List<(object source, SkillDef skillDef, SkillOverridePriority priority)> overrides =
            new List<(object, SkillDef, SkillOverridePriority)>();

        // What a def had when it was last swapped out, so an override does not reset the base's recharge.
        private readonly Dictionary<SkillDef, (int stock, float rechargeStopwatch)> saved =
            new Dictionary<SkillDef, (int, float)>();
        private CharacterBody body;
        private EntityStateMachine machine;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; }
        public float rechargeStopwatch { get; set; }

        // Charges items add in the game; the stand-in has no such items, so it stays 0 unless set.
        public int bonusStockFromBody { get; set; }

        public CharacterBody characterBody => body ? body : body = GetComponent<CharacterBody>();
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public float finalRechargeInterval => CalculateFinalRechargeInterval();
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        public EntityStateMachine stateMachine
        {
            get
            {
                var wanted = skillDef ? skillDef.activationStateMachineName : null;
                if (!machine || machine.customName != wanted) machine = EntityStateMachine.FindByCustomName(gameObject, wanted);
                return machine;
            }
        }

        // The variant comes from the spawning master's loadout, else the family's first.
        private void Awake()
        {
            var family = _skillFamily;
            if (!family || family.variants == null || family.variants.Length == 0) return;
            var master = CharacterMaster.spawning;
            var chosen = master ? master.LoadoutVariant(Array.IndexOf(GetComponents<GenericSkill>(), this)) : -1;
            SetBaseSkill(family.variants[chosen >= 0 && chosen < family.variants.Length ? chosen : 0].skillDef);
        }

        private void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            saved.Remove(newBaseSkill);
            Assign(Current());
            RecalculateMaxStock();
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Contains((source, skillDef, priority))) return;
            overrides.Add((source, skillDef, priority));
            Assign(Current());
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Remove((source, skillDef, priority))) Assign(Current());
        }

        // All overrides share one priority, so the newest wins.
        private SkillDef Current() => overrides.Count > 0 ? overrides[overrides.Count - 1].skillDef : baseSkill;

        private void Assign(SkillDef next)
        {
            if (next == skillDef) return;
            if (skillDef) saved[skillDef] = (stock, rechargeStopwatch);

            skillDef = next;
            if (!next) return;
            RecalculateMaxStock();
            // A def seen before gets back what it had; a new one keeps the stock and starts its clock at zero.
            if (saved.TryGetValue(next, out var before)) stock = before.stock;
            rechargeStopwatch = before.rechargeStopwatch;
            if (next.fullRestockOnAssign && stock < maxStock) stock = maxStock;
            if (next.dontAllowPastMaxStocks) stock = Mathf.Min(stock, maxStock);
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public int GetBaseMaxStock() => skillDef ? skillDef.GetMaxStock(this) : 0;

        public void RecalculateMaxStock() => maxStock = GetBaseMaxStock() + bonusStockFromBody;

        // No item or buff here shortens cooldowns, so the interval is the def's own.
        public float CalculateFinalRechargeInterval() => skillDef ? skillDef.GetRechargeInterval(this) : 0f;

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (!IsWaitingForSkillEnd()) rechargeStopwatch += dt;

            var interval = finalRechargeInterval;
            var step = skillDef ? Mathf.Max(1, skillDef.GetRechargeStock(this)) : 1;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + step);
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        // beginSkillCooldownOnSkillEnd: the clock waits while the skill's own state runs.
        private bool IsWaitingForSkillEnd()
        {
            if (!skillDef || !skillDef.beginSkillCooldownOnSkillEnd) return false;
            var m = stateMachine;
            var type = skillDef.activationState.stateType;
            return m && m.state != null && type != null && m.state.GetType() == type;
        }
    }

    /// <summary>
    /// The game's class also has lookups such as GetSkill(SkillSlot); this one has only the four
    /// slot fields and the passive entry.
    /// </summary>
    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        // Set by the plug-in; nothing here sprints, so it never cancels anything.
        public bool canceledFromSprinting;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!IsReady(skillSlot)) return false;
            var machine = skillSlot.stateMachine;
            return machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        /// <summary>
        /// The game's SkillDef also has flags such as cancelSprintingOnActivation and
        /// resetCooldownTimerOnUse, and its OnExecute acts on them; this one has neither, so
        /// executing only sets the interrupt state and takes away stockToConsume.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            if (machine) machine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.stock -= stockToConsume;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => skillSlot.RunRecharge(deltaTime);
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        /// <summary>
        /// The game's SkillFamily also keeps a default variant index; there is none here, so
        /// GenericSkill's Awake falls back to the first variant when the loadout gives no valid
        /// one.
        /// </summary>
        public Variant[] variants = new Variant[0];
    }
}
