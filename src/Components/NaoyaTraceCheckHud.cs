/*
 * Builds, for each HUD, a centred overlay with one large key cap, a row of smaller lookahead caps
 * and a caption, by hooking HUD Awake once. Each frame the overlay finds the NaoyaTraceCheck on
 * the HUD's target body and is visible only while that check is showing. While visible it draws
 * the current key with a colour and scale pop, dims the queued keys by depth, and writes a chain,
 * step and film caption. Key labels come from the player's bindings, shortened and measured so
 * long names shrink to fit a cap. A static list of built overlays lets guide callbacks find the
 * overlay for a given HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal sealed class NaoyaTraceCheckHud : MonoBehaviour
    {
        private const float LiftAboveCentre = 104f;
        private const float CapSize = 74f;
        private const float SmallCapSize = 40f;
        private const float LetterShare = 0.72f;
        private const float NamePad = 0.12f;
        private const float MeasureAt = 100f;
        private const float SmallCapStep = 48f;
        private const float Width = 288f;
        private const float Height = 170f;
        internal const string GuideId = "naoya.trace";
        private const float PopScale = 1.22f;
        private const float PopSeconds = 0.1f;

        /// <summary>
        /// Set on the first Initialize so later calls return early, which keeps the Awake handler
        /// from being added twice and building two overlays per HUD.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Shared by every Build and passed by reference to the anchor lookup.
        /// </summary>
        private static bool reportedAnchor;
        private HUD hud;
        private CanvasGroup group;
        private Cap current;
        private Cap[] upcoming;
        private TextMeshProUGUI caption;
        /// <summary>
        /// Holds the previous frame's visibility, so key labels are reread when display starts
        /// again.
        /// </summary>
        private bool wasShowing;

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }

            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        /// <summary>
        /// The first callback resolves a HUD to its overlay's rect, or null. The second reports the
        /// overlay as visible only while its alpha is above zero.
        /// </summary>
        internal static void RegisterGuide()
        {
            JujutsuGuideTargets.Register(GuideId, target =>
            {
                var hud = For(target);
                return hud ? (RectTransform)hud.transform : null;
            }, target =>
            {
                var hud = For(target);
                return hud && hud.group && hud.group.alpha > 0f;
            }, GuideGhost.Centre(-144f, 19f, Width, Height));
        }

        private static NaoyaTraceCheckHud For(HUD target)
        {
            // Walks backwards so RemoveAt does not skip entries. Destroyed overlays are pruned
            // during the search.
            for (var i = built.Count - 1; i >= 0; i--)
            {
                var hud = built[i];
                if (!hud)
                {
                    built.RemoveAt(i);
                }
                else if (target && hud.hud == target)
                {
                    return hud;
                }
            }

            return null;
        }

        private sealed class Cap
        {
            internal RectTransform Rect;
            internal Image Border;
            internal Image Plate;
            internal TextMeshProUGUI Letter;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            // Runs the HUD's own Awake first. A failed build is logged instead of thrown, so the
            // HUD still starts.
            original(self);
            if (!self)
            {
                return;
            }
            try
            {
                Build(self);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("trace letters: build failed ex=" + ex);
            }
        }

        private static void Build(HUD hud)
        {
            var canvas = JujutsuHudAnchor.Container(hud, ref reportedAnchor);
            // With no container, no overlay is built for this HUD.
            if (!canvas)
            {
                return;
            }

            var rootObject = new GameObject("NaoyaTraceKeys", typeof(RectTransform), typeof(CanvasGroup));
            var root = (RectTransform)rootObject.transform;
            root.SetParent(canvas, false);
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(Width, Height);
            root.anchoredPosition = new Vector2(0f, LiftAboveCentre);

            var hudRoot = rootObject.AddComponent<NaoyaTraceCheckHud>();
            hudRoot.hud = hud;
            // Destroyed overlays are pruned before the new one is added, so the static list does
            // not keep dead entries.
            built.RemoveAll(old => !old);
            built.Add(hudRoot);
            hudRoot.group = rootObject.GetComponent<CanvasGroup>();
            // The overlay never takes clicks and starts hidden until Update sees a showing check.
            hudRoot.group.blocksRaycasts = false;
            hudRoot.group.interactable = false;
            hudRoot.group.alpha = 0f;

            // MakeCap takes y before x. The current cap sits 40 units above the root's centre,
            // because SmallCapSize is passed as y.
            hudRoot.current = MakeCap(root, "Key", CapSize, SmallCapSize, 0f, 2f);
            hudRoot.upcoming = new Cap[NaoyaTraceCheck.Lookahead];
            // Upcoming caps sit 22 units below centre, 48 apart, starting at x -48. With three
            // lookahead caps that gives x = -48, 0 and 48.
            var start = -SmallCapStep;
            for (var i = 0; i < hudRoot.upcoming.Length; i++)
            {
                hudRoot.upcoming[i] = MakeCap(root, "Next" + (i + 1).ToString(CultureInfo.InvariantCulture), SmallCapSize, -22f, start + SmallCapStep * i, 1.5f);
            }

            hudRoot.caption = JujutsuHudAnchor.Text(root, "Caption", 13f, NaoyaLanguage.Colour);
            hudRoot.caption.alignment = TextAlignmentOptions.Center;
            var captionRect = hudRoot.caption.rectTransform;
            captionRect.anchorMin = new Vector2(0.5f, 0.5f);
            captionRect.anchorMax = new Vector2(0.5f, 0.5f);
            captionRect.pivot = new Vector2(0.5f, 1f);
            captionRect.sizeDelta = new Vector2(Width, 18f);
            captionRect.anchoredPosition = new Vector2(0f, -50f);
            Plugin.Log.LogInfo("trace letters: built lookahead=" + NaoyaTraceCheck.Lookahead);
        }

        private static Cap MakeCap(RectTransform parent, string name, float size, float y, float x, float border)
        {
            var rectObject = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)rectObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(x, y);
            var cap = new Cap
            {
                Rect = rect,
                Border = JujutsuHudAnchor.Fill(rect, "Border", new Color(NaoyaLanguage.Colour.r, NaoyaLanguage.Colour.g, NaoyaLanguage.Colour.b, 0.55f), border),
                Plate = JujutsuHudAnchor.Fill(rect, "Plate", PlateColour, 0f),
                Letter = JujutsuHudAnchor.Text(rect, "Letter", size * LetterShare, Waiting)
            };
            cap.Letter.alignment = TextAlignmentOptions.Center;
            cap.Letter.fontStyle = FontStyles.Bold;
            return cap;
        }

        private void Update()
        {
            var owner = hud ? hud.targetBodyObject : null;
            var check = owner ? owner.GetComponent<NaoyaTraceCheck>() : null;
            var showing = check && check.Showing;
            var wanted = showing ? 1f : 0f;
            // Alpha is written only when it differs from the wanted value.
            if (group.alpha != wanted)
            {
                group.alpha = wanted;
            }

            if (!showing)
            {
                wasShowing = false;
                return;
            }

            // Labels are reread when display begins or after a binding change has marked them
            // stale.
            if (!wasShowing || keysStale)
            {
                ReadKeys();
            }

            wasShowing = true;
            DrawCurrent(check);
            DrawQueue(check);

            var film = owner ? owner.GetComponent<NaoyaFilm>() : null;
            // The film count comes from NaoyaFilm when the body has one, and otherwise from the
            // check's own Frames.
            caption.text = "×" + check.Chain + "   ·   " + check.Step.ToString("0.0") + " M   ·   FILM " + (film ? film.Frames : check.Frames) + " / " + NaoyaFilm.MaxFrames;
        }

        private void DrawCurrent(NaoyaTraceCheck check)
        {
            Print(current, check.Key, CapSize);
            // A wrong answer wins and shows red. For PopSeconds after a key appears it shows the
            // accent colour, then white.
            var colour = check.Wrong ? Missed
                : check.Age < PopSeconds ? NaoyaLanguage.Colour
                : Waiting;
            current.Letter.color = colour;
            // While asking, the letter fades with the time left, from 1 down to 0.4. For example,
            // Left 0.5 gives 0.7, and the border alpha becomes 0.2 + 0.5 × 0.7 = 0.55.
            var fade = check.Asking ? Mathf.Lerp(0.4f, 1f, check.Left) : 1f;
            current.Letter.alpha = fade;
            Tint(current.Border, check.Wrong ? Missed : NaoyaLanguage.Colour, 0.2f + 0.5f * fade);
            Tint(current.Plate, PlateColour, PlateColour.a);
            // The cap shrinks from 1.22× to 1× over 0.1 s. An Age of 0.05 gives 1.11.
            var scale = check.Asking ? Mathf.Lerp(PopScale, 1f, Mathf.Clamp01(check.Age / PopSeconds)) : 1f;
            current.Rect.localScale = new Vector3(scale, scale, 1f);
        }

        private void DrawQueue(NaoyaTraceCheck check)
        {
            for (var i = 0; i < upcoming.Length; i++)
            {
                var key = check.Ahead(i);
                // A None result means the queue is shorter than this slot, so the cap is hidden.
                var show = key != NaoyaTraceCheck.Way.None;
                if (upcoming[i].Rect.gameObject.activeSelf != show)
                {
                    upcoming[i].Rect.gameObject.SetActive(show);
                }

                if (!show)
                {
                    continue;
                }

                // Later slots fade. Depth is 1, 0.78 and 0.56 for slots 0 to 2, so letter alpha is
                // 0.55, about 0.43 and about 0.31.
                var depth = 1f - i * 0.22f;
                Print(upcoming[i], key, SmallCapSize);
                upcoming[i].Letter.color = Waiting;
                upcoming[i].Letter.alpha = 0.55f * depth;
                Tint(upcoming[i].Border, NaoyaLanguage.Colour, 0.30f * depth);
                Tint(upcoming[i].Plate, PlateColour, PlateColour.a * 0.7f * depth);
            }
        }

        private static void Tint(Image image, Color colour, float alpha)
        {
            image.color = new Color(colour.r, colour.g, colour.b, alpha);
        }

        private void Print(Cap cap, NaoyaTraceCheck.Way way, float capSize)
        {
            var index = (int)way;
            // Slot 0 or an out-of-range value prints empty text with the default size.
            var valid = index > 0 && index < keyText.Length;
            var text = valid ? keyText[index] : string.Empty;
            if (cap.Letter.text != text)
            {
                cap.Letter.text = text;
            }

            var size = capSize * LetterShare;
            var width = valid ? keyWidth[index] : 0f;
            if (width > 0f)
            {
                // A measured label is capped so its width fits inside the cap, less 12% padding on
                // each side. For a 74 cap and width 2.0 per unit: min(53.28, 74 × 0.76 / 2 =
                // 28.12) = 28.12.
                size = Mathf.Min(size, capSize * (1f - NamePad * 2f) / width);
            }

            if (cap.Letter.fontSize != size)
            {
                cap.Letter.fontSize = size;
            }
        }

        private void ReadKeys()
        {
            // Cleared before reading, so a binding change during the reads marks the labels stale
            // again.
            keysStale = false;
            Learn(NaoyaTraceCheck.Way.Up, GuideKey.MoveUp, "W");
            Learn(NaoyaTraceCheck.Way.Left, GuideKey.MoveLeft, "A");
            Learn(NaoyaTraceCheck.Way.Down, GuideKey.MoveDown, "S");
            Learn(NaoyaTraceCheck.Way.Right, GuideKey.MoveRight, "D");
        }

        private void Learn(NaoyaTraceCheck.Way way, GuideKey key, string usual)
        {
            var symbol = Short(GuideText.Label(hud, key));
            // An unbound or unlabelled key falls back to the usual letter.
            if (string.IsNullOrEmpty(symbol))
            {
                symbol = usual;
            }

            keyText[(int)way] = symbol;
            // Single-character labels get width 0 and keep the plain LetterShare size.
            keyWidth[(int)way] = symbol.Length > 1 ? Measure(symbol) : 0f;
        }

        // "Up Arrow" -> "Up", "Keypad 7" -> "Num 7".
        private static string Short(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return label;
            }

            const string suffix = " Arrow";
            if (label.Length > suffix.Length && label.EndsWith(suffix, StringComparison.Ordinal))
            {
                return label.Substring(0, label.Length - suffix.Length);
            }

            const string pad = "Keypad ";
            return label.StartsWith(pad, StringComparison.Ordinal)
                ? "Num " + label.Substring(pad.Length)
                : label;
        }

        // Width of the text per unit of font size, measured at MeasureAt.
        private float Measure(string text)
        {
            // Measures with the current cap's text component and restores its font size
            // afterwards. Before that cap exists, the result is 0, which means no shrinking.
            var letter = current != null ? current.Letter : null;
            if (!letter)
            {
                return 0f;
            }

            var before = letter.fontSize;
            letter.fontSize = MeasureAt;
            var width = letter.GetPreferredValues(text).x;
            letter.fontSize = before;
            // Preferred width is divided by the measuring size. For example, 180 at size 100 gives
            // 1.8 per unit of font size.
            return width > 0f ? width / MeasureAt : 0f;
        }

        private void OnEnable()
        {
            InputBindingDisplayController.onBindingsChanged += BindingsChanged;
            // Marking labels stale on enable picks up any rebind made while the overlay was
            // disabled.
            keysStale = true;
        }

        private void OnDisable()
        {
            InputBindingDisplayController.onBindingsChanged -= BindingsChanged;
        }

        private void OnDestroy()
        {
            // Unsubscribes here as well, so the static event does not hold a destroyed overlay.
            InputBindingDisplayController.onBindingsChanged -= BindingsChanged;
        }

        private void BindingsChanged()
        {
            keysStale = true;
        }

        /// <summary>
        /// Indexed by the numeric Way value. Slot 0 is never printed, and slots 1 to 4 start as W,
        /// A, S, D.
        /// </summary>
        private readonly string[] keyText = { string.Empty, "W", "A", "S", "D" };
        /// <summary>
        /// Width per unit of font size for each slot. Zero means no shrinking.
        /// </summary>
        private readonly float[] keyWidth = new float[5];
        private bool keysStale = true;
        private static readonly Color Waiting = Color.white;
        private static readonly Color Missed = new Color(1f, 0.35f, 0.3f, 1f);
        private static readonly Color PlateColour = new Color(0.02f, 0.05f, 0.06f, 0.86f);
        /// <summary>
        /// Shared by all HUDs, so the guide callbacks can map any HUD to its overlay.
        /// </summary>
        private static readonly List<NaoyaTraceCheckHud> built = new List<NaoyaTraceCheckHud>(2);
    }
}
