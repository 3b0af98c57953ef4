/*
 * The keys a jujutsu character fires outside the game's four skill keys, bound once in the loading
 * plug-in's config file so a player can move them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuConfig
    {
        private const string Section = "Keys";

        internal static ConfigEntry<KeyboardShortcut> DomainKey;
        internal static ConfigEntry<KeyboardShortcut> SideSkill2Key;

        // Once per process, from JujutsuStartup.UseHost.
        internal static void Install(ConfigFile config)
        {
            DomainKey = config.Bind(Section, "Domain", new KeyboardShortcut(KeyCode.H),
                "Domain Expansion. While a domain stands: hold to let it fall early, tap to switch paid overtime.");
            SideSkill2Key = config.Bind(Section, "Side skill 2", new KeyboardShortcut(KeyCode.G),
                "The second skill outside the skill bar (Naoya: Bleedout).");
        }
    }
}
