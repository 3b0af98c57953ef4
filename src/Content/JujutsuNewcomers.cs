/*
 * Builds a new survivor on the game's Commando: the clone keeps the vanilla character set (motor,
 * direction, input bank, health, team, state machines, network identity) and gets its own stats,
 * skills, model, energy bar, AI master, display and survivor entry, all handed to the content pack.
 * What is particular to the character is left to the configure callback it passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuNewcomers
    {
        private const string DonorBody = "Prefabs/CharacterBodies/CommandoBody";
        private const string DonorMaster = "Prefabs/CharacterMasters/CommandoMonsterMaster";
        // Every skill fires on the Weapon machine, so one never overlaps another and the Body machine
        // keeps walking, jumping and being stunned.
        private const string SkillMachine = "Weapon";
        // The game's usual growth per level: health by 30% of its base, regen by 20%.
        private const float HealthPerLevel = 0.3f;
        private const float RegenPerLevel = 0.2f;
        private const int SkinIconSize = 128;

        private static readonly string[] LocatorSlots = { "Primary", "Secondary", "Utility", "Special" };

        // One skill of a survivor: what it is called, which state it enters and what it costs.
        internal sealed class SkillSlot
        {
            internal string Name;
            // CODEX_NAOYA_ + TokenSuffix + _NAME / _DESCRIPTION.
            internal string TokenSuffix;
            internal Type State;
            internal Sprite Icon;
            internal float Cooldown;
            internal int MaxStock = 1;
            internal bool MustKeyPress;
            internal InterruptPriority Priority = InterruptPriority.Skill;
            internal float EnergyCost;
            internal float EnergyCostFraction;
            internal bool NoBonusStock;
            // Further choices for the same slot, offered in the loadout.
            internal SkillSlot[] Alternatives;

            internal bool Priced => EnergyCost > 0f || EnergyCostFraction > 0f || NoBonusStock;
        }

        // What configure gets besides the prefab: the slots outside the skill bar, by their key.
        internal sealed class SideSlots
        {
            internal Dictionary<string, GenericSkill> Made = new Dictionary<string, GenericSkill>();
            internal Color Accent;
        }

        // A skill def for one slot, catalogued with its state. Also used for contextual overrides that
        // never sit in a family.
        internal static SkillDef BuildSkillDef(string tokenPrefix, SkillSlot slot)
        {
            SkillDef def;
            if (slot.Priced)
            {
                var priced = ScriptableObject.CreateInstance<CursedEnergySkillDef>();
                priced.EnergyCost = slot.EnergyCost;
                priced.EnergyCostFraction = slot.EnergyCostFraction;
                priced.NoBonusStock = slot.NoBonusStock;
                priced.dontAllowPastMaxStocks = slot.NoBonusStock;
                def = priced;
            }
            else
            {
                def = ScriptableObject.CreateInstance<SkillDef>();
            }

            def.name = slot.Name;
            def.skillName = slot.Name;
            def.skillNameToken = tokenPrefix + slot.TokenSuffix + "_NAME";
            def.skillDescriptionToken = tokenPrefix + slot.TokenSuffix + "_DESCRIPTION";
            def.keywordTokens = new string[0];
            def.icon = slot.Icon;
            def.activationState = new SerializableEntityStateType(slot.State);
            def.activationStateMachineName = SkillMachine;
            def.interruptPriority = slot.Priority;
            def.baseMaxStock = Mathf.Max(1, slot.MaxStock);
            def.baseRechargeInterval = slot.Cooldown;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.mustKeyPress = slot.MustKeyPress;
            // Cooldowns run from the end of the move ("back 3s after the last one ended").
            def.beginSkillCooldownOnSkillEnd = true;
            def.canceledFromSprinting = false;
            def.fullRestockOnAssign = true;
            def.isCombatSkill = true;

            JujutsuContentPack.SkillDefs.Add(def);
            if (slot.State != null) JujutsuContentPack.EntityStates.Add(slot.State);
            return def;
        }

        internal static SurvivorDef Build(string bodyPrefabName, string masterName, string displayName, string internalName,
            string tokenPrefix, Color subtitleColour, float maxHealth, MixamoCharacterModel model, float baseArmor,
            float baseRegen, float armorPerLevel, float baseMoveSpeed, Dictionary<string, SkillSlot> skills,
            Dictionary<string, SkillSlot> extraSkills, Texture2D portrait, Sprite hudIcon,
            Action<GameObject, SideSlots> configure)
        {
            GameObject donor = LegacyResourcesAPI.Load<GameObject>(DonorBody);
            if (!donor) throw new InvalidOperationException("CommandoBody was not found; " + internalName + " cannot be built.");

            GameObject bodyPrefab = PrefabAPI.InstantiateClone(donor, bodyPrefabName);
            InheritedSkins.DropForeignSkillSlots(bodyPrefab);

            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = tokenPrefix + "NAME";
            body.subtitleNameToken = tokenPrefix + "SUBTITLE";
            body.bodyColor = subtitleColour;
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = maxHealth * HealthPerLevel;
            body.baseRegen = baseRegen;
            body.levelRegen = baseRegen * RegenPerLevel;
            body.baseArmor = baseArmor;
            body.levelArmor = armorPerLevel;
            body.baseMoveSpeed = baseMoveSpeed;
            if (portrait) body.portraitIcon = portrait;

            GiveMachines(bodyPrefab);
            if (model != null) model.BuildOnto(bodyPrefab);
            GiveDefaultSkin(bodyPrefab, internalName);

            var sides = new SideSlots { Accent = subtitleColour };
            int variants = GiveSkills(bodyPrefab, internalName, tokenPrefix, skills, extraSkills, hudIcon, sides);
            if (!bodyPrefab.GetComponent<CursedEnergyController>()) bodyPrefab.AddComponent<CursedEnergyController>();
            bodyPrefab.AddComponent<ExpansionRequirementComponent>().requiredExpansion = JujutsuExpansion.Ensure();
            JujutsuContentPack.BodyPrefabs.Add(bodyPrefab);

            GameObject master = BuildMaster(masterName, bodyPrefab);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = internalName;
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = BuildDisplay(displayName, bodyPrefab);
            survivor.displayNameToken = tokenPrefix + "NAME";
            survivor.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivor.primaryColor = subtitleColour;
            survivor.hidden = false;
            JujutsuContentPack.Survivors.Add(survivor);

            Plugin.Log?.LogInfo($"survivor: built name={internalName} body={bodyPrefabName} " +
                $"master={(master ? master.name : "none")} variants={variants} extras={sides.Made.Count}");

            configure?.Invoke(bodyPrefab, sides);
            return survivor;
        }

        // The donor's icon when no file of that name is found; a plate of the body's colour when the
        // donor had none either.
        internal static void GiveSkinIcon(GameObject bodyPrefab, string icon)
        {
            ModelSkinController skins = bodyPrefab ? bodyPrefab.GetComponentsInChildren<ModelSkinController>(true)
                .FirstOrDefault(s => s.skins != null && s.skins.Length > 0) : null;
            if (!skins) return;

            SkinDef skin = skins.skins[0];
            var body = bodyPrefab.GetComponent<CharacterBody>();
            Color colour = body ? body.bodyColor : Color.white;
            skin.icon = GojoAssets.LoadIcon(icon, () => skin.icon ? skin.icon : Plate("tex" + icon, colour));
        }

        // "Body" walks and is stunned, "Weapon" runs the skills; both are networked, and a stun idles
        // the weapon.
        private static void GiveMachines(GameObject bodyPrefab)
        {
            EntityStateMachine body = Machine(bodyPrefab, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weapon = Machine(bodyPrefab, SkillMachine, typeof(Idle));

            var network = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (!network) network = bodyPrefab.AddComponent<NetworkStateMachine>();
            network.stateMachines = bodyPrefab.GetComponents<EntityStateMachine>();

            var hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (!hurt) return;
            hurt.targetStateMachine = body;
            hurt.idleStateMachine = new[] { weapon };
        }

        private static EntityStateMachine Machine(GameObject bodyPrefab, string name, Type main)
        {
            EntityStateMachine machine = bodyPrefab.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);
            if (!machine)
            {
                machine = bodyPrefab.AddComponent<EntityStateMachine>();
                machine.customName = name;
            }
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = machine.mainStateType;
            return machine;
        }

        // The four bar slots in bar order, then the extras in the order given: the loadout counts
        // skills in that order.
        private static int GiveSkills(GameObject bodyPrefab, string internalName, string tokenPrefix,
            Dictionary<string, SkillSlot> skills, Dictionary<string, SkillSlot> extraSkills, Sprite passiveIcon, SideSlots sides)
        {
            foreach (GenericSkill old in bodyPrefab.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(old);

            var locator = bodyPrefab.GetComponent<SkillLocator>();
            if (!locator) locator = bodyPrefab.AddComponent<SkillLocator>();
            locator.primary = locator.secondary = locator.utility = locator.special = null;
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = tokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = tokenPrefix + "PASSIVE_DESCRIPTION",
                icon = passiveIcon
            };

            int variants = 0;
            foreach (string key in LocatorSlots)
            {
                if (!skills.TryGetValue(key, out SkillSlot slot)) continue;
                GenericSkill made = AddSkill(bodyPrefab, internalName, tokenPrefix, key, slot, ref variants);
                if (key == "Primary") locator.primary = made;
                else if (key == "Secondary") locator.secondary = made;
                else if (key == "Utility") locator.utility = made;
                else locator.special = made;
            }

            foreach (KeyValuePair<string, SkillSlot> extra in extraSkills)
                sides.Made[extra.Key] = AddSkill(bodyPrefab, internalName, tokenPrefix, extra.Key, extra.Value, ref variants);
            JujutsuSkillNetworkFix.RegisterExtraSkills(bodyPrefab);
            return variants;
        }

        private static GenericSkill AddSkill(GameObject bodyPrefab, string internalName, string tokenPrefix, string key,
            SkillSlot slot, ref int variants)
        {
            IEnumerable<SkillSlot> choices = new[] { slot }.Concat(slot.Alternatives ?? new SkillSlot[0]);
            SkillDef[] defs = choices.Select(s => BuildSkillDef(tokenPrefix, s)).ToArray();
            variants += defs.Length;

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = internalName + key + "Family";
            family.variants = defs.Select(def => new SkillFamily.Variant
            {
                skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
            }).ToArray();
            JujutsuContentPack.SkillFamilies.Add(family);

            var skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = key;
            skill._skillFamily = family;
            return skill;
        }

        // A model that came without skins gets one default skin, so the loadout has something to show
        // and GiveSkinIcon something to mark.
        private static void GiveDefaultSkin(GameObject bodyPrefab, string internalName)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            Transform modelTransform = locator ? locator.modelTransform : null;
            if (!modelTransform) return;

            var skins = modelTransform.GetComponent<ModelSkinController>();
            if (skins && skins.skins != null && skins.skins.Length > 0) return;
            if (!skins) skins = modelTransform.gameObject.AddComponent<ModelSkinController>();

            skins.skins = new[] { InheritedSkins.Skin(internalName + "DefaultSkin", "DEFAULT_SKIN", modelTransform.gameObject) };
        }

        // The AI master that spawns the survivor as a monster (and lets the game list it as one).
        private static GameObject BuildMaster(string masterName, GameObject bodyPrefab)
        {
            GameObject donor = LegacyResourcesAPI.Load<GameObject>(DonorMaster);
            if (!donor)
            {
                Plugin.Log?.LogWarning($"survivor: no master donor={DonorMaster} body={bodyPrefab.name}");
                return null;
            }

            GameObject master = PrefabAPI.InstantiateClone(donor, masterName);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            JujutsuContentPack.MasterPrefabs.Add(master);
            return master;
        }

        // The figure on the character-select screen: a copy of the body's model and nothing else.
        private static GameObject BuildDisplay(string displayName, GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform) return null;
            return PrefabAPI.InstantiateClone(locator.modelTransform.gameObject, displayName, false);
        }

        private static Sprite Plate(string name, Color colour)
        {
            var texture = new Texture2D(SkinIconSize, SkinIconSize, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(Enumerable.Repeat(colour, SkinIconSize * SkinIconSize).ToArray());
            texture.Apply();
            return GojoAssets.PersistentSprite(texture, name);
        }
    }

    // A clone shares its donor's skin assets, which name the donor's model. The clone gets skins of its
    // own that name only itself, so nothing the donor's skins carry reaches the clone's slots and the
    // donor is left as it was.
    internal static class InheritedSkins
    {
        internal static void DropForeignSkillSlots(GameObject prefab)
        {
            if (!prefab) return;
            int copied = 0;
            foreach (ModelSkinController controller in prefab.GetComponentsInChildren<ModelSkinController>(true))
            {
                if (controller.skins == null) continue;
                controller.skins = controller.skins.Where(skin => skin).Select(skin => Own(prefab, controller, skin)).ToArray();
                copied += controller.skins.Length;
            }
            Plugin.Log?.LogInfo($"skins: inherited skins replaced prefab={prefab.name} skins={copied}");
        }

        private static SkinDef Own(GameObject prefab, ModelSkinController controller, SkinDef donor)
        {
            SkinDef skin = Skin(prefab.name + donor.name, donor.nameToken, controller.gameObject);
            skin.icon = donor.icon;
            return skin;
        }

        // A skin of the model at `root` that names nothing but that model's own renderers.
        internal static SkinDef Skin(string name, string nameToken, GameObject root)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = nameToken;
            skin.rootObject = root;
            skin.baseSkins = new SkinDef[0];
            var model = root.GetComponent<CharacterModel>();
            skin.rendererInfos = model && model.baseRendererInfos != null
                ? (CharacterModel.RendererInfo[])model.baseRendererInfos.Clone() : new CharacterModel.RendererInfo[0];
            return skin;
        }
    }
}
