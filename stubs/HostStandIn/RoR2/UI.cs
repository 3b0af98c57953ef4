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

        public GameObject targetBodyObject { get; set; }
        public LocalUser localUserViewer { get; set; }

        private void Awake() => global::On.RoR2.UI.HUD.CallAwake(this, AwakeOriginal);

        private static void AwakeOriginal(HUD self)
        {
            instancesList.Add(self);
            if (!self.mainContainer) self.mainContainer = Panel("MainContainer", self.transform);
            if (!self.mainUIPanel) self.mainUIPanel = Panel("MainUIArea", self.mainContainer.transform);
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
