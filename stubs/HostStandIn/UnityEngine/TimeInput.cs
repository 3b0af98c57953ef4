// Stand-in for UnityEngine.Time, Random, Input and KeyCode: not Unity itself. Time moves only with the
// host's frames; the keyboard is whatever the host has set.
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    // One fixed step per frame, both 1/60 s: the host's frame rate.
    internal const float Step = 1f / 60f;

    public static int frameCount { get; private set; }
    public static float time { get; private set; }
    public static float fixedTime { get; private set; }
    public static float realtimeSinceStartup => time;
    public static float deltaTime => Step;
    public static float fixedDeltaTime => Step;

    // Worked out from the frame count so that long runs do not drift.
    internal static void Advance()
    {
        frameCount++;
        time = (float)(frameCount / 60.0);
        fixedTime = time;
    }
}

public static class Random
{
    // One generator behind every call; InitState makes runs repeatable.
    private static System.Random generator = new System.Random(0);

    public static void InitState(int seed) { generator = new System.Random(seed); }

    public static float value => (float)generator.NextDouble();

    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
}

public static class Input
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) => held.Contains(key);

    internal static void SetKey(KeyCode key, bool down)
    {
        if (down) held.Add(key);
        else held.Remove(key);
    }
}

// The key codes the plug-in binds, with Unity's numbers (BepInEx writes them by name).
public enum KeyCode { None = 0, G = 103, H = 104 }
