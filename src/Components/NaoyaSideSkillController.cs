/*
 * Turns presses of two configured keys into skill activations. Each frame, Update checks that
 * input is unblocked and that the body is player-controlled with authority. It then fires a skill
 * only on the frame its key goes from up to down, and only while BodyIsFree reports that the Body
 * state machine can be interrupted.
 */
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Fires the domain and bleedout skills on the press of their configured keys, for the
    // owning player with authority and only while the body state may be interrupted.
    internal sealed class NaoyaSideSkillController : MonoBehaviour
    {
        [SerializeField]
        private GenericSkill domainSkill;

        [SerializeField]
        private GenericSkill bleedoutSkill;

        private bool wasDomainHeld;
        private bool wasBleedoutHeld;
        private EntityStateMachine bodyMachine;

        internal GenericSkill DomainSkill { get { return domainSkill; } }

        internal void Configure(GenericSkill domain, GenericSkill bleedout)
        {
            domainSkill = domain;
            bleedoutSkill = bleedout;
        }

        private void Update()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            // Clearing both flags here means a key still held when the block lifts reads as a
            // fresh press on the next frame and fires once.
            if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled || !body.hasEffectiveAuthority)
            {
                wasDomainHeld = false;
                wasBleedoutHeld = false;
                return;
            }

            bool domainHeld = JujutsuInput.GetKey(GojoSatoruMod.Content.JujutsuConfig.DomainKey);
            // The press goes to DomainDisengage.Request first, and only on the frame the key goes
            // down; the domain skill runs only when that call returns false.
            if (domainHeld && !wasDomainHeld && !DomainDisengage.Request(gameObject, DomainPress.Cast) && domainSkill && BodyIsFree())
            {
                domainSkill.ExecuteIfReady();
            }

            wasDomainHeld = domainHeld;
            wasBleedoutHeld = Edge(GojoSatoruMod.Content.JujutsuConfig.SideSkill2Key, wasBleedoutHeld, bleedoutSkill);
        }

        /// <summary>
        /// Returns this frame's key state, which the caller keeps as the previous state for the
        /// next frame's edge test.
        /// </summary>
        private bool Edge(ConfigEntry<KeyboardShortcut> key, bool wasHeld, GenericSkill skill)
        {
            bool held = JujutsuInput.GetKey(key);
            if (held && !wasHeld && skill && BodyIsFree())
            {
                skill.ExecuteIfReady();
            }

            return held;
        }

        private bool BodyIsFree()
        {
            // The lookup is cached, but it is retried on each call while no machine named "Body"
            // has been found.
            if (!bodyMachine)
            {
                bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            }

            // A body without such a machine counts as free, so the skill may fire.
            return !bodyMachine || bodyMachine.CanInterruptState(InterruptPriority.Skill);
        }
    }
}
