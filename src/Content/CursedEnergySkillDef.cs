/*
 * A skill that costs cursed energy as well as a charge. It is not ready while the bar is short of its
 * price, and the price is paid as it fires, whether the blow connects or not. The body's own bar
 * (CursedEnergyController) holds the energy; a body without one fires it for the charge alone.
 */
using GojoSatoruMod.Components;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal class CursedEnergySkillDef : SkillDef
    {
        // A flat price, and a share of the bar's maximum on top (the domain takes 0.9 of any bar).
        public float EnergyCost;
        public float EnergyCostFraction;
        // Items that add charges add none here; those that shorten the cooldown still do.
        public bool NoBonusStock;

        internal float PriceFor(CursedEnergyController energy)
        {
            float maximum = energy ? energy.Maximum : 0f;
            return EnergyCost + EnergyCostFraction * maximum;
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            if (!base.IsReady(skillSlot)) return false;
            CursedEnergyController energy = Energy(skillSlot);
            return !energy || energy.Current >= PriceFor(energy);
        }

        // Runs where the skill fires: the owner. The bar tells the server itself.
        public override void OnExecute(GenericSkill skillSlot)
        {
            CursedEnergyController energy = Energy(skillSlot);
            if (energy && !energy.TrySpend(PriceFor(energy))) return;
            base.OnExecute(skillSlot);
        }

        // The slot adds the body's bonus charges to whatever this returns, so they are taken off here.
        public override int GetMaxStock(GenericSkill skillSlot)
        {
            if (!NoBonusStock || !skillSlot) return baseMaxStock;
            return baseMaxStock - skillSlot.bonusStockFromBody;
        }

        // A cast that never became what it paid for gives back its charge and, for an energy skill,
        // its price. Takes a plain skill or nothing at all.
        internal static void Refund(GenericSkill slot)
        {
            if (!slot) return;
            slot.stock = Mathf.Min(slot.maxStock, slot.stock + 1);

            var def = slot.skillDef as CursedEnergySkillDef;
            CursedEnergyController energy = Energy(slot);
            if (!def || !energy) return;
            float price = def.PriceFor(energy);
            energy.Refund(price);
            Plugin.Log?.LogInfo($"energy: refunded skill={def.skillName} amount={StatText.Number(price)} stock={slot.stock}/{slot.maxStock}");
        }

        private static CursedEnergyController Energy(GenericSkill slot)
        {
            CharacterBody body = slot ? slot.characterBody : null;
            CursedEnergyController energy = body ? body.GetComponent<CursedEnergyController>() : null;
            return energy ? energy : null;
        }
    }
}
