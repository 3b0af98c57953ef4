/*
 * A per-body window that lends the secondary slot a contextual override with ShatterSkill. Open
 * sets or refreshes the point, reach, payload and close time. On a fresh window it also saves the
 * slot's stock and recharge timer before the override goes on. Take hands out the point once per
 * window and marks it spent, after which Update closes the window on the next frame. Update also
 * closes it on timeout or when no hostile body remains within reach, and disabling closes it too.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Holds open a window in which the secondary slot is swapped for the shatter skill, and
    // ends it exactly once, giving the slot back its stock and recharge.
    internal sealed class NaoyaSeal : MonoBehaviour
    {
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
        private float payload = 9f;

        internal static NaoyaSeal Of(CharacterBody owner)
        {
            return owner ? owner.GetComponent<NaoyaSeal>() : null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        internal void Open(Vector3 at, float reach, float seconds, float worth)
        {
            centre = at;
            radius = reach;
            payload = worth;
            // The window lasts at least 0.1 s, even for zero or negative seconds.
            closesAt = Time.time + Mathf.Max(0.1f, seconds);

            if (held && !spent) return;    // still open: the point and the window just track

            // A spent or closed window is closed fully before the stock and timer are saved again
            // from the current slot.
            Close();
            slot = body && body.skillLocator ? body.skillLocator.secondary : null;
            SkillDef shatter = NaoyaSurvivor.ShatterSkill;
            if (!slot || !shatter) return;

            keptStock = slot.stock;
            keptStopwatch = slot.rechargeStopwatch;
            openedAt = Time.time;
            held = true;
            slot.SetSkillOverride(this, shatter, GenericSkill.SkillOverridePriority.Contextual);
        }

        internal bool Take(out Vector3 at, out float reach, out float worth)
        {
            // The out values are filled even when Take fails, so callers always get the last
            // point.
            at = centre;
            reach = radius;
            worth = payload;
            if (!held || spent) return false;
            // Marking it spent makes Take succeed once per window; Update closes the window on its
            // next run.
            spent = true;
            return true;
        }

        private void Update()
        {
            if (!held) return;

            if (spent || Time.time >= closesAt)
            {
                Close();
                return;
            }

            // The window also ends once no hostile body is left within reach of the point.
            if (body && body.teamComponent
                && Sealed(body.teamComponent.teamIndex, centre, radius + BreakMargin, scratch) == 0)
                Close();
        }

        private void Close()
        {
            if (!held) return;
            held = false;
            // Spent is cleared along with held, so the next Open starts a fresh window.
            spent = false;

            if (!slot)
            {
                slot = null;
                return;
            }

            SkillDef shatter = NaoyaSurvivor.ShatterSkill;
            if (shatter) slot.UnsetSkillOverride(this, shatter, GenericSkill.SkillOverridePriority.Contextual);

            slot.stock = keptStock;
            // Example: stock 0 with the timer at 1.5 s and the window open for 3 s resumes at 4.5
            // s, so time in the window still counts toward recharge; a full slot keeps its timer
            // unchanged.
            slot.rechargeStopwatch = keptStock >= slot.maxStock
                ? keptStopwatch
                : Mathf.Max(0f, keptStopwatch + (Time.time - openedAt));
            slot = null;
        }

        private void OnDisable()
        {
            Close();
        }

        /// <summary>
        /// Reused by Update so each scan fills the same list instead of allocating a new one.
        /// </summary>
        private readonly List<CharacterBody> scratch = new List<CharacterBody>(8);

        // Scanned rather than stored: the living hostile bodies within reach of the point.
        internal static int Sealed(TeamIndex team, Vector3 centre, float radius, List<CharacterBody> into)
        {
            if (into == null) return 0;
            into.Clear();

            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            if (all == null) return 0;

            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody candidate = all[i];
                // Bodies without a team component or on the given team are skipped; every other
                // team counts as hostile.
                if (!candidate || candidate.teamComponent == null || candidate.teamComponent.teamIndex == team) continue;
                // Dead bodies never keep the window open.
                if (!candidate.healthComponent || !candidate.healthComponent.alive) continue;
                float r = radius + candidate.radius;
                if ((candidate.corePosition - centre).sqrMagnitude > r * r) continue;
                into.Add(candidate);
            }
            return into.Count;
        }
    }
}
