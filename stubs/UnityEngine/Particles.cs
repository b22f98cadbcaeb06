// Stand-in for the Unity engine: particle systems, curves and animation components (values only).

namespace UnityEngine;

public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    int m_maxParticles = 1000;
    float m_duration = 5f;
    MinMaxCurve m_startDelay = 0f, m_startLifetime = 5f;

    public MainModule main => new(this);

    // Reads and writes through to its particle system, like Unity's module structs.
    public struct MainModule
    {
        readonly ParticleSystem m_ps;
        internal MainModule(ParticleSystem ps) => m_ps = ps;
        public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
        public MinMaxCurve startDelay { get => m_ps.m_startDelay; set => m_ps.m_startDelay = value; }
        public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
    }

    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
        public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
        {
            mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max;
        }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
        public ParticleSystemCurveMode mode { get; set; }
        public float constant { get => constantMax; set => constantMax = value; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public AnimationCurve curve { get => curveMax; set => curveMax = value; }
        public AnimationCurve curveMin { get; set; }
        public AnimationCurve curveMax { get; set; }
        public float curveMultiplier { get; set; }
    }
}

public struct Keyframe
{
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

/// <summary>
/// Only holds keys: unlike Unity's curve, this one has no Evaluate, tangents or wrap modes, so
/// nothing can sample it.
/// </summary>
public sealed class AnimationCurve
{
    readonly List<Keyframe> m_keys = new();
    public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    public Keyframe[] keys { get => m_keys.ToArray(); set { m_keys.Clear(); foreach (Keyframe k in value ?? new Keyframe[0]) AddKey(k); } }
    public int length => m_keys.Count;
    public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
    // Keys stay sorted by time; a second key at the same time is refused (-1), as in Unity.
    public int AddKey(Keyframe key)
    {
        int i = m_keys.FindIndex(k => k.time >= key.time);
        if (i < 0) i = m_keys.Count;
        else if (m_keys[i].time == key.time) return -1;
        m_keys.Insert(i, key);
        return i;
    }
}

public class RuntimeAnimatorController : Object { }
public sealed class Animator : Behaviour { public RuntimeAnimatorController runtimeAnimatorController { get; set; } }

public sealed class AnimationClip : Object
{
    public float length { get; set; }
    public float frameRate { get; set; } = 60f;
}

public sealed class Animation : Behaviour
{
    List<KeyValuePair<string, AnimationClip>> m_clips = new();
    public AnimationClip clip { get; set; }
    public int GetClipCount() => m_clips.Count;
    public void AddClip(AnimationClip clip, string newName)
    {
        m_clips.RemoveAll(p => p.Key == newName);
        m_clips.Add(new(newName, clip));
    }
    public AnimationClip GetClip(string name) => m_clips.Find(p => p.Key == name).Value;
}
