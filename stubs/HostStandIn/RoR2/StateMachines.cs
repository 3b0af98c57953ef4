// A stand-in for the game's entity state machines and hurt states (RoR2), not the game itself.
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The game's machine also sends its state changes to other clients; nothing is sent here.
    /// </summary>
    public class EntityStateMachine : NetworkBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void Start()
        {
            if (nextState != null) SetState(nextState);
            else if (state == null) SetState(EntityStateCatalog.InstantiateState(initialStateType) ?? new Idle());
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() => state?.Update();

        private void OnDestroy()
        {
            state?.OnExit();
            state = null;
        }

        // The next state enters at the start of the next fixed step.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public bool HasPendingState() => nextState != null;

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType) ?? new Idle());

        // Swaps now: the old state exits, the new one enters.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }
    }

    // Carries a body's machines over the network in the game; here it only lists them.
    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public static void SetStunOnObject(GameObject target, float duration)
        {
            var hurt = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (hurt) hurt.SetStun(duration);
        }

        public static void SetFrozenOnObject(GameObject target, float duration)
        {
            var hurt = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (hurt) hurt.SetFrozen(duration);
        }

        /// <summary>
        /// The game's component also has canBeStunned and canBeFrozen switches that can turn these
        /// off; this one has neither, so any body with a target machine can be stunned or frozen.
        /// </summary>
        public void SetStun(float duration)
        {
            if (!targetStateMachine) return;
            if (targetStateMachine.state is StunState stunned)
            {
                // Already stunned: only ever lengthened.
                stunned.ExtendStun(duration - stunned.timeRemaining);
                return;
            }
            if (targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Frozen))
                IdleTheOthers();
        }

        public void SetFrozen(float duration)
        {
            if (!targetStateMachine) return;
            if (targetStateMachine.SetInterruptState(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen))
                IdleTheOthers();
        }

        // A stunned or frozen body's other machines (its weapon) drop what they are doing.
        private void IdleTheOthers()
        {
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }
}
