/*
 * The local player's side of the screen and keyboard. JujutsuHudAnchor finds where on a HUD the
 * core's panels hang and makes their plain parts (text, plates, outlines); JujutsuInput reads the
 * configured keys and says when the keyboard belongs to something else.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuHudAnchor
    {
        // The full-screen container of the HUD, or null. A HUD without one is reported once per
        // caller, through the caller's own flag, so a broken HUD does not log every frame.
        internal static RectTransform Container(HUD hud, ref bool reported)
        {
            RectTransform container = hud && hud.mainContainer ? hud.mainContainer.transform as RectTransform : null;
            if (!container && !reported)
            {
                reported = true;
                Plugin.Log?.LogWarning($"hud: anchor missing hud={(hud ? hud.name : "none")} panel=skipped");
            }
            return container;
        }

        // The HUD that shows this body: only the peer whose player it is has one.
        internal static HUD For(GameObject body)
        {
            if (!body) return null;
            foreach (HUD hud in HUD.readOnlyInstanceList)
                if (hud && hud.targetBodyObject == body) return hud;
            return null;
        }

        // Text that fills its parent; callers align and move it afterwards.
        internal static TextMeshProUGUI Text(RectTransform parent, string name, float size, Color colour)
        {
            RectTransform rect = Child(parent, name, 0f);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = colour;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            return text;
        }

        // A plate that fills its parent, or with border > 0 an outline of that thickness: the plate
        // then stands out past the parent by the border on every side, and what the parent draws after
        // it covers the middle and leaves only the rim.
        internal static Image Fill(RectTransform parent, string name, Color colour, float border)
        {
            RectTransform rect = Child(parent, name, Mathf.Max(0f, border));
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        private static RectTransform Child(RectTransform parent, string name, float outset)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = new Vector2(-outset, -outset);
            rect.offsetMax = new Vector2(outset, outset);
            return rect;
        }
    }

    internal static class JujutsuInput
    {
        // The console and the pause menu take the keyboard while open; a key typed there is not a cast.
        internal static bool IsBlocked => ConsoleWindow.instance || PauseManager.isPaused;

        // Held now. Callers keep the previous state themselves and act on the press edge.
        internal static bool GetKey(ConfigEntry<KeyboardShortcut> key)
        {
            return key != null && key.Value.IsPressed();
        }
    }
}
