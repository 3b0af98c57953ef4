/*
 * Naoya's glass on bodies: the startup check of its shader, the case a sealed body stands in, the
 * afterimages his Trace leaves, and the curse's drawn figure. All of it is local: every peer that
 * is told to stand a case stands its own, and nothing here changes gameplay.
 */
using System;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    internal static class NaoyaGlass
    {
        // The bright line where two sheets of glass meet: what a broken seal throws.
        internal static Color Seam { get; } = new Color(0.93f, 0.9f, 1f, 0.85f);

        // Glass is drawn in JujutsuFx's tinted material; a missing shader fails the step here, not at
        // the first blow.
        internal static void Initialize()
        {
            var shader = Shader.Find(JujutsuFx.ShaderName);
            if (!shader) throw new InvalidOperationException("Shader " + JujutsuFx.ShaderName + " was not found; no glass can be drawn.");
            Plugin.Log?.LogInfo($"glass: ready shader={JujutsuFx.ShaderName}");
        }
    }

    internal static class NaoyaGlassCase
    {
        // A body's case is a child of the body, so it follows the body and goes with it.
        internal static void Stand(CharacterBody body, Vector3 facing, float seconds, Color? tint = null)
        {
            if (!body || seconds <= 0f) return;
            Of(body)?.Remove();
            NaoyaCaseGlass.Build(body, facing, seconds, tint ?? NaoyaLanguage.Colour);
        }

        internal static void Break(CharacterBody body)
        {
            Of(body)?.Shatter();
        }

        // The case standing on the body, or null.
        internal static NaoyaCaseGlass Of(CharacterBody body)
        {
            if (!body) return null;
            foreach (var glass in body.GetComponentsInChildren<NaoyaCaseGlass>())
                if (glass && !glass.Spent) return glass;
            return null;
        }
    }

    internal sealed class NaoyaCaseGlass : MonoBehaviour
    {
        // The walls stand this far off the body, past its radius.
        private const float Standoff = 0.3f;
        // Room above the head; and no case is shorter than a person.
        private const float Headroom = 0.5f;
        private const float LeastHeight = 1.8f;
        private const float Opacity = 0.35f;
        private const float FadeSeconds = 0.3f;
        private const int ShardCount = 10;

        private float seconds;
        private float age;
        private float radius;
        private float height;
        private Material material;

        internal Color Colour { get; private set; }
        internal bool Spent { get; private set; }

        internal static NaoyaCaseGlass Build(CharacterBody body, Vector3 facing, float seconds, Color colour)
        {
            var flat = Vector3.ProjectOnPlane(facing, Vector3.up);
            var root = new GameObject("NaoyaGlassCase");
            root.transform.SetParent(body.transform, false);
            root.transform.position = body.footPosition;
            root.transform.rotation = Quaternion.LookRotation(JujutsuFx.Safe(flat, Vector3.forward));

            var glass = root.AddComponent<NaoyaCaseGlass>();
            glass.Colour = colour;
            glass.seconds = seconds;
            glass.radius = body.radius + Standoff;
            glass.height = Mathf.Max(LeastHeight, (body.corePosition.y - body.footPosition.y) * 2f + Headroom);
            glass.material = JujutsuFx.Tinted(glass.Glass);
            glass.Walls();
            return glass;
        }

        // Four walls round the body and a lid, each a quad facing out.
        private void Walls()
        {
            for (int side = 0; side < 4; side++)
            {
                var outward = Quaternion.Euler(0f, side * 90f, 0f) * Vector3.forward;
                Wall(outward * radius + Vector3.up * (height * 0.5f), Quaternion.LookRotation(outward),
                    new Vector3(radius * 2f, height, 1f));
            }
            Wall(Vector3.up * height, Quaternion.LookRotation(Vector3.up), new Vector3(radius * 2f, radius * 2f, 1f));
        }

        private void Wall(Vector3 localPosition, Quaternion localRotation, Vector3 scale)
        {
            var wall = new GameObject("NaoyaGlassWall");
            wall.transform.SetParent(transform, false);
            wall.transform.localPosition = localPosition;
            wall.transform.localRotation = localRotation;
            wall.transform.localScale = scale;
            JujutsuFx.Show(wall, JujutsuFx.Quad, material);
        }

        // Breaks now: the glass flies off the body and the case is gone.
        internal void Shatter()
        {
            if (Spent) return;
            Spent = true;
            var centre = transform.position + Vector3.up * (height * 0.5f);
            JujutsuFxDebris.Throw(centre, Vector3.up, Glass, radius * 2f, ShardCount, 0.4f, 1f);
            Destroy(gameObject);
        }

        // Taken down without a break, for a case that replaces it.
        internal void Remove()
        {
            if (Spent) return;
            Spent = true;
            Destroy(gameObject);
        }

        // Its time up and never broken, the case clears away quietly.
        private void Update()
        {
            age += Time.deltaTime;
            if (Spent || age < seconds) return;
            Spent = true;
            JujutsuFx.FadeOut(gameObject, Glass, FadeSeconds);
        }

        private Color Glass => new Color(Colour.r, Colour.g, Colour.b, Opacity);

        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }

    internal static class NaoyaGhosts
    {
        private const float Seconds = 0.3f;
        private const float Opacity = 0.45f;
        // The afterimage is a plain figure this wide and at least this tall.
        private const float FigureWidth = 0.8f;
        private const float LeastHeight = 1.6f;

        // An afterimage where the body stands now, facing as its model faces, fading where it was left.
        internal static void Cast(CharacterBody body, Color colour)
        {
            if (!body) return;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            float height = Mathf.Max(LeastHeight, (body.corePosition.y - body.footPosition.y) * 2f);
            JujutsuFx.Plate("NaoyaGhost", body.footPosition + Vector3.up * (height * 0.5f),
                model ? model.rotation : body.transform.rotation, new Vector3(FigureWidth, height, 1f),
                new Color(colour.r, colour.g, colour.b, Opacity), Seconds);
        }
    }

    // The curse's figure is a drawing: one painted image, stood upright as a card. Without the image
    // the curse keeps the donor's renderers.
    internal static class NaoyaCurseModel
    {
        internal const string File = "naoya-curse-silhouette.png";

        internal static bool Available => JujutsuAssetPaths.Find(File) != null;

        // The card, `height` tall and as wide as the image allows, centred on `parent`; null when the
        // image cannot be read.
        internal static GameObject Draw(Transform parent, float height)
        {
            var image = GojoAssets.LoadPersistentTexture(File, "texNaoyaCurseSilhouette");
            if (!image) return null;

            float width = height * image.width / Mathf.Max(1, image.height);
            var card = new GameObject("NaoyaCurseSilhouette");
            card.transform.SetParent(parent, false);
            card.transform.localScale = new Vector3(width, height, 1f);
            card.AddComponent<MeshFilter>().sharedMesh = JujutsuFx.Quad;
            var renderer = card.AddComponent<MeshRenderer>();
            var material = new Material(Shader.Find(JujutsuFx.ShaderName)) { name = "matNaoyaCurseSilhouette" };
            material.mainTexture = image;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            return card;
        }
    }
}
