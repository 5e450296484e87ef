// Stand-in for the game engine (UnityEngine): a particle system that keeps the particles it emits,
// ages and moves them each frame, and hands them out and back with GetParticles/SetParticles.
namespace UnityEngine;
using System;
using System.Collections.Generic;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World, Custom }

public struct Keyframe {
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

public sealed class AnimationCurve {
    public Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
}

public struct GradientColorKey {
    public Color color; public float time;
    public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
}

public struct GradientAlphaKey {
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public sealed class Gradient {
    public GradientColorKey[] colorKeys = new GradientColorKey[0];
    public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
    public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
}

public sealed class ParticleSystemRenderer : Renderer { }

public sealed class ParticleSystem : Component {
    public struct MinMaxCurve {
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;
        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float value) => new MinMaxCurve(value, value);
        internal float Pick() => Random.Range(constantMin, constantMax);
    }
    public struct MinMaxGradient {
        public Gradient gradient;
        public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
    }
    public struct Particle {
        public Vector3 position, velocity;
        public float startSize, startLifetime, remainingLifetime, rotation;
        public Color32 startColor;
        public uint randomSeed;
    }
    public struct EmitParams {
        public float startSize, startLifetime;
        public Color32 startColor;
    }
    public sealed class MainModule {
        public bool loop = true;
        public ParticleSystemSimulationSpace simulationSpace;
        public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation = 0f;
        public int maxParticles = 1000;
        public float gravityModifier;
    }
    public class Module { public bool enabled; }
    public sealed class SizeOverLifetimeModule : Module { public MinMaxCurve size = 1f; }
    public sealed class ColorOverLifetimeModule : Module { public MinMaxGradient color; }

    readonly List<Particle> live = new List<Particle>();
    bool playing = true;
    public MainModule main { get; } = new MainModule();
    public Module emission { get; } = new Module { enabled = true };
    public Module shape { get; } = new Module { enabled = true };
    public Module noise { get; } = new Module();
    public Module velocityOverLifetime { get; } = new Module();
    public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
    public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
    public int particleCount => live.Count;
    public bool isPlaying => playing;

    public void Play() => playing = true;
    /// <summary>
    /// withChildren is ignored because this stub has no child systems, while Unity also stops child
    /// systems when it is true.
    /// </summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) {
        playing = false;
        if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
    }
    public void Emit(int count) => Emit(null, count);
    /// <summary>
    /// Every field of the given EmitParams is applied, even one left at zero, whereas Unity only
    /// overrides the start values that were assigned. Position and direction always come from the
    /// transform here, with no shape module.
    /// </summary>
    public void Emit(EmitParams parameters, int count) => Emit((EmitParams?)parameters, count);
    void Emit(EmitParams? parameters, int count) {
        for (int i = 0; i < count && live.Count < main.maxParticles; i++) {
            float lifetime = parameters?.startLifetime ?? main.startLifetime.Pick();
            live.Add(new Particle {
                position = transform.position, velocity = transform.forward * main.startSpeed.Pick(),
                startSize = parameters?.startSize ?? main.startSize.Pick(), startLifetime = lifetime, remainingLifetime = lifetime,
                rotation = main.startRotation.Pick(), startColor = parameters?.startColor ?? (Color32)Color.white, randomSeed = Random.Seed() });
        }
    }
    public int GetParticles(Particle[] buffer) {
        int count = Math.Min(buffer.Length, live.Count);
        live.CopyTo(0, buffer, 0, count);
        return count;
    }
    public void SetParticles(Particle[] buffer, int size) { live.Clear(); for (int i = 0; i < size; i++) live.Add(buffer[i]); }

    /// <summary>Ages every particle, drops the expired ones and moves the rest by their velocity.</summary>
    internal void Simulate(float deltaTime) {
        // After Stop with StopEmitting, the remaining particles freeze here, while Unity keeps
        // ageing and moving them until they die. The emission, noise, velocity, size and colour
        // modules have no effect here, and particles appear only through Emit.
        if (!playing) return;
        for (int i = live.Count - 1; i >= 0; i--) {
            var p = live[i];
            p.remainingLifetime -= deltaTime;
            if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
            p.velocity += Vector3.down * (9.81f * main.gravityModifier * deltaTime);
            p.position += p.velocity * deltaTime;
            live[i] = p;
        }
    }
}
