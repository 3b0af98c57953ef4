// A stand-in for the game's HUD and input-label pieces (RoR2.UI), not the game itself. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using RoR2.UI;
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;
        public GameObject mainUIPanel;

        // The game's own parts, as its prefab holds them: an icon per skill slot, the health bar and
        // the buff row. Nothing lays them out.
        public SkillIcon[] skillIcons;
        public HealthBar healthBar;
        public BuffDisplay buffDisplay;

        public GameObject targetBodyObject { get; set; }
        public LocalUser localUserViewer { get; set; }

        private void Awake() => global::On.RoR2.UI.HUD.CallAwake(this, AwakeOriginal);

        private static void AwakeOriginal(HUD self)
        {
            instancesList.Add(self);
            if (!self.mainContainer) self.mainContainer = Panel("MainContainer", self.transform);
            if (!self.mainUIPanel) self.mainUIPanel = Panel("MainUIArea", self.mainContainer.transform);
            var area = self.mainUIPanel.transform;
            self.skillIcons = new SkillIcon[4];
            for (var i = 0; i < self.skillIcons.Length; i++)
            {
                self.skillIcons[i] = Panel("Skill" + (i + 1) + "Root", area).AddComponent<SkillIcon>();
                self.skillIcons[i].targetSkillSlot = (SkillSlot)i;
            }
            self.healthBar = Panel("HealthBar", area).AddComponent<HealthBar>();
            self.buffDisplay = Panel("BuffDisplayRoot", area).AddComponent<BuffDisplay>();
        }

        // Stretched over its parent; a root one covers the screen.
        private static GameObject Panel(string name, Transform parent)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return panel;
        }

        // The game follows the viewer's current body, so a respawned body is picked up here.
        private void Update()
        {
            if (localUserViewer == null) return;
            targetBodyObject = localUserViewer.cachedBodyObject;
            buffDisplay.source = targetBodyObject ? targetBodyObject.GetComponent<CharacterBody>() : null;
        }

        private void OnDestroy() => instancesList.Remove(this);

        internal static GameObject Create(LocalUser viewer)
        {
            var root = Panel("HUDSimple", null);
            root.AddComponent<Canvas>();
            // Inactive while the fields are set, so Awake (and every hook on it) already sees the body.
            root.SetActive(false);
            var hud = root.AddComponent<HUD>();
            hud.localUserViewer = viewer;
            hud.targetBodyObject = viewer.cachedBodyObject;
            root.SetActive(true);
            return root;
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
    }

    public class HealthBar : MonoBehaviour
    {
    }

    // The row of buff icons: one for each buff its source has, kept as the buffs come and go.
    public class BuffDisplay : MonoBehaviour
    {
        public CharacterBody source;
        private readonly List<BuffIcon> icons = new List<BuffIcon>();

        private void Update()
        {
            foreach (var icon in icons.FindAll(icon => !source || !source.HasBuff(icon.buffDef)))
            {
                icons.Remove(icon);
                DestroyImmediate(icon.gameObject);
            }
            if (!source) return;
            foreach (var buff in source.activeBuffs)
            {
                if (icons.Exists(icon => icon.buffDef == buff)) continue;
                var icon = new GameObject("BuffIcon", typeof(RectTransform)).AddComponent<BuffIcon>();
                icon.transform.SetParent(transform, false);
                icon.buffDef = buff;
                icons.Add(icon);
            }
        }
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
        public static event Action onBindingsChanged;

        internal static void RaiseBindingsChanged() => onBindingsChanged?.Invoke();
    }

    public class ConsoleWindow : MonoBehaviour
    {
        public static ConsoleWindow instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class MPEventSystem : MonoBehaviour
    {
    }
}

namespace RoR2
{
    // Key labels for the game's input actions, as the options screen would show them.
    public static class Glyphs
    {
        private static readonly Dictionary<string, string> labels = new Dictionary<string, string>
        {
            { Key("MoveHorizontal", AxisRange.Positive), "D" },
            { Key("MoveHorizontal", AxisRange.Negative), "A" },
            { Key("MoveVertical", AxisRange.Positive), "W" },
            { Key("MoveVertical", AxisRange.Negative), "S" },
            { Key("Jump", AxisRange.Full), "Space" },
            { Key("PrimarySkill", AxisRange.Full), "M1" },
            { Key("SecondarySkill", AxisRange.Full), "M2" },
            { Key("UtilitySkill", AxisRange.Full), "Left Shift" },
            { Key("SpecialSkill", AxisRange.Full), "R" },
            { Key("Look", AxisRange.Full), "Mouse" },
        };

        private static string Key(string actionName, AxisRange range) => actionName + "/" + range;

        // A button bound as a whole answers for either half as well.
        public static string GetGlyphString(MPEventSystem eventSystem, string actionName, AxisRange axisRange = AxisRange.Full)
        {
            if (actionName == null) return string.Empty;
            if (labels.TryGetValue(Key(actionName, axisRange), out var label)) return label;
            return labels.TryGetValue(Key(actionName, AxisRange.Full), out label) ? label : string.Empty;
        }

        internal static void Bind(string actionName, AxisRange range, string label)
        {
            labels[Key(actionName, range)] = label ?? string.Empty;
            InputBindingDisplayController.RaiseBindingsChanged();
        }
    }
}
