/*
 * The shared hit effects: impacts, blasts, slashes, motes, debris and the hit-stop. Every effect is
 * made of plates, short-lived GameObjects with a tinted quad that drift, grow and fade and are
 * destroyed when their time is up. Each peer draws its own; nothing reads them back.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    // One short-lived part of an effect. Anything that ends in a fade hands its object to one: the
    // material of its first renderer fades (children sharing it fade along), then the object goes.
    internal sealed class JujutsuFxPiece : MonoBehaviour
    {
        internal Vector3 Velocity;
        internal float Gravity;
        // Scale gained each second, as a share of the starting scale.
        internal float Growth;
        internal float Life = 0.3f;
        internal Color Colour = Color.white;

        private float age;
        private Vector3 startScale;
        private Material material;

        internal void Begin()
        {
            startScale = transform.localScale;
            var renderer = GetComponentInChildren<MeshRenderer>();
            if (renderer) material = renderer.sharedMaterial;
            Tint(1f);
            Destroy(gameObject, Life);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            Velocity += Vector3.down * (Gravity * dt);
            transform.position += Velocity * dt;
            if (Growth != 0f) transform.localScale = startScale * (1f + Growth * age);
            Tint(1f - Mathf.Clamp01(age / Life));
        }

        private void Tint(float share)
        {
            if (material) material.color = new Color(Colour.r, Colour.g, Colour.b, Colour.a * share);
        }

        // The faded material is the piece's to end.
        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }

    internal static class JujutsuFx
    {
        // Takes vertex colour and alpha and draws both faces, so a plate reads from any side.
        internal const string ShaderName = "Sprites/Default";
        // Plates and glass draw after the opaque world.
        private const int TransparentQueue = 3000;
        // Effects draw from their own sequence, so the motes a frame shows never move a gameplay roll.
        private static readonly System.Random dice = new System.Random(24);
        private static Mesh quad;

        internal static Material Tinted(Color colour)
        {
            return new Material(Shader.Find(ShaderName)) { name = "matJujutsuFx", color = colour, renderQueue = TransparentQueue };
        }

        // A unit quad in the XY plane, facing +z, centred on its origin.
        internal static Mesh Quad
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "JujutsuFxQuad" };
                quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                quad.RecalculateNormals();
                quad.RecalculateBounds();
                return quad;
            }
        }

        // A plate facing `facing`, `scale` x wide and y tall.
        internal static JujutsuFxPiece Plate(string name, Vector3 at, Quaternion facing, Vector3 scale, Color colour, float life)
        {
            var plate = new GameObject(name);
            plate.transform.position = at;
            plate.transform.rotation = facing;
            plate.transform.localScale = scale;
            Show(plate, Quad, Tinted(colour));
            return FadeOut(plate, colour, life);
        }

        // Draws `mesh` on the object in `material`, casting no shadow.
        internal static void Show(GameObject owner, Mesh mesh, Material material)
        {
            owner.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = owner.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        // A disc of `radius` round `at`, across `axis`: a shock front when it grows.
        internal static JujutsuFxPiece Ring(string name, Vector3 at, Vector3 axis, float radius, Color colour, float life)
        {
            var faint = new Color(colour.r, colour.g, colour.b, colour.a * 0.5f);
            return Plate(name, at, Quaternion.LookRotation(Safe(axis, Vector3.up)), Vector3.one * radius * 2f, faint, life);
        }

        // Fades an object that stands already over `life`, then destroys it.
        internal static JujutsuFxPiece FadeOut(GameObject owner, Color colour, float life)
        {
            var piece = owner.AddComponent<JujutsuFxPiece>();
            piece.Colour = colour;
            piece.Life = Mathf.Max(0.02f, life);
            piece.Begin();
            return piece;
        }

        internal static float Range(float min, float max)
        {
            return min + (float)dice.NextDouble() * (max - min);
        }

        internal static Vector3 OnSphere()
        {
            Vector3 point;
            do point = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            while (point.sqrMagnitude > 1f || point.sqrMagnitude < 0.0001f);
            return point.normalized;
        }

        internal static Vector3 InSphere() => OnSphere() * Range(0f, 1f);

        // A direction that is never zero: the fallback stands in for a degenerate one.
        internal static Vector3 Safe(Vector3 direction, Vector3 fallback)
        {
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : fallback;
        }
    }

    internal static class JujutsuFxScale
    {
        // A blow of this coefficient draws at weight 1; the weight follows the square root, so a
        // finisher reads heavier without drowning the screen.
        private const float ReferenceCoefficient = 4f;

        internal static float Weight(float coefficient)
        {
            return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, coefficient) / ReferenceCoefficient), 0.5f, 2.5f);
        }

        // Metres measured on a model of scale 1, grown with the body's model.
        internal static float Of(CharacterBody body, float metres)
        {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            return model ? metres * Mathf.Abs(model.localScale.x) : metres;
        }
    }

    internal static class JujutsuImpact
    {
        // How long a weight-1 effect lasts; heavier ones linger in proportion.
        private const float BaseLife = 0.22f;
        // A weight-1 slash is this wide.
        private const float CutWidth = 0.12f;

        // A blow at `at` along `direction`: a flash facing it, crossed planes along it, a spreading ring.
        internal static void Strike(Vector3 at, Vector3 direction, Color colour, float size, float weight, bool planes, bool rings)
        {
            var along = JujutsuFx.Safe(direction, Vector3.forward);
            float life = BaseLife * weight;
            Flash("JujutsuStrike", at, along, colour, size, life);
            if (planes) Planes(at, along, colour, size, life);
            if (rings) JujutsuFx.Ring("JujutsuStrikeRing", at, along, size * 0.4f, colour, life).Growth = 2.5f;
        }

        // A blast round `at`: a flash, upright planes, rings flat on the ground.
        internal static void Detonate(Vector3 at, Color colour, float size, float weight, bool planes, bool rings)
        {
            float life = BaseLife * weight * 1.5f;
            Flash("JujutsuBlast", at, Vector3.up, colour, size, life);
            if (planes) Planes(at, Vector3.up, colour, size, life);
            if (!rings) return;
            JujutsuFx.Ring("JujutsuBlastRing", at, Vector3.up, size * 0.5f, colour, life).Growth = 2f;
            JujutsuFx.Ring("JujutsuBlastRing", at, Vector3.up, size * 0.25f, colour, life * 0.7f).Growth = 3f;
        }

        // A slash: a strip `length` long from `from` along `span`, widening with the weight.
        internal static void Cut(Vector3 from, Vector3 span, Color colour, float length, float weight)
        {
            var along = JujutsuFx.Safe(span, Vector3.forward);
            var side = JujutsuFx.Safe(Vector3.Cross(along, Vector3.up), Vector3.right);
            JujutsuFx.Plate("JujutsuCut", from + along * (length * 0.5f), Quaternion.LookRotation(side, along),
                new Vector3(CutWidth * weight, length, 1f), colour, BaseLife * weight * 1.5f);
        }

        private static void Flash(string name, Vector3 at, Vector3 facing, Color colour, float size, float life)
        {
            var bright = new Color(colour.r, colour.g, colour.b, 0.85f);
            JujutsuFx.Plate(name, at, Quaternion.LookRotation(facing), Vector3.one * size * 0.5f, bright, life).Growth = 1.5f;
        }

        // Two planes crossed on the axis, each as long as the effect.
        private static void Planes(Vector3 at, Vector3 axis, Color colour, float size, float life)
        {
            var faint = new Color(colour.r, colour.g, colour.b, 0.45f);
            var side = JujutsuFx.Safe(Vector3.Cross(axis, Vector3.up), Vector3.right);
            foreach (var normal in new[] { side, Vector3.Cross(axis, side).normalized })
                JujutsuFx.Plate("JujutsuPlane", at, Quaternion.LookRotation(normal, axis), new Vector3(size * 0.3f, size, 1f),
                    faint, life).Growth = 0.8f;
        }
    }

    internal enum JujutsuMoteKind
    {
        Spark,
        Directed,
        Impact,
        Pulse,
        Flare,
        Rush,
    }

    internal static class JujutsuMotes
    {
        // Motes are this share of the burst's size across, and cross the burst's size in their life.
        private const float MoteShare = 0.08f;
        private const float MoteLife = 0.35f;
        // The most motes one burst draws, whatever the caller asks.
        private const int MostMotes = 32;

        internal static void Burst(Vector3 at, Vector3 direction, Color colour, float size, JujutsuMoteKind kind, int count)
        {
            var along = JujutsuFx.Safe(direction, Vector3.up);
            int motes = Mathf.Clamp(count, 0, MostMotes);
            for (int i = 0; i < motes; i++)
            {
                var heading = Heading(kind, along, i, motes);
                var mote = JujutsuFx.Plate("JujutsuMote", at, Quaternion.LookRotation(heading),
                    Vector3.one * size * MoteShare, colour, MoteLife * JujutsuFx.Range(0.7f, 1.1f));
                mote.Velocity = heading * (size / MoteLife * JujutsuFx.Range(0.6f, 1.2f));
                mote.Gravity = kind == JujutsuMoteKind.Impact ? 9f : 0f;
            }
        }

        // The kinds differ only in how their motes spread.
        private static Vector3 Heading(JujutsuMoteKind kind, Vector3 along, int index, int count)
        {
            switch (kind)
            {
                case JujutsuMoteKind.Directed:
                    return (along + JujutsuFx.InSphere() * 0.35f).normalized;
                case JujutsuMoteKind.Impact:
                    var away = JujutsuFx.OnSphere();
                    return Vector3.Dot(away, along) < 0f ? -away : away;
                case JujutsuMoteKind.Pulse:
                    // Evenly round the plane across the direction, like a shock front.
                    var side = Vector3.Cross(along, Mathf.Abs(along.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    return Quaternion.AngleAxis(index * 360f / count, along) * side;
                case JujutsuMoteKind.Flare:
                    return ((index % 2 == 0 ? along : -along) + JujutsuFx.InSphere() * 0.2f).normalized;
                case JujutsuMoteKind.Rush:
                    return (along * 0.4f + JujutsuFx.InSphere() * 0.25f).normalized;
                default:
                    return JujutsuFx.OnSphere();
            }
        }
    }

    internal static class JujutsuFxDebris
    {
        // Debris flies for this long; a full-speed piece covers the spread in that time.
        private const float FlightSeconds = 0.7f;
        private const float PieceShare = 0.12f;
        private const float Gravity = 20f;

        // Pieces thrown from `at` toward `direction` over `spread` metres; `slowest` and `fastest`
        // bound each piece's speed as a share of the full throw.
        internal static void Throw(Vector3 at, Vector3 direction, Color colour, float spread, int count, float slowest, float fastest)
        {
            var along = JujutsuFx.Safe(direction, Vector3.up);
            float full = spread / FlightSeconds;
            for (int i = 0; i < count; i++)
            {
                var piece = JujutsuFx.Plate("JujutsuDebris", at + JujutsuFx.InSphere() * spread * 0.2f,
                    Quaternion.LookRotation(JujutsuFx.OnSphere()), Vector3.one * spread * PieceShare * JujutsuFx.Range(0.5f, 1f),
                    colour, FlightSeconds);
                var heading = (along + JujutsuFx.InSphere() * 0.8f).normalized;
                piece.Velocity = heading * full * JujutsuFx.Range(slowest, fastest) + along * full * 0.5f;
                piece.Gravity = Gravity;
            }
        }
    }

    internal static class JujutsuFxHitStop
    {
        // A brief stop of the body's pose; `shake` trembles the model while it holds.
        internal static void Hold(CharacterBody body, float seconds, bool shake = true)
        {
            GojoModelAnimator.Find(body)?.Hold(seconds, shake);
        }
    }
}
