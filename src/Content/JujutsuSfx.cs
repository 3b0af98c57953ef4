/*
 * The shared blows and swings every jujutsu character makes. No sound files ship with the plug-in, so
 * each cue is synthesised once, the first time it is asked for (shaped noise for swings, a decaying
 * thump for blows, ringing partials for glass), and then played as a one-shot object at the point.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuSfxAssets
    {
        internal const int Rate = 22050;

        private static AudioClip lightWhoosh;
        private static AudioClip heavyWhoosh;
        private static AudioClip meleeLight;
        private static AudioClip meleeHeavy;
        private static AudioClip slash;

        internal static void PlayLightWhoosh(Vector3 at, float volume)
        {
            Play(ref lightWhoosh, "sfxLightWhoosh", at, volume, () => Whoosh(0.16f, 0.5f, 11));
        }

        internal static void PlayHeavyWhoosh(Vector3 at, float volume = 1f)
        {
            Play(ref heavyWhoosh, "sfxHeavyWhoosh", at, volume, () => Whoosh(0.32f, 0.22f, 12));
        }

        internal static void PlayMeleeLight(Vector3 at)
        {
            Play(ref meleeLight, "sfxMeleeLight", at, 0.8f, () => Thump(0.12f, 180f, 13));
        }

        internal static void PlayMeleeHeavy(Vector3 at)
        {
            Play(ref meleeHeavy, "sfxMeleeHeavy", at, 1f, () => Thump(0.28f, 90f, 14));
        }

        internal static void PlaySlash(Vector3 at, float volume)
        {
            Play(ref slash, "sfxSlash", at, volume, () => Whoosh(0.11f, 0.85f, 15));
        }

        internal static void Play(ref AudioClip clip, string name, Vector3 at, float volume, Func<float[]> make, float pitch = 1f)
        {
            if (!clip)
            {
                float[] samples = make();
                clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
                clip.SetData(samples, 0);
            }
            GojoAssets.PlayClip(clip, name, at, volume, pitch, 0f, false);
        }

        // Noise through a one-pole low-pass, swelling and fading: brightness 0..1 opens the filter.
        private static float[] Whoosh(float seconds, float brightness, int seed)
        {
            var noise = new System.Random(seed);
            var samples = new float[(int)(seconds * Rate)];
            float smooth = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / samples.Length;
                smooth += (float)(noise.NextDouble() * 2d - 1d - smooth) * Mathf.Lerp(0.04f, 0.6f, brightness);
                samples[i] = smooth * Mathf.Sin(Mathf.PI * t) * Mathf.Sin(Mathf.PI * t);
            }
            return samples;
        }

        // A low sine dropping in pitch under a short click of noise, dying away fast.
        private static float[] Thump(float seconds, float hertz, int seed)
        {
            var noise = new System.Random(seed);
            var samples = new float[(int)(seconds * Rate)];
            float phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / Rate;
                float decay = Mathf.Exp(-t * 6f / seconds);
                phase += 2f * Mathf.PI * hertz * (1f - 0.5f * t / seconds) / Rate;
                float click = t < 0.01f ? (float)(noise.NextDouble() * 2d - 1d) * (1f - t / 0.01f) : 0f;
                samples[i] = (Mathf.Sin(phase) * decay + click * 0.6f) * 0.9f;
            }
            return samples;
        }
    }

    internal static class JujutsuGlassSfx
    {
        private static readonly float[] Partials = { 2100f, 3350f, 4720f, 6180f };
        private static AudioClip shatter;

        // Larger panes ring lower.
        internal static void PlayShatter(Vector3 at, float size, float volume)
        {
            float pitch = Mathf.Clamp(1.5f / Mathf.Max(0.1f, size), 0.5f, 2f);
            JujutsuSfxAssets.Play(ref shatter, "sfxGlassShatter", at, volume, Ring, pitch);
        }

        // A crack of noise, then glass partials each ringing down at its own rate.
        private static float[] Ring()
        {
            const float seconds = 0.6f;
            var noise = new System.Random(21);
            var samples = new float[(int)(seconds * JujutsuSfxAssets.Rate)];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / JujutsuSfxAssets.Rate;
                float ring = 0f;
                for (int p = 0; p < Partials.Length; p++)
                    ring += Mathf.Sin(2f * Mathf.PI * Partials[p] * t) * Mathf.Exp(-t * (5f + 3f * p));
                float crack = (float)(noise.NextDouble() * 2d - 1d) * Mathf.Exp(-t * 40f);
                samples[i] = (ring / Partials.Length + crack * 0.7f) * 0.8f;
            }
            return samples;
        }
    }
}
