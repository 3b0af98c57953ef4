using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Guide;

// What a card points at on the HUD, by id. Every kind is looked up in JujutsuGuideTargets, so a HUD
// part that registers the id (a skill icon, the extra-skill strip, the health bar) becomes pointable
// without the guide knowing how it is drawn.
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

    // Found by its id like the rest: whatever draws the icon registers it, so the buff is not kept.
    internal static GuideTarget BuffIcon(string id, Func<BuffDef> buff) => new(id);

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

    private static readonly Dictionary<string, Entry> entries = new();

    // A second registration of an id replaces the first: the last HUD code to load knows best.
    internal static void Register(string id, Func<HUD, RectTransform> find, Func<HUD, bool> shown, GuideGhost ghost)
    {
        entries[id] = new Entry { Find = find, Shown = shown, Ghost = ghost };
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
