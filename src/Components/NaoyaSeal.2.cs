using EntityStates;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // While a domain's window stands, the secondary slot is overridden with the Shatter skill.
    // The strike may be taken once; the slot's stock and recharge are restored when the window
    // closes (time runs out, the strike is taken, or nothing sealed remains inside it).
    internal sealed class NaoyaSeal : MonoBehaviour
    {
        // Extra reach around the domain within which bodies still count as sealed.
        internal const float BreakMargin = 1.4f;

        internal const int MaxCases = 16;

        private CharacterBody body;
        private GenericSkill slot;
        private bool held;
        private bool spent;
        private int keptStock;
        private float keptStopwatch;
        private float openedAt;
        private Vector3 centre;
        private float radius;
        private float closesAt;

        internal static NaoyaSeal Of(CharacterBody owner)
        {
            return owner ? owner.GetComponent<NaoyaSeal>() : null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        // The domain's reach and clock. A repeat opening refreshes the window and keeps the
        // pocketed stock.
        internal void Open(Vector3 at, float reach, float seconds, float worth)
        {
            centre = at;
            radius = reach;
            payload = worth;
            closesAt = Time.time + Mathf.Max(0.1f, seconds);

            bool alreadyHeld = held && !spent;
            if (alreadyHeld)
            {
                return;
            }

            // A stale hold closes whole and is reopened whole.
            Close();

            slot = body && body.skillLocator ? body.skillLocator.secondary : null;
            SkillDef shatter = NaoyaSurvivor.ShatterSkill;
            if (!slot || !shatter)
            {
                return;
            }

            keptStock = slot.stock;
            keptStopwatch = slot.rechargeStopwatch;
            openedAt = Time.time;
            held = true;
            slot.SetSkillOverride(this, shatter, GenericSkill.SkillOverridePriority.Contextual);
        }

        // The held strike answers once. Refused when nothing is held or it was already taken.
        internal bool Take(out Vector3 at, out float reach, out float worth)
        {
            at = centre;
            reach = radius;
            worth = payload;
            if (!held || spent)
            {
                return false;
            }

            spent = true;
            return true;
        }

        private void Update()
        {
            if (!held)
            {
                return;
            }

            if (spent || Time.time >= closesAt)
            {
                Close();
                return;
            }

            if (body && body.teamComponent &&
                Sealed(body.teamComponent.teamIndex, centre, radius + BreakMargin, emptied) == 0)
            {
                Close();
            }
        }

        private void Close()
        {
            if (!held)
            {
                return;
            }

            held = false;
            spent = false;
            if (!slot)
            {
                slot = null;
                return;
            }

            SkillDef shatter = NaoyaSurvivor.ShatterSkill;
            if (shatter)
            {
                slot.UnsetSkillOverride(this, shatter, GenericSkill.SkillOverridePriority.Contextual);
            }

            slot.stock = keptStock;
            slot.rechargeStopwatch = keptStock >= slot.maxStock
                ? keptStopwatch
                : Mathf.Max(0f, keptStopwatch + (Time.time - openedAt));
            slot = null;
        }

        private void OnDisable()
        {
            Close();
        }

        // Living bodies of other teams inside the circle, collected into the given list.
        internal static int Sealed(TeamIndex team, Vector3 centre, float radius, System.Collections.Generic.List<CharacterBody> into)
        {
            if (into == null)
            {
                return 0;
            }

            into.Clear();
            if (CharacterBody.readOnlyInstancesList == null)
            {
                return 0;
            }

            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody body = CharacterBody.readOnlyInstancesList[i];
                if (!body || !body.teamComponent || body.teamComponent.teamIndex == team ||
                    !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }

                float inside = radius + body.radius;
                if ((body.corePosition - centre).sqrMagnitude <= inside * inside)
                {
                    into.Add(body);
                }
            }

            return into.Count;
        }

        private float payload = 9f;
        private readonly System.Collections.Generic.List<CharacterBody> emptied = new System.Collections.Generic.List<CharacterBody>(8);
    }
}
