// A stand-in for the game's side of the host (content loading, runs, players, monsters), not the game itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Commando;
using EntityStates.Commando.CommandoWeapon;
using KinematicCharacterController;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HostStandIn
{
    public static partial class Host
    {
        private const string CommandoBodyPath = "Prefabs/CharacterBodies/CommandoBody";
        private const string MonsterMasterPath = "Prefabs/CharacterMasters/CommandoMonsterMaster";
        private const string PlayerMasterPath = "Prefabs/CharacterMasters/PlayerMaster";

        private static Dictionary<string, Object> gameAssets;
        private static ContentPack gameContent;
        private static bool contentLoaded;

        // Every pack the providers handed over at LoadContent, the game's own first.
        public static readonly List<ContentPack> ContentPacks = new List<ContentPack>();

        // Once: collect the providers, run their three steps to the end, then catalogue everything.
        public static void LoadContent()
        {
            if (contentLoaded) return;
            contentLoaded = true;
            BuildGameAssets();
            ContentPacks.Clear();
            ContentPacks.Add(gameContent);

            var providers = ContentManager.CollectProviders();
            foreach (var provider in providers) RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                RunToEnd(provider.GenerateContentPackAsync(args));
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = provider.identifier;
                ContentPacks.Add(args.output);
            }
            foreach (var provider in providers) RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));

            Catalogue();
        }

        /// <summary>
        /// Runs each step's enumerator to its end at once, entering any nested enumerator it yields
        /// depth-first. The game advances provider steps over several frames with progress reports,
        /// whereas here LoadContent returns only after every provider has finished all three steps.
        /// </summary>
        private static void RunToEnd(IEnumerator steps)
        {
            if (steps == null) return;
            while (steps.MoveNext())
                if (steps.Current is IEnumerator nested) RunToEnd(nested);
        }

        /// <summary>
        /// Only the body, buff and survivor catalogs are filled from the packs. The game also
        /// builds its item, equipment, skill, master and entity-state catalogs from them.
        /// </summary>
        private static void Catalogue()
        {
            BodyCatalog.Set(ContentPacks.SelectMany(p => p.bodyPrefabs));
            BuffCatalog.Set(ContentPacks.SelectMany(p => p.buffDefs));
            SurvivorCatalog.Set(ContentPacks.SelectMany(p => p.survivorDefs));
        }

        internal static Object FindGameAsset(string path)
        {
            BuildGameAssets();
            return path != null && gameAssets.TryGetValue(path, out var asset) ? asset : null;
        }

        public static CharacterBody StartRun(string survivorName, params int[] skillVariants)
        {
            EndRun();
            var survivor = Survivor(survivorName);
            // Here a run is a bare object holding Run and RunArtifactManager, spawned with no
            // stage or scene, unlike the game's run prefab.
            var run = new GameObject("Run", typeof(NetworkIdentity));
            run.AddComponent<Run>();
            run.AddComponent<RunArtifactManager>();
            NetworkServer.Spawn(run);

            var master = MakeMaster(PlayerMasterPath, survivor.bodyPrefab, TeamIndex.Player, skillVariants ?? new int[0], true);
            var user = new LocalUser
            {
                cachedMasterController = master.playerCharacterMasterController,
                eventSystem = run.AddComponent<MPEventSystem>(),
            };
            LocalUserManager.localUsersList.Add(user);
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            HUD.Create(user);
            return body;
        }

        // Another connected player, whose game runs elsewhere: its body is not the host's to drive.
        public static CharacterBody AddPlayer(string survivorName, Vector3 position) =>
            MakeMaster(PlayerMasterPath, Survivor(survivorName).bodyPrefab, TeamIndex.Player, new int[0], false)
                .SpawnBody(position, Quaternion.identity);

        // A CommandoBody on the monster team with a master of its own and no AI.
        public static CharacterBody SpawnMonster(Vector3 position, float maxHealth = 0f)
        {
            LoadContent();
            var master = MakeMaster(MonsterMasterPath, (GameObject)FindGameAsset(CommandoBodyPath), TeamIndex.Monster, new int[0], true);
            var body = master.SpawnBody(position, Quaternion.identity);
            if (body && maxHealth > 0f)
            {
                body.baseMaxHealth = maxHealth;
                body.RecalculateStats();
                body.healthComponent.health = body.maxHealth;
            }
            return body;
        }

        public static void Bind(string actionName, Rewired.AxisRange range, string label) => Glyphs.Bind(actionName, range, label);

        private static SurvivorDef Survivor(string survivorName)
        {
            LoadContent();
            var survivor = SurvivorCatalog.FindSurvivorDef(survivorName);
            if (!survivor || !survivor.bodyPrefab) throw new ArgumentException("No survivor named " + survivorName);
            return survivor;
        }

        private static CharacterMaster MakeMaster(string prefabPath, GameObject bodyPrefab, TeamIndex team, int[] loadout, bool authority)
        {
            var instance = Object.Instantiate((GameObject)FindGameAsset(prefabPath));
            var master = instance.GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            master.loadout = loadout;
            if (master.playerCharacterMasterController) master.playerCharacterMasterController.isConnected = true;
            GiveAuthority(instance.GetComponent<NetworkIdentity>(), authority);
            NetworkServer.Spawn(instance);
            return master;
        }

        // Ends the current run at once, so the next one starts from an empty world.
        private static void EndRun()
        {
            foreach (var hud in Object.FindObjectsOfType<HUD>()) Object.DestroyImmediate(hud.gameObject);
            foreach (var body in Object.FindObjectsOfType<CharacterBody>()) Object.DestroyImmediate(body.gameObject);
            foreach (var master in Object.FindObjectsOfType<CharacterMaster>()) Object.DestroyImmediate(master.gameObject);
            foreach (var run in Object.FindObjectsOfType<Run>()) Object.DestroyImmediate(run.gameObject);
            LocalUserManager.localUsersList.Clear();
        }

        internal static void GiveAuthority(NetworkIdentity identity, bool authority)
        {
            if (!identity) return;
            identity.hasAuthority = authority;
        }

        private static void BuildGameAssets()
        {
            if (gameAssets != null) return;
            var commando = GameContent.BuildCommandoBody();
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Commando";
            survivor.bodyPrefab = commando;

            gameContent = new ContentPack { identifier = "RoR2.BaseContent" };
            gameContent.bodyPrefabs.Add(new[] { commando });
            gameContent.survivorDefs.Add(new[] { survivor });
            gameContent.buffDefs.Add(RoR2Content.Buffs.All);
            foreach (var skill in commando.GetComponents<GenericSkill>())
            {
                gameContent.skillFamilies.Add(new[] { skill._skillFamily });
                gameContent.skillDefs.Add(new[] { skill._skillFamily.variants[0].skillDef });
            }
            gameContent.entityStateTypes.Add(new[]
            {
                typeof(GenericCharacterMain), typeof(Idle), typeof(StunState), typeof(FrozenState), typeof(DodgeState),
                typeof(FirePistol2),
            });

            var monsterMaster = GameContent.BuildMaster("CommandoMonsterMaster", commando, false);
            var playerMaster = GameContent.BuildMaster("PlayerMaster", commando, true);
            gameContent.masterPrefabs.Add(new[] { monsterMaster, playerMaster });

            gameAssets = new Dictionary<string, Object>
            {
                { CommandoBodyPath, commando },
                { MonsterMasterPath, monsterMaster },
                { PlayerMasterPath, playerMaster },
            };
        }
    }

    // Builds the game's prefabs the plug-in reads: the CommandoBody and the two master prefabs.
    internal static class GameContent
    {
        internal static GameObject BuildCommandoBody()
        {
            var prefab = Host.NewPrefab("CommandoBody");
            prefab.AddComponent<NetworkIdentity>().localPlayerAuthority = true;

            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            // Its other stats are CharacterBody's defaults, which are the Commando's.
            body.baseMaxHealth = 110f;
            body.baseRegen = 1f;

            var health = prefab.AddComponent<HealthComponent>();
            health.body = body;
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<KinematicCharacterMotor>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<InputBankTest>();

            var bodyMachine = Machine(prefab, "Body", typeof(GenericCharacterMain));
            var weaponMachine = Machine(prefab, "Weapon", typeof(Idle));
            prefab.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var hurt = prefab.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };

            var locator = prefab.AddComponent<SkillLocator>();
            locator.primary = Skill(prefab, "FirePistol", typeof(FirePistol2), "Weapon", 0f, false);
            // The game's secondary and special run their own states, FireFMJ and FireBarrage. Here
            // both reuse FirePistol2, so they differ from the primary only in cooldown and in
            // whether they need a fresh key press.
            locator.secondary = Skill(prefab, "FireFMJ", typeof(FirePistol2), "Weapon", 3f, false);
            locator.utility = Skill(prefab, "Roll", typeof(DodgeState), "Body", 4f, true);
            locator.special = Skill(prefab, "Barrage", typeof(FirePistol2), "Weapon", 9f, true);

            BuildModel(prefab, body);
            return prefab;
        }

        // No hurt boxes: the pistol aims at bodies, and the plug-in gives its own models theirs.
        private static void BuildModel(GameObject prefab, CharacterBody body)
        {
            var modelBase = Child("ModelBase", prefab.transform);
            var model = Child("mdlCommandoDualies", modelBase.transform);
            var locator = prefab.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            prefab.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;

            var mesh = Child("CommandoMesh", model.transform);
            var renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "matCommando" };
            var info = new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = renderer.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            };
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { info };

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCommandoDefault";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.rendererInfos = new[] { info };
            var skins = model.AddComponent<ModelSkinController>();
            skins.skins = new[] { skin };
        }

        internal static GameObject BuildMaster(string name, GameObject bodyPrefab, bool player)
        {
            var prefab = Host.NewPrefab(name);
            prefab.AddComponent<NetworkIdentity>();
            var master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            prefab.AddComponent<Inventory>();
            if (player) prefab.AddComponent<PlayerCharacterMasterController>();
            return prefab;
        }

        // Parented before any component is added, so nothing on the prefab ever runs.
        private static GameObject Child(string name, Transform parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        private static EntityStateMachine Machine(GameObject prefab, string name, Type main)
        {
            var machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = machine.mainStateType;
            return machine;
        }

        private static GenericSkill Skill(GameObject prefab, string name, Type state, string machine, float cooldown, bool mustKeyPress)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = "Commando" + name;
            def.skillName = name;
            def.skillNameToken = "COMMANDO_" + name.ToUpperInvariant() + "_NAME";
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.mustKeyPress = mustKeyPress;
            def.interruptPriority = machine == "Body" ? InterruptPriority.Skill : InterruptPriority.Any;

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "CommandoBody" + name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(name, false) } };

            var skill = prefab.AddComponent<GenericSkill>();
            skill.skillName = name;
            skill._skillFamily = family;
            return skill;
        }
    }
}
