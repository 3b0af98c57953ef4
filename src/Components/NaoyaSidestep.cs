using EntityStates;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Double-tapping left or right fires the sidestep skill toward that side, for the owning
    // player with authority. With no stock left, a light whoosh plays instead.
    internal sealed class NaoyaSidestep : MonoBehaviour
    {
        // The longest gap between the two taps of a double tap.
        internal const float TapWindow = 0.18f;

        private const float RefusedVolume = 0.28f;

        [SerializeField]
        private GenericSkill sidestepSkill;

        private CharacterBody body;
        private InputBankTest input;
        private EntityStateMachine bodyMachine;
        private bool leftHeld;
        private bool rightHeld;
        private bool waiting;
        private bool waitingLeft;
        private float waitingSince;

        internal float Side { get; private set; } = 1f;

        internal void Configure(GenericSkill sidestep)
        {
            sidestepSkill = sidestep;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            input = GetComponent<InputBankTest>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void Update()
        {
            if (JujutsuInput.IsBlocked || !input || !body || !body.isPlayerControlled || !body.hasEffectiveAuthority)
            {
                Forget();
                return;
            }

            bool leftDown = input.rawMoveLeft.down;
            bool rightDown = input.rawMoveRight.down;
            bool leftTapped = leftDown && !leftHeld;
            bool rightTapped = rightDown && !rightHeld;
            leftHeld = leftDown;
            rightHeld = rightDown;

            // Neither or both sides pressed this frame: both together cancel a pending tap.
            if (leftTapped == rightTapped)
            {
                if (leftTapped)
                {
                    waiting = false;
                }

                return;
            }

            if (waiting && leftTapped == waitingLeft && Time.time - waitingSince <= TapWindow)
            {
                waiting = false;
                Step(leftTapped);
                return;
            }

            waiting = true;
            waitingLeft = leftTapped;
            waitingSince = Time.time;
        }

        // Drops any pending tap and takes the current key state as already held.
        private void Forget()
        {
            waiting = false;
            leftHeld = input && input.rawMoveLeft.down;
            rightHeld = input && input.rawMoveRight.down;
        }

        private void Step(bool left)
        {
            if (!sidestepSkill || (bodyMachine && !bodyMachine.CanInterruptState(InterruptPriority.Skill)))
            {
                return;
            }

            if (sidestepSkill.stock < 1)
            {
                Refuse();
                return;
            }

            Side = left ? -1f : 1f;
            sidestepSkill.ExecuteIfReady();
        }

        private void Refuse()
        {
            JujutsuSfxAssets.PlayLightWhoosh(body.corePosition, RefusedVolume);
        }
    }
}
