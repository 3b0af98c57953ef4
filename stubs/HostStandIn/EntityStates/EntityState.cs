// A stand-in for the game's entity states (EntityStates), not the game itself.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// The game's InterruptPriority also has Pain = 3, Stun = 4 and Vehicle = 6, which this stub
    /// leaves out. The members it keeps carry the game's numbers, so comparisons among them order
    /// as they do in the game.
    /// </summary>
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Frozen = 5,
        Death = 7,
    }

    // Keeps the type by name, as the game serializes it, so prefab clones carry it over.
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField]
        private string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = EntityStateCatalog.Remember(stateType);
        }

        public Type stateType
        {
            get => EntityStateCatalog.FindType(_typeName);
            set => _typeName = EntityStateCatalog.Remember(value);
        }
    }

    public static class EntityStateCatalog
    {
        private static readonly Dictionary<string, Type> byName = new Dictionary<string, Type>();

        internal static string Remember(Type type)
        {
            if (type == null) return null;
            var key = type.AssemblyQualifiedName;
            byName[key] = type;
            return key;
        }

        // Every name was remembered when its type was set, in this process.
        internal static Type FindType(string typeName) =>
            typeName != null && byName.TryGetValue(typeName, out var type) ? type : null;

        public static EntityState InstantiateState(SerializableEntityStateType serializableStateType)
        {
            var stateType = serializableStateType.stateType;
            return stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? (EntityState)Activator.CreateInstance(stateType) : null;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        protected float fixedAge { get; set; }

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => outer && Util.HasEffectiveAuthority(outer.networkIdentity);

        protected CharacterBody characterBody => Get<CharacterBody>();
        protected HealthComponent healthComponent => Get<HealthComponent>();
        protected CharacterMotor characterMotor => Get<CharacterMotor>();
        protected CharacterDirection characterDirection => Get<CharacterDirection>();
        protected InputBankTest inputBank => Get<InputBankTest>();
        protected ModelLocator modelLocator => Get<ModelLocator>();
        protected SkillLocator skillLocator => Get<SkillLocator>();
        protected TeamComponent teamComponent => Get<TeamComponent>();

        // A real null when missing, so `?.` and `??` behave.
        private T Get<T>() where T : Component
        {
            var found = outer ? outer.GetComponent<T>() : null;
            return found ? found : null;
        }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        /// <summary>
        /// The game's EntityState counts an age up in Update. Here Update is empty and no such age
        /// is kept; only fixedAge advances, in FixedUpdate.
        /// </summary>
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
        }

        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat, characterBody.master);

        protected Ray GetAimRay() =>
            inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);

        // Faces the aim for two seconds, as the game's shooting states do.
        protected void StartAimMode()
        {
            if (characterBody) characterBody.SetAimTimer(2f);
            if (characterDirection && inputBank) characterDirection.moveVector = inputBank.aimDirection;
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    // The "Weapon" machine's resting state.
    public class Idle : EntityState
    {
    }

    // The "Body" machine's main state: reads the input bank and drives the motor and the skills.
    public class GenericCharacterMain : BaseState
    {
        public Vector3 moveVector;
        public bool hasInputBank;
        public bool jumpInputReceived;

        public override void OnEnter()
        {
            base.OnEnter();
            hasInputBank = inputBank;
        }

        /// <summary>
        /// The game's GenericCharacterMain also handles sprinting, aim animation and jump effects.
        /// This stub only copies the move vector and the jump press, steers the motor and
        /// direction, jumps and fires skills, and does all of it only where the body has effective
        /// authority.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!hasInputBank) return;
            moveVector = inputBank.moveVector;
            jumpInputReceived = inputBank.jump.justPressed;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection && moveVector != Vector3.zero) characterDirection.moveVector = moveVector;
            ProcessJump();
        }

        public virtual void ProcessJump()
        {
            if (!jumpInputReceived || !characterMotor || !characterBody) return;
            jumpInputReceived = false;
            // The game's jump also adds horizontal speed and plays effects. Here only the vertical
            // velocity is set to jumpPower, and the jump count goes up by one.
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            var velocity = characterMotor.velocity;
            velocity.y = characterBody.jumpPower;
            characterMotor.velocity = velocity;
            if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
            characterMotor.jumpCount++;
        }

        protected virtual void PerformInputs()
        {
            if (!hasInputBank || !skillLocator) return;
            HandleSkill(skillLocator.primary, ref inputBank.skill1);
            HandleSkill(skillLocator.secondary, ref inputBank.skill2);
            HandleSkill(skillLocator.utility, ref inputBank.skill3);
            HandleSkill(skillLocator.special, ref inputBank.skill4);
        }

        // As the game: a held key fires again and again, unless the skill wants a fresh press.
        private static void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (!button.down || !slot) return;
            if (slot.mustKeyPress && button.hasPressBeenClaimed) return;
            if (slot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    // Stunned and frozen bodies stand still until their time is up, whoever owns them.
    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public float timeRemaining => Mathf.Max(0f, stunDuration - fixedAge);

        public void ExtendStun(float seconds)
        {
            if (seconds > 0f) stunDuration += seconds;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Hold();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Hold();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        protected void Hold()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (healthComponent) healthComponent.isInFrozenState = true;
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= freezeDuration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (healthComponent) healthComponent.isInFrozenState = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
