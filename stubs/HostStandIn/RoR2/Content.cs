// A stand-in for the game's content definitions and catalogs (RoR2), not the game itself.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1,
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;
    }

    /// <summary>
    /// No fields here; the game's ItemDef carries tier, tags, pickup model and other data, so in
    /// this stub only the asset's name tells items apart.
    /// </summary>
    public class ItemDef : ScriptableObject
    {
    }

    public class ArtifactDef : ScriptableObject
    {
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor = Color.white;
        public float desiredSortPosition;
        public bool hidden;

        // The game keeps the asset's name as its lookup key.
        public string cachedName
        {
            get => name;
            set => name = value;
        }
    }

    // The game's own definitions the plug-in names; catalogued with the rest at LoadContent.
    public static class RoR2Content
    {
        /// <summary>
        /// Only the five buffs the plug-in names exist here, each with just its name and its stack
        /// and debuff flags set; the game defines many more.
        /// </summary>
        public static class Buffs
        {
            public static BuffDef Immune = Buff("bdImmune", false, false);
            public static BuffDef Bleeding = Buff("bdBleeding", true, true);
            public static BuffDef SuperBleed = Buff("bdSuperBleed", true, true);
            public static BuffDef NoCooldowns = Buff("bdNoCooldowns", false, false);
            public static BuffDef Slow80 = Buff("bdSlow80", false, true);

            internal static BuffDef[] All => new[] { Immune, Bleeding, SuperBleed, NoCooldowns, Slow80 };

            private static BuffDef Buff(string name, bool canStack, bool isDebuff)
            {
                var def = Def<BuffDef>(name);
                def.canStack = canStack;
                def.isDebuff = isDebuff;
                return def;
            }
        }

        public static class Items
        {
            public static ItemDef HealthDecay = Def<ItemDef>("HealthDecay");
        }

        public static class Artifacts
        {
            public static ArtifactDef randomSurvivorOnRespawnArtifactDef = Def<ArtifactDef>("RandomSurvivorOnRespawn");
        }

        private static T Def<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }
    }

    // Each catalog is the packs' assets in load order, the first of each kept; an index is a position.
    public static class BodyCatalog
    {
        private static List<GameObject> bodyPrefabs = new List<GameObject>();

        internal static void Set(IEnumerable<GameObject> prefabs) => bodyPrefabs = Catalogs.Distinct(prefabs);

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyPrefabs.FindIndex(p => p && p.name == bodyName);

        // An instance carries its prefab's name with "(Clone)" after it.
        public static BodyIndex FindBodyIndex(GameObject bodyObject) =>
            bodyObject ? FindBodyIndex(bodyObject.name.Replace("(Clone)", string.Empty)) : BodyIndex.None;

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => Catalogs.At(bodyPrefabs, (int)bodyIndex);

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public static class BuffCatalog
    {
        private static List<BuffDef> buffDefs = new List<BuffDef>();

        internal static void Set(IEnumerable<BuffDef> defs) => buffDefs = Catalogs.Distinct(defs);

        public static BuffIndex FindBuffIndex(string buffName) => (BuffIndex)buffDefs.FindIndex(d => d.name == buffName);

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => Catalogs.At(buffDefs, (int)buffIndex);
    }

    public static class SurvivorCatalog
    {
        private static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        internal static void Set(IEnumerable<SurvivorDef> defs) => survivorDefs = Catalogs.Distinct(defs);

        public static SurvivorDef FindSurvivorDef(string cachedName) => survivorDefs.Find(d => d.cachedName == cachedName);
    }

    internal static class Catalogs
    {
        internal static List<T> Distinct<T>(IEnumerable<T> assets) where T : UnityEngine.Object
        {
            var list = new List<T>();
            foreach (var asset in assets)
                if (asset && !list.Contains(asset)) list.Add(asset);
            return list;
        }

        internal static T At<T>(List<T> list, int index) where T : class => index >= 0 && index < list.Count ? list[index] : null;
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // What R2API.LanguageAPI.Add registers; the last text for a token wins.
        internal static void Set(string token, string text)
        {
            if (token != null) strings[token] = text;
        }

        public static string GetString(string token) =>
            token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    // The game's resources by path; the stand-in has only the prefabs it builds itself.
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => HostStandIn.Host.FindGameAsset(path) as T;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public static class Util
    {
        /// <summary>
        /// The master is ignored here, so no luck ever rerolls the chance, unlike the game, which
        /// rolls again by the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
            percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;

        // The owner acts: its authority, or the server's for objects that no client owns.
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) =>
            networkIdentity && (networkIdentity.hasAuthority || NetworkServer.active && !networkIdentity.localPlayerAuthority);

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) =>
            NetworkServer.FindLocalObject(networkInstanceId);
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public string descriptionToken;
    }

    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}

namespace RoR2.ContentManagement
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

    public interface IContentPackProvider
    {
        string identifier { get; }
        System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    // Loading is instant here: no progress is reported.
    public class LoadStaticContentAsyncArgs
    {
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();
    }

    public class FinalizeAsyncArgs
    {
    }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        internal static List<IContentPackProvider> CollectProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            return providers;
        }
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public void Add(T[] newAssets)
        {
            foreach (var asset in newAssets)
                if (asset != null && !items.Contains(asset)) items.Add(asset);
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();

        internal void CopyFrom(NamedAssetCollection<T> source)
        {
            items.Clear();
            items.AddRange(source.items);
        }
    }

    /// <summary>
    /// Holds only these eight collections; the game's pack also carries items, equipment,
    /// projectiles, effects and more, which a content pack here cannot register.
    /// </summary>
    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<ExpansionManagement.ExpansionDef> expansionDefs =
            new NamedAssetCollection<ExpansionManagement.ExpansionDef>();

        public static void Copy(ContentPack src, ContentPack dst)
        {
            dst.identifier = src.identifier;
            dst.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dst.masterPrefabs.CopyFrom(src.masterPrefabs);
            dst.survivorDefs.CopyFrom(src.survivorDefs);
            dst.skillDefs.CopyFrom(src.skillDefs);
            dst.skillFamilies.CopyFrom(src.skillFamilies);
            dst.buffDefs.CopyFrom(src.buffDefs);
            dst.entityStateTypes.CopyFrom(src.entityStateTypes);
            dst.expansionDefs.CopyFrom(src.expansionDefs);
        }
    }
}
