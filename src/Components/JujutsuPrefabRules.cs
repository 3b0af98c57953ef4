/*
 * What a body cloned from one of the game's own bodies has to give up or declare before it is
 * handed over: the donor's item displays, which sit on bones the new model does not have, and the
 * skills it fires from keys outside the skill bar, which the game only knows once they are catalogued.
 */
using GojoSatoruMod.Content;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal static class NoItemDisplaysController
    {
        // Without a rule set the model places no item at all, where the donor's rules would hang its
        // items in mid-air around a different silhouette.
        internal static void ApplySuppressed(GameObject prefab)
        {
            if (!prefab) return;
            CharacterModel[] models = prefab.GetComponentsInChildren<CharacterModel>(true);
            foreach (CharacterModel model in models) model.itemDisplayRuleSet = null;
            Plugin.Log?.LogInfo($"items: displays suppressed prefab={prefab.name} models={models.Length}");
        }
    }

    internal static class JujutsuSkillNetworkFix
    {
        // Every skill slot outside the locator's four: its family and skill defs go into the content
        // pack, because the game sends skills and loadouts between peers by catalogue index and an
        // uncatalogued skill cannot be sent; and it is kept off the loadout screen, where it has no
        // choice to offer. Safe to run again on the same prefab.
        internal static void RegisterExtraSkills(GameObject prefab)
        {
            if (!prefab) return;
            SkillLocator locator = prefab.GetComponent<SkillLocator>();
            int extra = 0;
            foreach (GenericSkill skill in prefab.GetComponents<GenericSkill>())
            {
                if (locator && (skill == locator.primary || skill == locator.secondary
                    || skill == locator.utility || skill == locator.special)) continue;
                skill.hideInCharacterSelect = true;
                Catalogue(skill.skillFamily);
                extra++;
            }
            Plugin.Log?.LogInfo($"skills: extra registered prefab={prefab.name} slots={extra}");
        }

        private static void Catalogue(SkillFamily family)
        {
            if (!family) return;
            if (!JujutsuContentPack.SkillFamilies.Contains(family)) JujutsuContentPack.SkillFamilies.Add(family);
            foreach (SkillFamily.Variant variant in family.variants)
                if (variant.skillDef && !JujutsuContentPack.SkillDefs.Contains(variant.skillDef))
                    JujutsuContentPack.SkillDefs.Add(variant.skillDef);
        }
    }
}
