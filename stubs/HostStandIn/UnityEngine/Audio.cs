// Stand-in for UnityEngine's AudioClip and AudioSource: not Unity itself. Clips hold their samples; a
// source "plays" for the clip's length in game time, and nothing is heard.
using System;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] data = new float[0];

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        return new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            data = new float[lengthSamples * channels],
        };
    }

    // offsetSamples counts sample frames (one per channel group), as in Unity.
    public bool SetData(float[] values, int offsetSamples)
    {
        int start = offsetSamples * channels;
        if (values == null || start < 0 || start >= data.Length) return false;
        Array.Copy(values, 0, data, start, Math.Min(values.Length, data.Length - start));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    [NonSerialized] private bool playing;
    [NonSerialized] private float playStarted;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;

    // True until the clip's length has passed (forever when looping).
    public bool isPlaying => playing && clip && (loop || Before(playStarted + Duration(clip)));

    // Frame times are rounded to floats: a clip ending on a frame boundary ends on that frame.
    private static bool Before(float end) => Time.time < end - 1e-4f;

    public void Play()
    {
        if (!isActiveAndEnabled) return;
        playing = true;
        playStarted = Time.time;
    }

    public void Stop() => playing = false;

    private float Duration(AudioClip c) => c.length / Math.Max(Math.Abs(pitch), 0.01f);

    private void OnEnable()
    {
        if (playOnAwake && clip) Play();
    }

    private void OnDisable() => Stop();
}
