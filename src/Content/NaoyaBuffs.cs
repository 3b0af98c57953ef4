/*
 * Creates two debuff definitions, Framed and Cracked, and adds them to the shared content pack's
 * buff list. Register returns early once Framed is set, so repeat calls add no duplicates. It
 * reads its icons from NaoyaAssets, which must already be initialized.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class NaoyaBuffs
    {
        internal static BuffDef Framed { get; private set; }
        internal static BuffDef Cracked { get; private set; }

        internal static void Register()
        {
            if (Framed) return;

            var framed = ScriptableObject.CreateInstance<BuffDef>();
            framed.name = "bdNaoyaFramed";
            framed.buffColor = NaoyaLanguage.Colour;
            framed.iconSprite = NaoyaAssets.FrameIcon;
            // A non-stacking buff holds at most one stack, so applying it again raises no count.
            framed.canStack = false;
            framed.isDebuff = true;
            // A frame marker is not a cooldown.
            framed.isCooldown = false;
            framed.isHidden = false;
            framed.ignoreGrowthNectar = true;
            // Framed is stored only after it has been added, and that stored value is what the
            // guard at the top checks.
            JujutsuContentPack.Buffs.Add(framed);
            Framed = framed;

            // The cracked mark, shown with the shatter icon.
            var cracked = ScriptableObject.CreateInstance<BuffDef>();
            cracked.name = "bdNaoyaCracked";
            cracked.buffColor = NaoyaLanguage.Colour;
            cracked.iconSprite = NaoyaAssets.ShatterIcon;
            cracked.canStack = false;
            cracked.isDebuff = true;
            cracked.isCooldown = false;
            cracked.isHidden = false;
            // Unlike the frame mark, this one is not exempt from Growth Nectar.
            cracked.ignoreGrowthNectar = false;
            JujutsuContentPack.Buffs.Add(cracked);
            Cracked = cracked;

            GojoSatoruMod.Plugin.Log.LogInfo("buffs: registered frame markers framed=bdNaoyaFramed cracked=bdNaoyaCracked nectar=cracked_only");
        }
    }
}
