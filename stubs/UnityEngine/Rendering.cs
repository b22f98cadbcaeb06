// Stand-in for the Unity engine: shaders, materials, renderers, lights, cameras, RenderSettings.
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    internal static readonly Dictionary<string, Shader> s_registry = new();
    internal readonly Dictionary<string, string> m_tags = new();
    Shader() { }
    public bool isSupported { get; private set; }
    /// <summary>
    /// Finds only shaders registered through Create, with the first live one per name winning;
    /// Unity looks up the shaders that are built into the player.
    /// </summary>
    public static Shader Find(string name) => name != null && s_registry.TryGetValue(name, out Shader s) && s ? s : null;

    // Stand-in factory (Unity has no public way to make shaders). Tags are "Key=Value"; the
    // first shader created with a name is the one Find returns.
    public static Shader Create(string name, bool isSupported = true, params string[] tags)
    {
        var s = new Shader { name = name, isSupported = isSupported };
        foreach (string t in tags)
            if (t.IndexOf('=') is int eq && eq > 0) s.m_tags[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
        if (!s_registry.TryGetValue(name, out Shader old) || !old) s_registry[name] = s;
        return s;
    }
}

public class Material : Object
{
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source) { shader = source.shader; name = source.name; color = source.color; mainTexture = source.mainTexture; }
    public Shader shader { get; set; }
    public Color color { get; set; } = Color.white;
    public Texture mainTexture { get; set; }
    // The current shader's own tags (there are no fallback shaders here).
    public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
        shader != null && tag != null && shader.m_tags.TryGetValue(tag, out string v) ? v : defaultValue;
}

public sealed class Light : Behaviour
{
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
}

public sealed class Camera : Behaviour
{
    /// <summary>
    /// Stays at a fixed 16:9 until it is set, whereas Unity computes a camera's aspect from the
    /// screen or target size unless it is assigned.
    /// </summary>
    public float aspect { get; set; } = 16f / 9f;
    public float fieldOfView { get; set; } = 60f;
}

public class Renderer : Component
{
    [NonSerialized] Material m_instance;
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    // As in Unity, reading material gives this renderer its own copy of the shared material.
    public Material material
    {
        get
        {
            if (sharedMaterial != null && !ReferenceEquals(sharedMaterial, m_instance))
                sharedMaterial = m_instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
            return sharedMaterial;
        }
        set => sharedMaterial = value;
    }
}
public sealed class ParticleSystemRenderer : Renderer { public float maxParticleSize { get; set; } = 0.5f; }
public sealed class TrailRenderer : Renderer { public float time { get; set; } = 5f; }

public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

public static class RenderSettings
{
    public static Color ambientEquatorColor { get; set; }
    public static Color ambientGroundColor { get; set; }
    public static float ambientIntensity { get; set; }
    public static Color ambientLight { get; set; }
    public static AmbientMode ambientMode { get; set; }
    public static SphericalHarmonicsL2 ambientProbe { get; set; }
    public static Color ambientSkyColor { get; set; }
    public static Cubemap customReflection { get; set; }
    public static DefaultReflectionMode defaultReflectionMode { get; set; }
    public static int defaultReflectionResolution { get; set; }
    public static float flareFadeSpeed { get; set; }
    public static float flareStrength { get; set; }
    public static bool fog { get; set; }
    public static Color fogColor { get; set; }
    public static float fogDensity { get; set; }
    public static float fogEndDistance { get; set; }
    public static FogMode fogMode { get; set; }
    public static float fogStartDistance { get; set; }
    public static float haloStrength { get; set; }
    public static int reflectionBounces { get; set; }
    public static float reflectionIntensity { get; set; }
    public static Material skybox { get; set; }
    public static Light sun { get; set; }

    static RenderSettings() => ResetDefaults();
    // The values of a new Unity scene (ambientLight and ambientSkyColor are kept apart here).
    internal static void ResetDefaults()
    {
        ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f);
        ambientGroundColor = new Color(0.047f, 0.043f, 0.035f);
        ambientLight = ambientSkyColor = new Color(0.212f, 0.227f, 0.259f);
        ambientIntensity = flareStrength = reflectionIntensity = 1f;
        ambientMode = AmbientMode.Skybox;
        ambientProbe = default;
        customReflection = null;
        defaultReflectionMode = DefaultReflectionMode.Skybox;
        defaultReflectionResolution = 128;
        flareFadeSpeed = 3f;
        fog = false;
        fogColor = new Color(0.5f, 0.5f, 0.5f);
        fogDensity = 0.01f;
        fogStartDistance = 0f;
        fogEndDistance = 300f;
        fogMode = FogMode.ExponentialSquared;
        haloStrength = 0.5f;
        reflectionBounces = 1;
        skybox = null;
        sun = null;
    }
}
