using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Guide;

// What a card points at on the HUD, by id. Every kind is looked up in JujutsuGuideTargets, so a HUD
// part that registers the id (the film, the extra-skill strip; the guide itself registers the game's
// skill icons, health bar and buff icons) becomes pointable without the guide knowing how it is drawn.
internal sealed class GuideTarget
{
    private const string StripId = "strip";

    internal readonly string Id;

    private GuideTarget(string id)
    {
        Id = id;
    }

    internal static GuideTarget Registered(string id) => new(id);

    // "skill.primary" … "skill.special".
    internal static GuideTarget Skill(SkillSlot slot) => new("skill." + slot.ToString().ToLowerInvariant());

    internal static GuideTarget StripAll => new(StripId);

    // "strip.side2", "strip.domain": one key's icon on the extra-skill strip.
    internal static GuideTarget Strip(GuideKey key) => new(StripId + "." + key.ToString().ToLowerInvariant());

    // The buff's icon in the game's buff row, registered under the id; the buff is looked up when found.
    internal static GuideTarget BuffIcon(string id, Func<BuffDef> buff)
    {
        JujutsuGuideTargets.RegisterBuffIcon(id, buff);
        return new(id);
    }

    internal static GuideTarget Health => new("health");
}

// Where a target would be when its HUD part is hidden: a rectangle, lower-left corner (X, Y) measured
// from the screen centre, so the reader can still point at the place.
internal sealed class GuideGhost
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Width;
    internal readonly float Height;

    private GuideGhost(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    internal static GuideGhost Centre(float x, float y, float width, float height) => new(x, y, width, height);
}

// HUD parts that a guide card may point at, registered by whoever draws them.
internal static class JujutsuGuideTargets
{
    private sealed class Entry
    {
        internal Func<HUD, RectTransform> Find;
        internal Func<HUD, bool> Shown;
        internal GuideGhost Ghost;
    }

    // Where the game's own HUD keeps the parts it draws, on its 1920x1080 reference canvas from the
    // centre: the four skill icons at the bottom right, primary first; the health bar at the bottom
    // left with the buff row over it.
    private const float SkillIconSize = 64f;
    private const float SkillIconGap = 12f;
    private const float RightEdge = 936f;
    private const float LeftEdge = -936f;
    private const float BottomEdge = -516f;
    private const float HealthWidth = 400f;
    private const float HealthHeight = 24f;
    private const float BuffIconSize = 32f;

    private static readonly Dictionary<string, Entry> entries = new();

    // A second registration of an id replaces the first: the last HUD code to load knows best.
    internal static void Register(string id, Func<HUD, RectTransform> find, Func<HUD, bool> shown, GuideGhost ghost)
    {
        entries[id] = new Entry { Find = find, Shown = shown, Ghost = ghost };
    }

    // The game's skill icons and health bar: nothing of ours draws them, so the guide's install does.
    internal static void RegisterGameHud()
    {
        for (int i = 0; i < 4; i++)
        {
            SkillSlot slot = (SkillSlot)i;
            Register(GuideTarget.Skill(slot).Id, hud => SkillIconOn(hud, slot), null, GuideGhost.Centre(
                RightEdge - (4 - i) * SkillIconSize - (3 - i) * SkillIconGap, BottomEdge, SkillIconSize, SkillIconSize));
        }
        Register(GuideTarget.Health.Id, hud => hud && hud.healthBar ? (RectTransform)hud.healthBar.transform : null, null,
            GuideGhost.Centre(LeftEdge, BottomEdge, HealthWidth, HealthHeight));
    }

    // A buff's icon in the game's buff row, which holds one only while the HUD's body has the buff.
    internal static void RegisterBuffIcon(string id, Func<BuffDef> buff)
    {
        Register(id, hud => BuffIconOn(hud, buff()), null,
            GuideGhost.Centre(LeftEdge, BottomEdge + HealthHeight, BuffIconSize, BuffIconSize));
    }

    private static RectTransform SkillIconOn(HUD hud, SkillSlot slot)
    {
        if (!hud || hud.skillIcons == null) return null;
        foreach (SkillIcon icon in hud.skillIcons)
            if (icon && icon.targetSkillSlot == slot) return (RectTransform)icon.transform;
        return null;
    }

    private static RectTransform BuffIconOn(HUD hud, BuffDef buff)
    {
        if (!hud || !hud.buffDisplay || !buff) return null;
        foreach (BuffIcon icon in hud.buffDisplay.GetComponentsInChildren<BuffIcon>())
            if (icon.buffDef == buff) return (RectTransform)icon.transform;
        return null;
    }

    // The part's rectangle on this HUD while it is shown; otherwise its ghost. False for an id that
    // nothing registered (the card then points at nothing).
    internal static bool Resolve(HUD hud, string id, out RectTransform rect, out GuideGhost ghost)
    {
        rect = null;
        ghost = null;
        if (id == null || !entries.TryGetValue(id, out Entry entry)) return false;
        RectTransform found = entry.Find != null ? entry.Find(hud) : null;
        bool shown = found && (entry.Shown == null || entry.Shown(hud));
        if (shown) rect = found;
        else ghost = entry.Ghost;
        return true;
    }
}
