/*
 * Naoya's standing panes: flat sheets of glass that a skill lays in the world and breaks. A pane is
 * a GameObject with a NaoyaPane on it; it stands until it is broken (shards fly, it is destroyed),
 * or until its time runs out or its skill closes it (it fades, then is destroyed). Either way it is
 * Spent from that moment. The shards come from the pane's seed, so every peer breaks the same pane
 * the same way.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class NaoyaPanes
    {
        // The corridor's panes span its 3 m width and stand on the floor under the line.
        private const float CorridorHalfWidth = 1.5f;
        private const float CorridorHalfHeight = 1.6f;
        // The blade's panes stand across the stab, a little wider than its 1.9 m reach sideways.
        private const float BladeHalfWidth = 1.1f;
        private const float BladeHalfHeight = 1.4f;
        // Seeds are taken on a quarter-metre grid, so peers that disagree by a hair agree on the seed.
        private const float SeedGrid = 4f;

        internal static NaoyaPane Draw(Vector3 at, Vector3 facing, float halfWidth, float halfHeight, Color colour,
            float seconds, int seed, float fill)
        {
            if (halfWidth <= 0f || halfHeight <= 0f || seconds <= 0f) return null;
            return NaoyaPane.Stand(at, JujutsuFx.Safe(facing, Vector3.forward), halfWidth, halfHeight, colour,
                seconds, seed, Mathf.Clamp01(fill));
        }

        internal static int SeedFrom(Vector3 at)
        {
            unchecked
            {
                int x = Mathf.RoundToInt(at.x * SeedGrid);
                int y = Mathf.RoundToInt(at.y * SeedGrid);
                int z = Mathf.RoundToInt(at.z * SeedGrid);
                return x * 73856093 ^ y * 19349663 ^ z * 83492791;
            }
        }

        // The corridor: pane i stands at arc (i + 0.5) × span / count, facing along the line, so the
        // runner breaks it on crossing that arc. The line runs at the body's core; the panes stand on
        // the floor beneath it.
        internal static void Along(List<NaoyaPane> into, CharacterBody body, Func<float, Vector3> point,
            Func<float, Vector3> tangent, float span, int count, Color colour, float seconds)
        {
            if (into == null || point == null || tangent == null || count <= 0) return;
            float coreHeight = body ? body.corePosition.y - body.footPosition.y : 0f;
            float pitch = span / count;
            for (int i = 0; i < count; i++)
            {
                float arc = (i + 0.5f) * pitch;
                var at = point(arc) + Vector3.up * (CorridorHalfHeight - coreHeight);
                into.Add(Draw(at, tangent(arc), CorridorHalfWidth, CorridorHalfHeight, colour, seconds, SeedFrom(at), 1f));
            }
        }

        // The blade: `count` panes across the stab, in order from `from` out to `length`.
        internal static void Line(List<NaoyaPane> into, CharacterBody body, Vector3 from, Vector3 direction,
            float length, int count, Color colour, float seconds)
        {
            if (into == null || count <= 0) return;
            var heading = JujutsuFx.Safe(direction, Vector3.forward);
            float halfWidth = JujutsuFxScale.Of(body, BladeHalfWidth);
            float halfHeight = JujutsuFxScale.Of(body, BladeHalfHeight);
            float pitch = length / count;
            for (int i = 0; i < count; i++)
            {
                var at = from + heading * ((i + 0.5f) * pitch);
                into.Add(Draw(at, heading, halfWidth, halfHeight, colour, seconds, SeedFrom(at), 1f));
            }
        }

        internal static NaoyaPane At(List<NaoyaPane> panes, int index)
        {
            if (panes == null || index < 0 || index >= panes.Count) return null;
            var pane = panes[index];
            return pane ? pane : null;
        }

        // Ends every pane still standing, broken along `direction` or faded, and empties the list.
        internal static void Close(List<NaoyaPane> panes, Vector3 direction, bool broken)
        {
            if (panes == null) return;
            foreach (var pane in panes)
            {
                if (!pane || pane.Spent) continue;
                if (broken) pane.Break(direction);
                else pane.Fade();
            }
            panes.Clear();
        }
    }

    internal sealed class NaoyaPane : MonoBehaviour
    {
        // A pane at full fill is this opaque; a fence pane at half fill is half that.
        private const float Opacity = 0.4f;
        private const int Shards = 7;
        private const float ShardSeconds = 0.6f;
        private const float ShardGravity = 14f;
        // Shards of a plain break fly at this speed; BreakIn names its own.
        private const float ShardSpeed = 9f;
        private const float FadeSeconds = 0.25f;
        private const float BreakVolume = 0.25f;

        private float halfWidth;
        private float halfHeight;
        private float seconds;
        private int seed;
        private float age;
        private Material material;

        // A break waiting for its moment; negative with none.
        private float breakAt = -1f;
        private Vector3 breakToward;
        private float breakSpeed;

        internal bool Spent { get; private set; }
        internal Color Colour { get; private set; }
        internal float Fill { get; private set; }

        internal static NaoyaPane Stand(Vector3 at, Vector3 facing, float halfWidth, float halfHeight, Color colour,
            float seconds, int seed, float fill)
        {
            var glass = new GameObject("NaoyaPane");
            glass.transform.position = at;
            glass.transform.rotation = Quaternion.LookRotation(facing);
            glass.transform.localScale = new Vector3(halfWidth * 2f, halfHeight * 2f, 1f);

            var pane = glass.AddComponent<NaoyaPane>();
            pane.halfWidth = halfWidth;
            pane.halfHeight = halfHeight;
            pane.seconds = seconds;
            pane.seed = seed;
            pane.Colour = colour;
            pane.Fill = fill;
            pane.material = JujutsuFx.Tinted(pane.Glass);
            JujutsuFx.Show(glass, JujutsuFx.Quad, pane.material);
            return pane;
        }

        // Breaks now, or after `delay`; a pane already spent stays as it is.
        internal void Break(Vector3 direction, float delay = 0f)
        {
            BreakIn(delay, direction, ShardSpeed);
        }

        // Breaks after `delay`, its shards flying along `direction` at `speed`. An earlier break
        // already waiting stands.
        internal void BreakIn(float delay, Vector3 direction, float speed)
        {
            if (Spent) return;
            if (delay <= 0f)
            {
                Shatter(direction, speed);
                return;
            }
            float at = age + delay;
            if (breakAt >= 0f && breakAt <= at) return;
            breakAt = at;
            breakToward = direction;
            breakSpeed = speed;
        }

        // Goes quietly: no shards, a short fade, then gone.
        internal void Fade()
        {
            if (Spent) return;
            Spent = true;
            JujutsuFx.FadeOut(gameObject, Glass, FadeSeconds);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (Spent) return;
            if (breakAt >= 0f && age >= breakAt) Shatter(breakToward, breakSpeed);
            else if (age >= seconds) Fade();
        }

        private void Shatter(Vector3 direction, float speed)
        {
            Spent = true;
            var toward = JujutsuFx.Safe(direction, transform.forward);
            var random = new System.Random(seed);
            var shardColour = Glass;
            for (int i = 0; i < Shards; i++)
            {
                var local = new Vector3(Spread(random) * halfWidth, Spread(random) * halfHeight, 0f);
                var at = transform.position + transform.rotation * local;
                var spin = Quaternion.AngleAxis(Spread(random) * 180f, toward);
                var scale = new Vector3(halfWidth, halfHeight, 1f) * (0.35f + 0.25f * (float)random.NextDouble());
                var shard = JujutsuFx.Plate("NaoyaPaneShard", at, spin * transform.rotation, scale, shardColour, ShardSeconds);
                var scatter = new Vector3(Spread(random), Spread(random), Spread(random)) * 0.3f;
                shard.Velocity = (toward + scatter) * speed * (0.7f + 0.4f * (float)random.NextDouble());
                shard.Gravity = ShardGravity;
            }
            JujutsuGlassSfx.PlayShatter(transform.position, Mathf.Max(halfWidth, halfHeight), BreakVolume);
            Destroy(gameObject);
        }

        private Color Glass => new Color(Colour.r, Colour.g, Colour.b, Opacity * Fill);

        // -1 to 1 from the pane's own sequence.
        private static float Spread(System.Random random)
        {
            return (float)random.NextDouble() * 2f - 1f;
        }

        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
}
