using System.Globalization;
using BepInEx.Configuration;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using Rewired;
using UnityEngine;

namespace GojoSatoruMod.Guide;

// Numbers as a guide sentence writes them, and the names of the keys a player has bound.
internal static class GuideText
{
    // Invariant and short: "1s", "0.8s", "35%" read the same in every language the game runs.
    internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    internal static string Seconds(float value) => Number(value) + "s";

    internal static string Share(float value) => Number(value * 100f) + "%";

    // The bound key's name for the HUD's local user ("W", "Left Shift", "G"); empty when unbound.
    // The game's actions come from its binding glyphs; the two side keys from this core's config.
    internal static string Label(HUD hud, GuideKey key)
    {
        switch (key)
        {
            case GuideKey.Side2:
                return Shortcut(JujutsuConfig.SideSkill2Key);
            case GuideKey.Domain:
                return Shortcut(JujutsuConfig.DomainKey);
        }

        string action = Action(key, out AxisRange range);
        if (action == null) return string.Empty;
        LocalUser user = hud ? hud.localUserViewer : null;
        MPEventSystem events = user != null ? user.eventSystem : null;
        return Glyphs.GetGlyphString(events, action, range) ?? string.Empty;
    }

    private static string Shortcut(ConfigEntry<KeyboardShortcut> entry)
    {
        if (entry == null || entry.Value.MainKey == KeyCode.None) return string.Empty;
        return entry.Value.ToString();
    }

    // The game's input action behind each key. Side1, Stance and Rct belong to other characters'
    // extra skills and have no binding here.
    private static string Action(GuideKey key, out AxisRange range)
    {
        range = AxisRange.Full;
        switch (key)
        {
            case GuideKey.Primary: return "PrimarySkill";
            case GuideKey.Secondary: return "SecondarySkill";
            case GuideKey.Utility: return "UtilitySkill";
            case GuideKey.Special: return "SpecialSkill";
            case GuideKey.Jump: return "Jump";
            case GuideKey.Look: return "Look";
            case GuideKey.MoveForward:
            case GuideKey.MoveUp:
                range = AxisRange.Positive;
                return "MoveVertical";
            case GuideKey.MoveBack:
            case GuideKey.MoveDown:
                range = AxisRange.Negative;
                return "MoveVertical";
            case GuideKey.MoveLeft:
                range = AxisRange.Negative;
                return "MoveHorizontal";
            case GuideKey.MoveRight:
                range = AxisRange.Positive;
                return "MoveHorizontal";
            default:
                return null;
        }
    }
}
