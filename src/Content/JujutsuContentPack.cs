/*
 * Everything the jujutsu characters add to the game, collected in plain lists while the plug-ins
 * start and handed to the game's content manager as one content pack when it asks. A build that
 * fails takes back what it added (MarkContent / RollBackTo), so the pack never holds half a character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuContentPack
    {
        internal const string Identifier = "GojoSatoruMod.Jujutsu";

        internal static readonly List<Type> EntityStates = new List<Type>();
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<GameObject> BodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> MasterPrefabs = new List<GameObject>();
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();

        // The length of every list at each mark, in the order of Lists.
        private static readonly List<int[]> marks = new List<int[]>();

        private static IList[] Lists => new IList[]
            { EntityStates, Buffs, BodyPrefabs, MasterPrefabs, SkillDefs, SkillFamilies, Survivors };

        // Once per process: JujutsuStartup.UseHost runs the installs only for the first plug-in.
        internal static void Install()
        {
            ContentManager.collectContentPackProviders += add => add(new Provider());
        }

        internal static int MarkContent()
        {
            marks.Add(Lists.Select(list => list.Count).ToArray());
            return marks.Count - 1;
        }

        // Drops what was added since the mark and names it, or returns null when nothing was. The lists
        // only ever grow between a mark and its rollback, so cutting them to length is enough.
        internal static string RollBackTo(int mark)
        {
            if (mark < 0 || mark >= marks.Count) return null;
            int[] lengths = marks[mark];
            marks.RemoveRange(mark, marks.Count - mark);

            var dropped = new List<string>();
            IList[] lists = Lists;
            for (int i = 0; i < lists.Length; i++)
            {
                while (lists[i].Count > lengths[i])
                {
                    dropped.Add(Describe(lists[i][lists[i].Count - 1]));
                    lists[i].RemoveAt(lists[i].Count - 1);
                }
            }
            return dropped.Count == 0 ? null : string.Join(",", dropped);
        }

        private static string Describe(object entry)
        {
            if (entry is Type type) return type.Name;
            if (entry is UnityEngine.Object asset && asset) return asset.name;
            return "?";
        }

        // Distinct: a state or skill may be listed twice by plug-ins that add it by hand as well.
        private static T[] Unique<T>(List<T> list)
        {
            return list.Where(entry => entry != null && !(entry is UnityEngine.Object asset && !asset)).Distinct().ToArray();
        }

        private sealed class Provider : IContentPackProvider
        {
            private readonly ContentPack pack = new ContentPack();

            public string identifier => Identifier;

            // The plug-ins have all started by now, so the lists are complete.
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                pack.identifier = Identifier;
                pack.entityStateTypes.Add(Unique(EntityStates));
                pack.buffDefs.Add(Unique(Buffs));
                pack.bodyPrefabs.Add(Unique(BodyPrefabs));
                pack.masterPrefabs.Add(Unique(MasterPrefabs));
                pack.skillDefs.Add(Unique(SkillDefs));
                pack.skillFamilies.Add(Unique(SkillFamilies));
                pack.survivorDefs.Add(Unique(Survivors));
                if (JujutsuExpansion.Def) pack.expansionDefs.Add(new[] { JujutsuExpansion.Def });
                Plugin.Log?.LogInfo($"content: pack built bodies={pack.bodyPrefabs.Count} masters={pack.masterPrefabs.Count} " +
                    $"survivors={pack.survivorDefs.Count} skills={pack.skillDefs.Count} families={pack.skillFamilies.Count} " +
                    $"buffs={pack.buffDefs.Count} states={pack.entityStateTypes.Count}");
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                yield break;
            }
        }
    }

    // The toggle the game offers per run for added content: bodies that require it are only spawned
    // when it is on.
    internal static class JujutsuExpansion
    {
        internal static ExpansionDef Def { get; private set; }

        internal static ExpansionDef Ensure()
        {
            if (Def) return Def;
            ExpansionDef def = ScriptableObject.CreateInstance<ExpansionDef>();
            def.name = "JujutsuExpansion";
            def.nameToken = "JUJUTSU_EXPANSION_NAME";
            def.descriptionToken = "JUJUTSU_EXPANSION_DESCRIPTION";
            R2API.LanguageAPI.Add(def.nameToken, "Jujutsu");
            R2API.LanguageAPI.Add(def.descriptionToken, "Adds the jujutsu characters and their cursed forms.");
            Def = def;
            return def;
        }
    }
}
