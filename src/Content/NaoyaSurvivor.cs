/*
 * Defines Naoya as a playable survivor. Initialize first builds a standalone Shatter skill and
 * adds two entity-state types to the content pack, then passes model, stats, loadout slots and
 * extra side skills to JujutsuNewcomers.Build, with ConfigureBody as its configure callback for
 * the body prefab. The SurvivorDef that Build returns is stored and then handed to
 * JujutsuCharacters.Register together with voice, guide and menu data. Cooldowns and energy costs
 * come from the nested Costs class. The side-skill keys in extraSkills must match the keys
 * ConfigureBody reads from slots.Made.
 */
using System.Collections.Generic;
using GojoSatoruMod.Guide;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Naoya Zenin - glass cannon who never whiffs. Builds Film by moving; hits
    /// freeze their target in a frame for ~1.5s, then shatter them for bonus
    /// damage. Every ability either builds Film for himself or consumes frames.
    /// </summary>
    internal static class NaoyaSurvivor
    {
        /// <summary>
        /// Null until Initialize has run Build; it can only be set from inside this class.
        /// </summary>
        internal static SurvivorDef SurvivorDef { get; private set; }

        /// <summary>
        /// Internal so other code can read the base speed; the language log prints the same 8.6 as
        /// the palace pace.
        /// </summary>
        internal const float BaseMoveSpeed = 8.6f;

        /// <summary>
        /// Uniform scale passed to MixamoCharacterModel for the Naoya model.
        /// </summary>
        private const float ModelScale = 1.10f;

        /// <summary>
        /// Kept here rather than in a loadout slot; set by the first step of Initialize.
        /// </summary>
        internal static SkillDef ShatterSkill { get; private set; }

        /// <summary>
        /// SurvivorDef has to be assigned by Build before the JujutsuCharacter record below reads
        /// it.
        /// </summary>
        internal static void Initialize()
        {
            // Uses a 0 s cooldown with MustKeyPress, so each cast takes a fresh press rather than
            // a held key. The prefix string is the same as NaoyaLanguage.Prefix.
            ShatterSkill = JujutsuNewcomers.BuildSkillDef("CODEX_NAOYA_",
                new JujutsuNewcomers.SkillSlot
                {
                    Name = "NaoyaFrameShatter", TokenSuffix = "SHATTER",
                    State = typeof(States.NaoyaShatterState),
                    Icon = NaoyaAssets.ShatterIcon, Cooldown = 0f,
                    MustKeyPress = true,
                    Priority = EntityStates.InterruptPriority.Skill
                });
            // Both state types go straight into the content pack's state list; NaoyaSealedState
            // has no skill of its own in this file.
            JujutsuContentPack.EntityStates.Add(typeof(States.NaoyaShatterState));
            JujutsuContentPack.EntityStates.Add(typeof(States.NaoyaSealedState));

            // Primary, Secondary, Utility and Special name the loadout slots, and Utility offers
            // Frame Corridor as an alternative with its own cost and cooldown. Every TokenSuffix
            // needs NAME and DESCRIPTION tokens under NaoyaLanguage.Prefix. The domain charges a
            // 0.90 fraction of energy instead of a flat EnergyCost.
            SurvivorDef = JujutsuNewcomers.Build(
                bodyPrefabName: "NaoyaZeninBody", masterName: "NaoyaZeninMonsterMaster",
                displayName: "NaoyaZeninDisplay", internalName: "NaoyaZenin", tokenPrefix: NaoyaLanguage.Prefix,
                subtitleColour: NaoyaLanguage.Colour, maxHealth: 94f,
                model: new MixamoCharacterModel("Naoya", "naoya.model", "naoya", ModelScale, "naoya.anim") { ClothLattice = SleeveLattice },
                baseArmor: 0f,
                baseRegen: 1f, armorPerLevel: 0f,
                baseMoveSpeed: BaseMoveSpeed,
                skills: new Dictionary<string, JujutsuNewcomers.SkillSlot>
                {
                    // FREE - Film is the pressure, not energy.
                    { "Primary", new JujutsuNewcomers.SkillSlot { Name = "NaoyaZeninStyle", TokenSuffix = "PRIMARY",
                        State = typeof(States.NaoyaKickState), Icon = NaoyaAssets.KickIcon,
                        Cooldown = Costs.KickCooldown, MustKeyPress = false,
                        Priority = EntityStates.InterruptPriority.Any } },
                    // 1s cooldown was a spam key - every press was a free 3s delay for the
                    // target. 4.5s makes placing the lock the decision it should be.
                    { "Secondary", new JujutsuNewcomers.SkillSlot { Name = "NaoyaFrameLock", TokenSuffix = "SECONDARY",
                        State = typeof(States.NaoyaPalmState), Icon = NaoyaAssets.PalmIcon,
                        Cooldown = Costs.PalmCooldown, EnergyCost = Costs.PalmEnergy } },
                    { "Utility", new JujutsuNewcomers.SkillSlot { Name = "NaoyaTrace", TokenSuffix = "UTILITY",
                        State = typeof(States.NaoyaTraceState), Icon = NaoyaAssets.TraceIcon,
                        Cooldown = Costs.TraceCooldown, MaxStock = Costs.TraceCharges, NoBonusStock = true,
                        EnergyCost = Costs.TraceEnergy, MustKeyPress = true,
                        Alternatives = new[]
                        {
                            new JujutsuNewcomers.SkillSlot { Name = "NaoyaFrameCorridor", TokenSuffix = "CORRIDOR",
                                State = typeof(States.NaoyaCorridorState), Icon = NaoyaAssets.CorridorIcon,
                                Cooldown = Costs.CorridorCooldown, EnergyCost = Costs.CorridorEnergy, NoBonusStock = true }
                        } } },
                    { "Special", new JujutsuNewcomers.SkillSlot { Name = "NaoyaTwentyFourFrames",
                        TokenSuffix = "SPECIAL", State = typeof(States.NaoyaStompState), Icon = NaoyaAssets.FramesIcon,
                        Cooldown = Costs.FramesCooldown, EnergyCost = Costs.FramesEnergy, Priority = EntityStates.InterruptPriority.PrioritySkill } }
                },
                extraSkills: new Dictionary<string, JujutsuNewcomers.SkillSlot>
                {
                    { "SideBleedout", new JujutsuNewcomers.SkillSlot { Name = "NaoyaBleedout", TokenSuffix = "BLEEDOUT",
                        State = typeof(States.NaoyaBleedoutState), Icon = NaoyaAssets.BleedoutIcon,
                        Cooldown = Costs.BleedoutCooldown, EnergyCost = Costs.BleedoutEnergy } },
                    { "SideStep", new JujutsuNewcomers.SkillSlot { Name = "NaoyaSidestep", TokenSuffix = "SIDESTEP",
                        State = typeof(States.NaoyaSidestepState), Icon = NaoyaAssets.SidestepIcon,
                        Cooldown = Costs.SidestepCooldown, MaxStock = Costs.SidestepCharges, Priority = EntityStates.InterruptPriority.Skill } },
                    { "SideDomain", new JujutsuNewcomers.SkillSlot { Name = "NaoyaDomain", TokenSuffix = "DOMAIN",
                        State = typeof(States.NaoyaDomainState), Icon = NaoyaAssets.DomainIcon,
                        Cooldown = Costs.DomainCooldown, EnergyCostFraction = 0.90f, Priority = EntityStates.InterruptPriority.PrioritySkill } }
                },
                portrait: GojoAssets.LoadPersistentTexture("ui/naoya-portrait.png", "texNaoyaPortrait"),
                hudIcon: NaoyaAssets.FrameIcon,
                configure: ConfigureBody);

            // GuideBodies adds the curse form's body, so the guide covers it as well. Key "Naoya"
            // matches the voice name passed to SpawnVoiceController.
            JujutsuCharacters.Register(new JujutsuCharacter
                {
                    Key = "Naoya",
                    BodyPrefix = "NaoyaZenin",
                    MenuOrder = 4,
                    SpawnLine = NaoyaAssets.PickSpawnVoice,
                    EffortVoice = NaoyaAssets.TryPlayVoice,
                    Survivor = SurvivorDef,
                    EnergyColour = new Color(0.5f, 0.76f, 1f, 1f),
                    ThrowsBlackFlash = true,
                    Guide = NaoyaGuide.Build,
                    GuideBodies = new[] { NaoyaCurseForm.BodyName }
                });
        }

        /// <summary>
        /// Receives the body prefab and the side skills that Build made. The core components are
        /// always attached; the side-skill components are attached only when all three side skills
        /// exist.
        /// </summary>
        private static void ConfigureBody(GameObject bodyPrefab, JujutsuNewcomers.SideSlots slots)
        {
            // These eight components and the spawn voice are added before the side-skill check, so
            // a body without side skills still has Film, trace, seal and movement behaviour.
            bodyPrefab.AddComponent<Components.NaoyaFilm>();
            bodyPrefab.AddComponent<Components.NaoyaFilmHud>();
            bodyPrefab.AddComponent<Components.NaoyaTraceCheck>();
            bodyPrefab.AddComponent<Components.NaoyaSeal>();
            bodyPrefab.AddComponent<Components.RootedArmorController>();
            bodyPrefab.AddComponent<Components.NaoyaFrameStep>();
            bodyPrefab.AddComponent<Components.NaoyaFilmSync>();
            bodyPrefab.AddComponent<Components.NaoyaGroundGlide>();
            bodyPrefab.AddComponent<Components.SpawnVoiceController>().UseVoice("Naoya");

            JujutsuNewcomers.GiveSkinIcon(bodyPrefab, "naoya-skin-default");

            // If any key is missing, return here, because the indexers below would throw
            // KeyNotFoundException.
            if (!slots.Made.ContainsKey("SideDomain") || !slots.Made.ContainsKey("SideBleedout") || !slots.Made.ContainsKey("SideStep"))
            {
                return;
            }

            // The controller takes the domain skill first and the bleedout skill second.
            bodyPrefab.AddComponent<Components.NaoyaSideSkillController>().Configure(slots.Made["SideDomain"], slots.Made["SideBleedout"]);
            bodyPrefab.AddComponent<Components.NaoyaSidestep>().Configure(slots.Made["SideStep"]);
            bodyPrefab.AddComponent<Components.NaoyaDomainField>();
            // Only Bleedout (G) and the domain (H) get HUD slots; the sidestep is driven by
            // NaoyaSidestep alone.
            bodyPrefab.AddComponent<Components.GojoExtraSkillHud>().Configure(
            new Components.GojoExtraSkillHud.Slot
            {
                Skill = slots.Made["SideBleedout"],
                Icon = NaoyaAssets.BleedoutIcon,
                Key = Components.GojoExtraSkillHud.BindKey.G,
                ShortName = "BLADE",
                Accent = slots.Accent
            },
            new Components.GojoExtraSkillHud.Slot
            {
                Skill = slots.Made["SideDomain"],
                Icon = NaoyaAssets.DomainIcon,
                Key = Components.GojoExtraSkillHud.BindKey.H,
                ShortName = "DOMAIN",
                Accent = slots.Accent
            });
        }

        /// <summary>
        /// Declared after Initialize, but as a static field it is initialised before Initialize
        /// reads it. Pattern matches sleeve bone names made of two numbers and a side letter, L or
        /// R. Each capsule spans two Mixamo bones and ends with its radius: torso and legs use
        /// about 0.2, arms 0.06 to 0.075.
        /// </summary>
        private static readonly JujutsuClothChains.Lattice SleeveLattice = new JujutsuClothChains.Lattice
        {
            Pattern = @"^Sleeve_(\d+)_(\d+)_([LR])$",
            Capsules = new[]
            {
                new JujutsuClothChains.Capsule("mixamorig:Hips", "mixamorig:Spine2", 0.200f),
                new JujutsuClothChains.Capsule("mixamorig:Spine2", "mixamorig:Neck", 0.165f),
                new JujutsuClothChains.Capsule("mixamorig:LeftUpLeg", "mixamorig:LeftLeg", 0.205f),
                new JujutsuClothChains.Capsule("mixamorig:RightUpLeg", "mixamorig:RightLeg", 0.205f),
                new JujutsuClothChains.Capsule("mixamorig:LeftArm", "mixamorig:LeftForeArm", 0.075f),
                new JujutsuClothChains.Capsule("mixamorig:LeftForeArm", "mixamorig:LeftHand", 0.060f),
                new JujutsuClothChains.Capsule("mixamorig:RightArm", "mixamorig:RightForeArm", 0.075f),
                new JujutsuClothChains.Capsule("mixamorig:RightForeArm", "mixamorig:RightHand", 0.060f)
            }
        };

        #region Ability numbers

        /// <summary>
        /// Read by the skill slots above. HitRestore, FinisherRestore and LineRestore are energy
        /// amounts that other code uses.
        /// </summary>
        internal static class Costs
        {
            // 0s: the 8-stride run exists to chase a dodging target, and a cooldown in the
            // middle is a dead lane between the strikes that cover its ends.
            internal const float KickCooldown = 0f;
            /// <summary>
            /// A kick hit restores 3 and the finisher 5, as the primary description says.
            /// </summary>
            internal const float HitRestore = 3f;
            internal const float FinisherRestore = 5f;
            internal const float BlowRestore = 4f;
            internal const float LineRestore = 0.5f;

            internal const float PalmCooldown = 4.5f;
            internal const float PalmEnergy = 14f;
            internal const float TraceCooldown = 7f;
            internal const int TraceCharges = 1;
            internal const float TraceEnergy = 8f;
            internal const float TraceStepEnergy = 1.5f;
            /// <summary>
            /// The corridor, as Utility's alternative, costs more than Trace: 11 s and 20 energy
            /// against 7 s and 8.
            /// </summary>
            internal const float CorridorCooldown = 11f;
            internal const float CorridorEnergy = 20f;
            // The signature cast. Heavier than the palm, Trace and the corridor: one press closes
            // a fight.
            internal const float FramesCooldown = 14f;
            // Paid whether it connects or not - a missed stomp arming M2 for nothing is the
            // same trap the free palm shatter would have been.
            internal const float FramesEnergy = 33f;
            internal const float BleedoutCooldown = 12f;
            internal const float BleedoutEnergy = 22f;
            internal const float SidestepCooldown = 4f;
            internal const int SidestepCharges = 1;
            // The palace is a trap, not an ult: long gap, and it can only kill you by accident.
            internal const float DomainCooldown = 80f;
        }

        #endregion
    }
}
