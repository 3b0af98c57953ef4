/*
 * The jujutsu characters this process knows, registered by their plug-ins once their survivor is
 * built. The core asks here for what a character brings to shared moments: its spawn line, its effort
 * voice, its energy colour, whether it may throw a Black Flash, and its guide.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Guide;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal sealed class JujutsuCharacter
    {
        internal string Key;
        // Bodies whose name starts with this are the character's ("NaoyaZeninBody(Clone)").
        internal string BodyPrefix;
        internal int MenuOrder;
        internal Func<GojoAssets.DecodedAttackSound> SpawnLine;
        internal Action<Vector3, float> EffortVoice;
        internal SurvivorDef Survivor;
        internal Color EnergyColour = Color.white;
        internal bool ThrowsBlackFlash;
        internal Func<GuideBook> Guide;
        // Other bodies the character's guide is shown on (a form it turns into).
        internal string[] GuideBodies;
    }

    internal static class JujutsuCharacters
    {
        // The game's own survivors sit below this, so new characters follow them in the menu.
        private const float SortAfterGame = 100f;

        private static readonly List<JujutsuCharacter> all = new List<JujutsuCharacter>();

        internal static IReadOnlyList<JujutsuCharacter> All => all;

        // A second registration under the same key replaces the first.
        internal static void Register(JujutsuCharacter character)
        {
            if (character == null || string.IsNullOrEmpty(character.Key)) return;
            all.RemoveAll(c => c.Key == character.Key);
            all.Add(character);
            if (character.Survivor) character.Survivor.desiredSortPosition = SortAfterGame + character.MenuOrder;
            Plugin.Log?.LogInfo($"characters: registered key={character.Key} body={character.BodyPrefix} " +
                $"survivor={(character.Survivor ? character.Survivor.cachedName : "none")} flash={character.ThrowsBlackFlash}");
        }

        internal static JujutsuCharacter Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return all.Find(c => c.Key == key);
        }

        internal static JujutsuCharacter ForBody(CharacterBody body)
        {
            if (!body) return null;
            string name = body.name.Replace("(Clone)", string.Empty);
            return all.Find(c => !string.IsNullOrEmpty(c.BodyPrefix) && name.StartsWith(c.BodyPrefix, StringComparison.Ordinal));
        }
    }
}
