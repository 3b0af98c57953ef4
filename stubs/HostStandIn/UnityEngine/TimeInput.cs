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

// Unity's key codes, with Unity's numbers (BepInEx writes them by name).
public enum KeyCode
{
    None = 0,
    Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
}
