// Stand-in for the game engine (UnityEngine): audio clips keep their samples and audio sources
// record what they were told to play. No sound is made.
namespace UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// AudioClip keeps its samples in an interleaved float array that SetData and GetData copy within
/// bounds. AudioSource plays nothing: PlayOneShot only appends the clip to oneShots, unlike Unity,
/// which plays it.
/// </summary>
public sealed class AudioClip : Object {
    float[] data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
    public bool SetData(float[] source, int offsetSamples) {
        if (source == null || offsetSamples < 0 || offsetSamples * channels + source.Length > data.Length) return false;
        Array.Copy(source, 0, data, offsetSamples * channels, source.Length);
        return true;
    }
    public bool GetData(float[] target, int offsetSamples) {
        if (target == null || offsetSamples < 0 || offsetSamples * channels + target.Length > data.Length) return false;
        Array.Copy(data, offsetSamples * channels, target, 0, target.Length);
        return true;
    }
}

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioSource : Behaviour {
    public float spatialBlend, volume = 1f, minDistance = 1f, maxDistance = 500f;
    public AudioRolloffMode rolloffMode;
    public bool playOnAwake = true;
    /// <summary>Every clip played with PlayOneShot, in order.</summary>
    public readonly List<AudioClip> oneShots = new List<AudioClip>();
    public void PlayOneShot(AudioClip clip) { if (clip) oneShots.Add(clip); }
}
