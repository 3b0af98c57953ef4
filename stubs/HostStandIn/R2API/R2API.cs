// Stand-in for R2API (LanguageAPI, PrefabAPI, compatibility attributes): not R2API itself.
using System;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.Set(key, value);
    }

    public static class PrefabAPI
    {
        private static GameObject holder;

        // Prefab copies live under one inactive object, so nothing on them runs, as on a prefab asset.
        internal static Transform Holder
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("PrefabAPI holder");
                    holder.SetActive(false);
                }
                return holder.transform;
            }
        }

        // R2API makes sure a networked prefab has its NetworkIdentity.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(g, Holder);
            prefab.name = nameToSet;
            if (registerNetwork && !prefab.GetComponent<UnityEngine.Networking.NetworkIdentity>())
                prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return prefab;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    // Nothing checks it: there is one process and one copy of the mod.
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
