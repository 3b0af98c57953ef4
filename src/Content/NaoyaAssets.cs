/*
 * Builds Naoya's skill icons and loads his sound clips for the rest of the mod. Initialize asks
 * GojoAssets.LoadIcon for each icon by file name and gives it a fallback callback that paints a
 * 128-pixel plate through Draw and Sample. LoadSounds is a coroutine that fills the sound
 * properties one clip per frame. TryPlayVoice and PlayDomainVoice share nextVoiceAllowedTime, so a
 * domain line pushes back the random chatter until it has finished. TryPlayVoice does nothing
 * until LoadSounds has filled voiceLines.
 */
using RoR2;
using System;
using System.Collections;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // Naoya's skill icons, drawn as square brush plates when no file is found, and his voice lines.
    internal static class NaoyaAssets
    {
        internal static Sprite KickIcon { get; private set; }
        internal static Sprite PalmIcon { get; private set; }
        internal static Sprite ShatterIcon { get; private set; }
        internal static Sprite TraceIcon { get; private set; }
        internal static Sprite CorridorIcon { get; private set; }
        internal static Sprite FramesIcon { get; private set; }
        internal static Sprite DomainIcon { get; private set; }
        internal static Sprite BleedoutIcon { get; private set; }
        internal static Sprite SidestepIcon { get; private set; }
        internal static Sprite FrameIcon { get; private set; }

        internal static GojoAssets.DecodedAttackSound DomainTheme { get; private set; }
        internal static GojoAssets.DecodedAttackSound SpawnVoice { get; private set; }
        // The same words for a lobby with other players in it.
        internal static GojoAssets.DecodedAttackSound TeamSpawnVoice { get; private set; }

        // With more than one connected player the team line is preferred, otherwise the
        // solo line; either falls back to the other when it did not load.
        internal static GojoAssets.DecodedAttackSound PickSpawnVoice()
        {
            // Only entries that are still alive (Unity's implicit bool) and connected are counted.
            // For example, a host plus one disconnected slot gives players = 1, so the solo line
            // is chosen.
            int players = 0;
            var lobby = PlayerCharacterMasterController.instances;
            for (int i = 0; i < lobby.Count; i++)
                if (lobby[i] && lobby[i].isConnected) players++;
            // If neither clip loaded, this returns null.
            return players > 1 ? TeamSpawnVoice ?? SpawnVoice : SpawnVoice ?? TeamSpawnVoice;
        }

        /// <summary>
        /// Icon width and height in pixels. Draw maps each pixel centre from this into the range
        /// -1..1.
        /// </summary>
        private const int Size = 128;

        /// <summary>
        /// Each yield return null spreads the loading over frames, one clip per frame. Being an
        /// iterator, it does nothing unless it is stepped, which the plugin leaves to
        /// JujutsuStartup.Step.
        /// </summary>
        internal static System.Collections.IEnumerator LoadSounds()
        {
            DomainTheme = GojoAssets.LoadSound("naoya-domain-theme.mp3", 1f, "Naoya", 90f);
            yield return null;
            // Every take stays reachable - his domain does not always speak the same line.
            var takes = new System.Collections.Generic.List<GojoAssets.DecodedAttackSound>(2);
            foreach (string file in new[] { "naoya-domain1.wav", "naoya-domain2.wav" })
            {
                var voice = GojoAssets.LoadSound(file, 1f, "Naoya", 0f);
                // Takes that fail to load are dropped, so DomainVoices can end up with fewer than
                // two entries or none.
                if (voice != null) takes.Add(voice);
                yield return null;
            }
            // Until this assignment DomainVoices keeps the empty array from its initializer, so it
            // is never null.
            DomainVoices = takes.ToArray();
            SpawnVoice = GojoAssets.LoadSound("naoya-spawn.mp3", 1f, "Naoya", 0f);
            yield return null;
            TeamSpawnVoice = GojoAssets.LoadSound("naoya-spawn-team.mp3", 1f, "Naoya", 0f);
            yield return null;
            string[] chatter = { "naoya-voice2.mp3", "naoya-voice3.mp3", "naoya-voice4.mp3",
                "naoya-voice5.mp3", "naoya-voice6.mp3" };
            // Unlike the domain takes, chatter that fails to load stays in the array as a null
            // entry. TryPlayVoice checks the picked line for null after PickVoice.
            var lines = new GojoAssets.DecodedAttackSound[chatter.Length];
            for (int i = 0; i < chatter.Length; i++)
            {
                lines[i] = GojoAssets.LoadSound(chatter[i], 1f, "Naoya", 0f);
                yield return null;
            }
            // Assigned in one step at the end, so TryPlayVoice sees either no lines or the
            // complete array, never a half-filled one.
            voiceLines = lines;
        }

        private static GojoAssets.DecodedAttackSound[] voiceLines;
        internal static GojoAssets.DecodedAttackSound[] DomainVoices { get; private set; } = Array.Empty<GojoAssets.DecodedAttackSound>();
        // Shared across every caller - this is one voice, not one per listener.
        private const float VoiceInterval = 30f;
        /// <summary>
        /// Starts far in the past so the first chatter call is not held back by the interval.
        /// </summary>
        private static float nextVoiceAllowedTime = -1000f;

        // Only sometimes speaks, weighted by the caller, and never inside the shared interval.
        internal static void TryPlayVoice(Vector3 position, float weight)
        {
            if (voiceLines == null || voiceLines.Length == 0) return;
            // realtimeSinceStartup ignores Time.timeScale, so the 30-second gap lasts the same
            // under slow motion.
            if (Time.realtimeSinceStartup < nextVoiceAllowedTime) return;
            // Random.value lies in 0..1, so a weight of 0.25 lets about a quarter of calls
            // through. A weight of 1 or more always passes, and 0 or less almost never does.
            if (UnityEngine.Random.value > Mathf.Clamp01(weight)) return;
            var line = GojoAssets.PickVoice(voiceLines);
            if (line == null) return;
            GojoAssets.PlayAttackSound(line, position, 1f, 0f, "Naoya", true, false, null);
            // The gap starts only after a line has actually played. Rejected calls and null picks
            // leave the gate open for the next call.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + VoiceInterval;
        }

        internal static void PlayDomainVoice(Vector3 position)
        {
            // Chatter waits until the domain line has finished.
            var line = GojoAssets.PickVoice(DomainVoices);
            // If DomainVoices is empty or the pick is null, nothing plays and the gate is left as
            // it was. Domain lines themselves do not check the gate.
            if (line == null) return;
            GojoAssets.PlayAttackSound(line, position, 1f, 0f, "Naoya", false, false, true);
            // Max keeps any later deadline that is already set. For example, a 4-second take
            // played at time 100 moves the gate to 104.5, unless chatter had already pushed it
            // past that point.
            nextVoiceAllowedTime = Mathf.Max(nextVoiceAllowedTime,
                Time.realtimeSinceStartup + line.Duration + 0.5f);
        }

        /// <summary>
        /// One entry per icon. Sample switches on this value to choose which figure to paint.
        /// </summary>
        private enum Shape
        {
            Kick,
            Palm,
            Shatter,
            Trace,
            Corridor,
            Frames,
            Domain,
            Bleedout,
            Sidestep,
            Frame
        }

        /// <summary>
        /// Must run before NaoyaBuffs.Register, which reads FrameIcon and ShatterIcon. The plugin's
        /// steps keep that order.
        /// </summary>
        internal static void Initialize()
        {
            KickIcon = GojoAssets.LoadIcon("naoya-kick", () => Draw("texNaoyaKick", Shape.Kick));
            PalmIcon = GojoAssets.LoadIcon("naoya-palm", () => Draw("texNaoyaPalm", Shape.Palm));
            ShatterIcon = GojoAssets.LoadIcon("naoya-shatter", () => Draw("texNaoyaShatter", Shape.Shatter));
            TraceIcon = GojoAssets.LoadIcon("naoya-trace", () => Draw("texNaoyaTrace", Shape.Trace));
            CorridorIcon = GojoAssets.LoadIcon("naoya-corridor", () => Draw("texNaoyaCorridor", Shape.Corridor));
            FramesIcon = GojoAssets.LoadIcon("naoya-frames", () => Draw("texNaoyaFrames", Shape.Frames));
            DomainIcon = GojoAssets.LoadIcon("naoya-domain", () => Draw("texNaoyaDomain", Shape.Domain));
            BleedoutIcon = GojoAssets.LoadIcon("naoya-bleedout", () => Draw("texNaoyaBleedout", Shape.Bleedout));
            SidestepIcon = GojoAssets.LoadIcon("naoya-sidestep", () => Draw("texNaoyaSidestep", Shape.Sidestep));
            FrameIcon = GojoAssets.LoadIcon("naoya-frame", () => Draw("texNaoyaFrame", Shape.Frame));
        }

        /// <summary>
        /// Builds a 128×128 RGBA texture with no mipmaps by sampling every pixel centre. Clamp wrap
        /// mode keeps the edges from wrapping onto the opposite side.
        /// </summary>
        private static Sprite Draw(string name, Shape shape)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centres map into the open range (-1, 1). For example, x = 0 gives
                    // 0.5/128*2-1 ≈ -0.992, and x = 127 gives ≈ 0.992. Row y = 0 is the bottom of
                    // the texture in SetPixels, so positive v points up.
                    float u = (x + 0.5f) / Size * 2f - 1f;
                    float v = (y + 0.5f) / Size * 2f - 1f;
                    pixels[y * Size + x] = Sample(shape, u, v);
                }
            texture.SetPixels(pixels);
            // Apply uploads the pixel array. Without it the sprite would not show the painted
            // pixels.
            texture.Apply();
            // The pivot sits at the centre, at 100 pixels per unit.
            var icon = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            icon.name = "sprite" + name;
            GojoAssets.PreparePersistentSprite(icon);
            return icon;
        }

        // A square plate - light ink on backing, so it reads at icon size.
        private static readonly Color Backing = new(0.03f, 0.05f, 0.06f, 1f);
        private static readonly Color Ink = new(0.86f, 0.97f, 0.94f, 1f);

        private static Color Sample(Shape shape, float u, float v)
        {
            // Any pixel whose larger of |u| and |v| exceeds 0.94 is transparent. This works out to
            // pixels 124..127 on each side, a clear border 4 pixels wide around the plate.
            if (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.94f) return Color.clear;
            // Pixels that no stroke covers stay plain backing.
            var c = Backing;

            switch (shape)
            {
                // Three tests apply in order. First a sloped band for the leg, then a box for the
                // foot at its right end, then a faint arc of radius 0.68 centred at (-0.18, -0.3),
                // cut off below v = -0.42.
                case Shape.Kick:
                {
                    // A boot brushed across the frame, heel closest.
                    if (u > -0.1f && u < 0.6f && Mathf.Abs(v - (u * 0.75f - 0.18f)) < 0.11f) c = Ink;
                    else if (u > 0.44f && u < 0.76f && v > 0.06f && v < 0.46f) c = Ink;
                    else if (Mathf.Abs(Mathf.Sqrt((u + 0.18f) * (u + 0.18f) + (v + 0.3f) * (v + 0.3f)) - 0.68f) < 0.05f && v > -0.42f)
                        c = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
                    break;
                }
                case Shape.Palm:
                {
                    // An open hand - palm, four fingers and a thumb.
                    if (Mathf.Abs(u) < 0.34f && v > -0.62f && v < 0.06f) c = Ink;
                    else if (v >= 0.06f && v < 0.52f)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // i = 0..3 gives finger centres at -0.255, -0.085, 0.085 and 0.255,
                            // symmetric about u = 0. Each finger is 0.11 wide.
                            float fu = -0.255f + i * 0.17f;
                            if (Mathf.Abs(u - fu) < 0.055f) c = Ink;
                        }
                    }
                    else if (u > 0.34f && u < 0.56f && v > -0.34f && v < 0.1f) c = Ink;
                    break;
                }
                case Shape.Shatter:
                {
                    // A crack across the frame with splintered ends.
                    float ring = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                    // A faint square ring between 0.58 and 0.72 frames the crack. The crack
                    // strokes are drawn only inside 0.7, so they cover the ring's inner edge and
                    // stop short of its outer edge.
                    if (ring > 0.58f && ring < 0.72f) c = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
                    if (ring < 0.7f)
                    {
                        // main is a diagonal band along v = 0.78u. left and right are steeper
                        // short branches, each clipped to its own u range.
                        bool main = Mathf.Abs(v - u * 0.78f) < 0.055f;
                        bool left = u > -0.28f && u < 0.36f && Mathf.Abs(v - 0.06f + (u + 0.08f) * 1.7f) < 0.045f;
                        bool right = u > -0.56f && u < 0.04f && Mathf.Abs(v + 0.3f - (u + 0.34f) * 2.1f) < 0.04f;
                        if (main || left || right) c = Ink;
                    }
                    break;
                }
                case Shape.Trace:
                {
                    // The traced line and the dashes being made along it.
                    if (Mathf.Abs(v + 0.02f) < 0.1f)
                    {
                        // Right of u = 0.36 the line is solid at full alpha.
                        if (u > 0.36f) c = Ink;
                        else
                        {
                            // Dashes are 0.24 long starting at u = -0.8, and the first 62% of each
                            // is drawn. Alpha rises 0.12 per dash: u = -0.3 gives f ≈ 2.08, which
                            // falls in the third dash, at alpha 0.64.
                            float f = (u + 0.8f) / 0.24f;
                            if (u > -0.8f && (f - Mathf.Floor(f)) < 0.62f)
                                c = new Color(Ink.r, Ink.g, Ink.b, 0.4f + 0.12f * Mathf.Floor(f));
                        }
                    }
                    break;
                }
                case Shape.Corridor:
                {
                    // Afterimages of a body, and the centre line between them.
                    for (int i = 0; i < 4; i++)
                    {
                        // Four outlines sit at u = -0.66, -0.22, 0.22 and 0.66. d is a scaled box
                        // distance, and drawing only where 0.8 < d < 1 leaves each one hollow.
                        float cu = -0.66f + i * 0.44f;
                        float d = Mathf.Max(Mathf.Abs(u - cu) / 0.17f, Mathf.Abs(v) / 0.62f);
                        if (d > 0.8f && d < 1f) c = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
                    }
                    // A triangular head runs from u 0.52 to 0.88, and its half-height shrinks
                    // linearly from 0.24 to 0. The head and the dashed shaft paint over the
                    // outlines.
                    if (u >= 0.52f && u < 0.88f && Mathf.Abs(v + 0.04f) < 0.24f * (1f - (u - 0.52f) / 0.36f)) c = Ink;
                    else if (u > -0.86f && u < 0.52f && Mathf.Abs(v + 0.04f) < 0.07f)
                    {
                        // Shaft dashes repeat every 0.2 from u = -0.86, and each is 62% filled.
                        float f = (u + 0.86f) / 0.2f;
                        if ((f - Mathf.Floor(f)) < 0.62f) c = Ink;
                    }
                    break;
                }
                case Shape.Frames:
                {
                    // A run of frames in a strip.
                    if (Mathf.Abs(v) < 0.56f)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            // Six cells, each 0.21 wide, repeat every 0.28 from u = -0.84. The
                            // sixth is drawn at alpha 0.22.
                            float fu = -0.84f + i * 0.28f;
                            if (u > fu && u < fu + 0.21f)
                                c = i < 5 ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.22f);
                        }
                    }
                    // Marks above and below the strip, near |v| = 0.66, are half-filled every
                    // 0.28.
                    if (Mathf.Abs(Mathf.Abs(v) - 0.66f) < 0.06f)
                    {
                        float f = (u + 1f) / 0.28f;
                        if ((f - Mathf.Floor(f)) < 0.5f) c = new Color(Ink.r, Ink.g, Ink.b, 0.45f);
                    }
                    break;
                }
                case Shape.Domain:
                {
                    // A ring around a disc with one side cut away into a crescent.
                    float ring = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v * 1.12f));
                    // Scaling v by 1.12 makes the ring slightly shorter than it is wide. Inside
                    // radius 0.42 a disc is drawn, but where a circle of radius 0.38 centred at u
                    // = 0.26 overlaps it, that part is repainted with Backing. What remains is a
                    // crescent on the left.
                    if (ring > 0.62f && ring < 0.74f) c = Ink;
                    else if (Mathf.Sqrt(u * u + v * v) < 0.42f)
                        c = Mathf.Sqrt((u - 0.26f) * (u - 0.26f) + v * v) < 0.38f ? Backing : new Color(Ink.r, Ink.g, Ink.b, 0.85f);
                    break;
                }
                case Shape.Bleedout:
                {
                    // A blade stroke trailing off into drops.
                    bool hold = u > -0.7f && u < 0.12f && Mathf.Abs(v - 0.18f) < 0.08f;
                    // The stroke runs along v = 0.18. It has a tall cap left of u = -0.7 and a
                    // solid body up to 0.12, then narrows to nothing at 0.36.
                    bool taper = u >= 0.12f && u < 0.36f && Mathf.Abs(v - 0.18f) < 0.08f * (1f - (u - 0.12f) / 0.24f);
                    bool start = u > -0.84f && u <= -0.7f && Mathf.Abs(v - 0.18f) < 0.19f;
                    if (hold || taper || start) c = Ink;
                    else if (u > 0.4f && Mathf.Abs(v - 0.18f) < 0.035f)
                    {
                        // Past u = 0.4 there is a thin dashed tail, with dashes every 0.16 and
                        // each 60% filled.
                        float f = (u - 0.4f) / 0.16f;
                        if ((f - Mathf.Floor(f)) < 0.6f) c = new Color(Ink.r, Ink.g, Ink.b, 0.6f);
                    }
                    else
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            float du = -0.44f + i * 0.36f;
                            // The three drops sit at u = -0.44, -0.08 and 0.28, and the middle one
                            // (i = 1) sits lower, at v = -0.54. The 0.55 factor on v makes each
                            // drop taller than it is wide.
                            float dv = -0.4f - (i % 2) * 0.14f;
                            if ((u - du) * (u - du) + (v - dv) * (v - dv) * 0.55f < 0.015f)
                                c = new Color(Ink.r, Ink.g, Ink.b, 0.85f);
                        }
                    }
                    break;
                }
                case Shape.Sidestep:
                {
                    // A faint bar on the left and a solid bar on the right sit above an arrow
                    // along v = -0.66. The arrowhead's half-height narrows from 0.16 to 0 between
                    // u 0.34 and 0.62.
                    if (u > -0.62f && u < -0.38f && v > -0.42f && v < 0.58f) c = new Color(Ink.r, Ink.g, Ink.b, 0.3f);
                    else if (u > 0.3f && u < 0.54f && v > -0.42f && v < 0.58f) c = Ink;
                    else
                    {
                        float vv = v + 0.66f;
                        var arrow = new Color(Ink.r, Ink.g, Ink.b, 0.8f);
                        if (u > -0.58f && u < 0.34f && Mathf.Abs(vv) < 0.055f) c = arrow;
                        else if (u >= 0.34f && u < 0.62f && Mathf.Abs(vv) < 0.16f * (1f - (u - 0.34f) / 0.28f)) c = arrow;
                    }
                    break;
                }
                case Shape.Frame:
                {
                    // This is the same square ring as Shatter's but in full ink, with a small
                    // square in the centre. It serves as the icon for the Framed buff.
                    float ring = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                    if (ring > 0.58f && ring < 0.72f) c = Ink;
                    else if (ring < 0.2f) c = new Color(Ink.r, Ink.g, Ink.b, 0.8f);
                    break;
                }
            }
            return c;
        }
    }
}
