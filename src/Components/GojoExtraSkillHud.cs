using System;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    // Icons for the skills a body fires from keys outside the skill bar (the blade, the palace): each
    // with its key, its name and its cooldown, in a strip beside the bar on the owner's HUD only.
    internal sealed class GojoExtraSkillHud : MonoBehaviour
    {
        // Which key a slot is labelled with: G and H are the configured side keys.
        internal enum BindKey
        {
            G,
            H
        }

        // One icon. Configured on the prefab, so it is serializable and its skill reference follows
        // the body into every spawned copy.
        [Serializable]
        internal sealed class Slot
        {
            public GenericSkill Skill;
            public Sprite Icon;
            public BindKey Key;
            public string ShortName;
            public Color Accent;
        }

        private sealed class View
        {
            internal Slot Slot;
            internal RectTransform Root;
            internal Image Icon;
            internal Image Shade;
            internal TextMeshProUGUI Timer;
            internal TextMeshProUGUI Label;
        }

        private const float Size = 52f;
        private const float Gap = 8f;
        private const float RightMargin = 360f;
        private const float Lift = 34f;
        private const float NameHeight = 14f;
        // Half of the HUD's 1920x1080 reference canvas, to place the guide's ghosts from the centre.
        private const float HalfWidth = 960f;
        private const float HalfHeight = 540f;

        private static readonly Color Plate = new Color(0.03f, 0.04f, 0.06f, 0.85f);
        private static readonly Color ShadeColour = new Color(0f, 0f, 0f, 0.62f);
        private static readonly Color Unready = new Color(0.45f, 0.45f, 0.5f, 1f);
        private static bool reportedAnchor;

        [SerializeField]
        private Slot[] slots = Array.Empty<Slot>();

        private RectTransform strip;
        private View[] views;

        internal void Configure(params Slot[] configured)
        {
            slots = configured ?? Array.Empty<Slot>();
            RegisterGuide(slots);
        }

        // The guide points at the strip and at each key's icon; where no strip is drawn it points at
        // the place this configuration would take. The last body configured sets the place.
        private static void RegisterGuide(Slot[] configured)
        {
            float width = configured.Length * (Size + Gap) - Gap;
            float left = HalfWidth - RightMargin - width;
            float bottom = Lift - HalfHeight;
            JujutsuGuideTargets.Register(GuideTarget.StripAll.Id, StripOn, null,
                GuideGhost.Centre(left, bottom, width, Size + NameHeight));
            for (int i = 0; i < configured.Length; i++)
            {
                BindKey key = configured[i].Key;
                JujutsuGuideTargets.Register(GuideTarget.Strip(GuideKeyOf(key)).Id, target => SlotOn(target, key), null,
                    GuideGhost.Centre(left + i * (Size + Gap), bottom + NameHeight, Size, Size));
            }
        }

        private static GuideKey GuideKeyOf(BindKey key)
        {
            switch (key)
            {
                case BindKey.G: return GuideKey.Side2;
                default: return GuideKey.Domain;
            }
        }

        // The strip on this HUD, for pointers that show the player where it is; null when the HUD's
        // body has none.
        internal static RectTransform StripOn(HUD target)
        {
            GojoExtraSkillHud owner = Of(target);
            return owner && owner.strip ? owner.strip : null;
        }

        // The icon labelled with this key on this HUD, or null.
        internal static RectTransform SlotOn(HUD target, BindKey key)
        {
            GojoExtraSkillHud owner = Of(target);
            if (!owner || !owner.strip) return null;
            foreach (View view in owner.views)
                if (view.Slot.Key == key) return view.Root;
            return null;
        }

        private static GojoExtraSkillHud Of(HUD target)
        {
            GojoExtraSkillHud owner = target && target.targetBodyObject
                ? target.targetBodyObject.GetComponent<GojoExtraSkillHud>() : null;
            return owner ? owner : null;
        }

        private void Update()
        {
            // Built the first frame a HUD shows this body; other peers never find one and draw nothing.
            if (!strip && !Build()) return;
            foreach (View view in views) Draw(view);
        }

        private void OnDestroy()
        {
            if (strip) Destroy(strip.gameObject);
        }

        private bool Build()
        {
            if (slots.Length == 0) return false;
            HUD hud = JujutsuHudAnchor.For(gameObject);
            RectTransform container = hud ? JujutsuHudAnchor.Container(hud, ref reportedAnchor) : null;
            if (!container) return false;

            strip = (RectTransform)new GameObject("JujutsuExtraSkills", typeof(RectTransform)).transform;
            strip.SetParent(container, false);
            strip.anchorMin = new Vector2(1f, 0f);
            strip.anchorMax = new Vector2(1f, 0f);
            strip.pivot = new Vector2(1f, 0f);
            strip.sizeDelta = new Vector2(slots.Length * (Size + Gap) - Gap, Size + NameHeight);
            strip.anchoredPosition = new Vector2(-RightMargin, Lift);

            views = new View[slots.Length];
            for (int i = 0; i < slots.Length; i++) views[i] = MakeView(slots[i], i);
            Plugin.Log?.LogInfo($"hud: extra skills built body={name} slots={slots.Length}");
            return true;
        }

        private View MakeView(Slot slot, int index)
        {
            RectTransform root = (RectTransform)new GameObject("Slot" + slot.ShortName, typeof(RectTransform)).transform;
            root.SetParent(strip, false);
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(Size, Size);
            root.anchoredPosition = new Vector2(index * (Size + Gap), 0f);

            JujutsuHudAnchor.Fill(root, "Border", slot.Accent, 2f);
            JujutsuHudAnchor.Fill(root, "Plate", Plate, 0f);
            Image icon = JujutsuHudAnchor.Fill(root, "Icon", Color.white, 0f);
            icon.sprite = slot.Icon;
            icon.preserveAspect = true;

            // The part of the icon still cooling down, drained clockwise as the charge comes back.
            Image shade = JujutsuHudAnchor.Fill(root, "Cooldown", ShadeColour, 0f);
            shade.type = Image.Type.Filled;
            shade.fillMethod = Image.FillMethod.Radial360;
            shade.fillAmount = 0f;

            TextMeshProUGUI timer = JujutsuHudAnchor.Text(root, "Timer", Size * 0.42f, Color.white);
            timer.alignment = TextAlignmentOptions.Center;
            timer.fontStyle = FontStyles.Bold;
            timer.text = string.Empty;

            TextMeshProUGUI label = JujutsuHudAnchor.Text(root, "Key", Size * 0.26f, slot.Accent);
            label.alignment = TextAlignmentOptions.TopLeft;
            label.fontStyle = FontStyles.Bold;

            TextMeshProUGUI shortName = JujutsuHudAnchor.Text(root, "Name", NameHeight * 0.8f, slot.Accent);
            shortName.alignment = TextAlignmentOptions.Center;
            shortName.text = slot.ShortName;
            RectTransform under = shortName.rectTransform;
            under.anchorMin = new Vector2(0f, 0f);
            under.anchorMax = new Vector2(1f, 0f);
            under.pivot = new Vector2(0.5f, 1f);
            under.sizeDelta = new Vector2(0f, NameHeight);
            under.anchoredPosition = new Vector2(0f, -2f);

            return new View { Slot = slot, Root = root, Icon = icon, Shade = shade, Timer = timer, Label = label };
        }

        private void Draw(View view)
        {
            SetText(view.Label, KeyLabel(view.Slot.Key));
            GenericSkill skill = view.Slot.Skill;
            if (!skill) return;

            // Out of charges: the shade covers what is left of the cooldown and the seconds count down.
            bool charged = skill.stock > 0;
            float interval = skill.finalRechargeInterval;
            view.Shade.fillAmount = charged || interval <= 0f ? 0f : Mathf.Clamp01(skill.cooldownRemaining / interval);
            SetText(view.Timer, charged ? string.Empty : Mathf.CeilToInt(skill.cooldownRemaining).ToString());
            // Charged but refused (the bar cannot pay) reads as greyed out.
            view.Icon.color = skill.IsReady() ? Color.white : Unready;
        }

        // Read every frame, so a key changed in the config shows at once.
        private string KeyLabel(BindKey key)
        {
            switch (key)
            {
                case BindKey.G:
                    return JujutsuConfig.SideSkill2Key != null ? JujutsuConfig.SideSkill2Key.Value.ToString() : string.Empty;
                default:
                    return JujutsuConfig.DomainKey != null ? JujutsuConfig.DomainKey.Value.ToString() : string.Empty;
            }
        }

        private static void SetText(TextMeshProUGUI text, string value)
        {
            if (text.text != value) text.text = value;
        }
    }
}
