/*
 * The domain's two tells. While the cast winds, the caster's own screen shows the cut-in (a band
 * with the domain's name) and every other peer sees a disc close in round the caster's feet. When the domain opens, its seal stands as a dome for as long as the barrier
 * registered at that centre stands.
 */
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Whose cut-in to show.
    internal enum DomainShots
    {
        Naoya,
    }

    internal static class DomainCutIn
    {
        // The band sits across the middle fifth of the screen.
        private const float BandBottom = 0.4f;
        private const float BandTop = 0.6f;
        private const float BandOpacity = 0.55f;
        private const float TitleSize = 48f;
        // The world tell starts this wide round the caster's feet and closes to a fifth of it.
        private const float TellRadius = 4f;
        // A tell that nobody seals or releases goes this long after its cast should have ended.
        private const float Grace = 1f;

        private static bool reported;

        // The tell for a cast of `seconds`: on the caster's screen when this peer casts it and has a
        // HUD for the body, in the world otherwise.
        internal static DomainCast Announce(CharacterBody body, DomainShots shots, float seconds, bool isAuthority)
        {
            if (!body) return null;
            // Naoya's is the one cut-in there is (DomainShots has no other member).
            string token = NaoyaLanguage.Prefix + "DOMAIN_NAME";
            Color colour = NaoyaLanguage.RoomColour;
            var hud = isAuthority ? JujutsuHudAnchor.For(body.gameObject) : null;
            var container = hud ? JujutsuHudAnchor.Container(hud, ref reported) : null;
            var view = container
                ? Screen(container, Language.GetString(token), colour)
                : World(body, colour, seconds);
            Object.Destroy(view, seconds + Grace);
            return new DomainCast(view);
        }

        private static GameObject Screen(RectTransform container, string title, Color colour)
        {
            var root = (RectTransform)new GameObject("DomainCutIn", typeof(RectTransform)).transform;
            root.SetParent(container, false);
            root.anchorMin = new Vector2(0f, BandBottom);
            root.anchorMax = new Vector2(1f, BandTop);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            JujutsuHudAnchor.Fill(root, "Band", new Color(colour.r, colour.g, colour.b, BandOpacity), 0f);
            var text = JujutsuHudAnchor.Text(root, "Title", TitleSize, Color.white);
            text.text = title;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            return root.gameObject;
        }

        // A disc under the caster that closes on him as the cast runs.
        private static GameObject World(CharacterBody body, Color colour, float seconds)
        {
            var tell = JujutsuFx.Ring("DomainCutIn", body.footPosition + Vector3.up * 0.05f, Vector3.up, TellRadius,
                colour, seconds + Grace);
            tell.Growth = -0.8f / Mathf.Max(0.1f, seconds);
            tell.transform.SetParent(body.transform, true);
            return tell.gameObject;
        }
    }

    // One cast's tell. Seal when the cast completes (it lingers a moment, then goes); Release takes it
    // down at once, and is safe after Seal.
    internal sealed class DomainCast
    {
        // How long a sealed tell lingers.
        private const float SealSeconds = 0.4f;

        internal DomainCast(GameObject view)
        {
            View = view;
        }

        internal GameObject View { get; }
        internal bool Sealed { get; private set; }

        internal void Seal()
        {
            if (Sealed) return;
            Sealed = true;
            if (View) Object.Destroy(View, SealSeconds);
        }

        internal void Release()
        {
            if (View) Object.Destroy(View);
        }
    }

    // How a technique's seal looks.
    internal enum GojoTechniqueStyle
    {
        Naoya,
    }

    internal static class DomainBarrierVisual
    {
        // A barrier counts as this seal's when it was raised within this distance of its centre.
        private const float MatchMetres = 1f;
        private const float Opacity = 0.22f;
        // Latitude bands of the dome.
        private const int Bands = 6;

        private static Mesh dome;

        internal static void SpawnSeal(Vector3 centre, Color colour, float radius, GojoTechniqueStyle style)
        {
            var seal = new GameObject("DomainSeal");
            seal.transform.position = centre;
            seal.transform.localScale = Vector3.zero;
            var tint = new Color(colour.r, colour.g, colour.b, Opacity);
            JujutsuFx.Show(seal, Dome(style), JujutsuFx.Tinted(tint));

            var view = seal.AddComponent<DomainSealView>();
            view.Barrier = Standing(centre);
            view.Radius = radius;
            view.Colour = tint;
            JujutsuFx.Ring("DomainSealRing", centre, Vector3.up, radius, colour, 0.6f);
        }

        // The latest barrier standing at this centre, or null.
        private static DomainBarrier Standing(Vector3 centre)
        {
            var active = DomainBarrier.Active;
            for (int i = active.Count - 1; i >= 0; i--)
                if ((active[i].Centre - centre).sqrMagnitude <= MatchMetres * MatchMetres) return active[i];
            return null;
        }

        // A unit sphere of flat bands and facets. The one style there is, his, is a cell of flat
        // glass: few, broad facets.
        private static Mesh Dome(GojoTechniqueStyle style)
        {
            if (dome) return dome;
            const int facets = 12;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int band = 0; band <= Bands; band++)
            {
                float latitude = Mathf.PI * band / Bands;
                for (int facet = 0; facet <= facets; facet++)
                {
                    float longitude = Mathf.PI * 2f * facet / facets;
                    vertices.Add(new Vector3(Mathf.Sin(latitude) * Mathf.Cos(longitude), Mathf.Cos(latitude),
                        Mathf.Sin(latitude) * Mathf.Sin(longitude)));
                }
            }
            for (int band = 0; band < Bands; band++)
            {
                for (int facet = 0; facet < facets; facet++)
                {
                    int a = band * (facets + 1) + facet, b = a + facets + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            dome = new Mesh { name = "DomainSeal" + style };
            dome.vertices = vertices.ToArray();
            dome.triangles = triangles.ToArray();
            dome.RecalculateNormals();
            dome.RecalculateBounds();
            return dome;
        }
    }

    // Follows the barrier its seal stands for; when that falls, the dome fades.
    internal sealed class DomainSealView : MonoBehaviour
    {
        // The dome rises to full size over this long, and fades over as long when the room falls.
        private const float RiseSeconds = 0.35f;
        private const float FallSeconds = 0.35f;
        // Without a barrier to follow, the dome lasts as long as a palace does.
        private const float FallbackSeconds = NaoyaDomainField.BaseSeconds;

        internal DomainBarrier Barrier;
        internal float Radius;
        internal Color Colour;

        private float age;

        internal bool Falling { get; private set; }

        private void Update()
        {
            if (Falling) return;
            age += Time.deltaTime;
            transform.localScale = Vector3.one * Radius * Mathf.Clamp01(age / RiseSeconds);
            if (Barrier != null ? DomainBarrier.Active.Contains(Barrier) : age < FallbackSeconds) return;
            Falling = true;
            JujutsuFx.FadeOut(gameObject, Colour, FallSeconds);
        }
    }
}
