/*
 * The film on the screen: a row of 24 cells over the skill icons of the HUD that shows this body,
 * as many lit as the reel holds. Only the peer whose player the body is has such a HUD, so the row
 * is built there alone, once the HUD exists, and taken down with the body or when the HUD looks away.
 */
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal sealed class NaoyaFilmHud : MonoBehaviour
    {
        internal const string GuideId = "naoya.film";
        private const int Cells = NaoyaFilm.MaxFrames;
        private const float CellWidth = 10f;
        private const float CellHeight = 8f;
        private const float CellGap = 3f;
        private const float Width = Cells * CellWidth + (Cells - 1) * CellGap;
        // From the screen's bottom-right corner: clear of the skill icons, over their column.
        private const float RightMargin = 24f;
        private const float AboveSkills = 150f;
        // Half of the HUD's 1920x1080 reference canvas, to place the guide's ghost from the centre.
        private const float HalfWidth = 960f;
        private const float HalfHeight = 540f;
        private const float UnlitAlpha = 0.2f;

        private static bool reportedAnchor;
        private static readonly List<NaoyaFilmHud> built = new List<NaoyaFilmHud>(2);
        private static readonly Color Unlit = new Color(NaoyaLanguage.Colour.r, NaoyaLanguage.Colour.g, NaoyaLanguage.Colour.b, UnlitAlpha);

        private NaoyaFilm film;
        private HUD hud;
        private RectTransform strip;
        private Image[] cells;
        private int lit = -1;

        internal static void RegisterGuide()
        {
            JujutsuGuideTargets.Register(GuideId, target =>
            {
                var hud = For(target);
                return hud ? hud.strip : null;
            }, target =>
            {
                var hud = For(target);
                return hud && hud.film;
            }, GuideGhost.Centre(HalfWidth - RightMargin - Width, AboveSkills - HalfHeight, Width, CellHeight));
        }

        private static NaoyaFilmHud For(HUD target)
        {
            for (var i = built.Count - 1; i >= 0; i--)
            {
                var hud = built[i];
                if (!hud || !hud.strip)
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

        private void Awake()
        {
            film = GetComponent<NaoyaFilm>();
        }

        private void Update()
        {
            if (!film) return;
            if (!strip || !hud || hud.targetBodyObject != gameObject)
            {
                Drop();
                hud = JujutsuHudAnchor.For(gameObject);
                if (!hud) return;
                Build();
                if (!strip) return;
            }

            Draw(film.Frames);
        }

        private void Build()
        {
            var canvas = JujutsuHudAnchor.Container(hud, ref reportedAnchor);
            if (!canvas) return;

            strip = (RectTransform)new GameObject("NaoyaFilmCells", typeof(RectTransform)).transform;
            strip.SetParent(canvas, false);
            strip.anchorMin = new Vector2(1f, 0f);
            strip.anchorMax = new Vector2(1f, 0f);
            strip.pivot = new Vector2(1f, 0f);
            strip.sizeDelta = new Vector2(Width, CellHeight);
            strip.anchoredPosition = new Vector2(-RightMargin, AboveSkills);

            cells = new Image[Cells];
            for (var i = 0; i < Cells; i++)
            {
                var cell = (RectTransform)new GameObject("Cell" + i.ToString(CultureInfo.InvariantCulture), typeof(RectTransform)).transform;
                cell.SetParent(strip, false);
                cell.anchorMin = new Vector2(0f, 0.5f);
                cell.anchorMax = new Vector2(0f, 0.5f);
                cell.pivot = new Vector2(0f, 0.5f);
                cell.sizeDelta = new Vector2(CellWidth, CellHeight);
                cell.anchoredPosition = new Vector2(i * (CellWidth + CellGap), 0f);
                cells[i] = JujutsuHudAnchor.Fill(cell, "Light", Unlit, 0f);
            }

            lit = -1;
            built.RemoveAll(old => !old);
            built.Add(this);
            Plugin.Log.LogInfo("film cells: built count=" + Cells);
        }

        // Repaints only when the count moved.
        private void Draw(int frames)
        {
            if (frames == lit) return;
            lit = frames;
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i].color = i < frames ? NaoyaLanguage.Colour : Unlit;
            }
        }

        private void Drop()
        {
            if (strip) Destroy(strip.gameObject);
            strip = null;
            cells = null;
            hud = null;
            built.Remove(this);
        }

        private void OnDisable()
        {
            Drop();
        }
    }
}
