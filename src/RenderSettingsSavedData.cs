/*
 * Keeps a copy of the scene's global RenderSettings on a component so it can be reapplied later.
 * Save reads each listed RenderSettings property into the serialized fields and marks the data as
 * saved. Load writes them back, and Awake calls Load, which runs in the editor as well because of
 * ExecuteInEditMode. The ambient probe is stored as the SHL2 struct, whose 27 float fields are
 * filled and read by reflection in channel-major order through one cached, ordered field table.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public partial class RenderSettingsSavedData : MonoBehaviour
{
    /// <summary>
    /// Flat copy of a SphericalHarmonicsL2, with nine coefficients each for red, green and blue.
    /// ToSHL2 and FromSHL2 reach these fields only by declaration position, so reordering, adding
    /// or removing fields changes which coefficient lands where.
    /// </summary>
    [System.Serializable]
    public struct SHL2
    {
        public float shr0;
        public float shr1;
        public float shr2;
        public float shr3;
        public float shr4;
        public float shr5;
        public float shr6;
        public float shr7;
        public float shr8;
        public float shg0;
        public float shg1;
        public float shg2;
        public float shg3;
        public float shg4;
        public float shg5;
        public float shg6;
        public float shg7;
        public float shg8;
        public float shb0;
        public float shb1;
        public float shb2;
        public float shb3;
        public float shb4;
        public float shb5;
        public float shb6;
        public float shb7;
        public float shb8;
    }

    public Color ambientEquatorColor;
    public Color ambientGroundColor;
    public float ambientIntensity;
    public Color ambientLight;
    public AmbientMode ambientMode;
    public SHL2 ambientProbe;
    public Color ambientSkyColor;
    public Cubemap customReflection;
    public DefaultReflectionMode defaultReflectionMode;
    public int defaultReflectionResolution;
    public float flareFadeSpeed;
    public float flareStrength;
    public bool fog;
    public Color fogColor;
    public float fogDensity;
    public float fogEndDistance;
    public FogMode fogMode;
    public float fogStartDistance;
    public float haloStrength;
    public int reflectionBounces;
    public float reflectionIntensity;
    public Material skybox;
    public Light sun;

    /// <summary>
    /// Set only by Save and persisted with the component. While it is false, Load returns at once,
    /// so a newly added component never overwrites the current RenderSettings with its default
    /// field values.
    /// </summary>
    [SerializeField, HideInInspector]
    bool valid;

    /// <summary>
    /// Reapplies the saved settings as soon as the component wakes, in the editor as well as in
    /// play mode.
    /// </summary>
    void Awake()
    {
        Load();
    }

    public void Save()
    {
        ambientEquatorColor = RenderSettings.ambientEquatorColor;
        ambientGroundColor = RenderSettings.ambientGroundColor;
        ambientIntensity = RenderSettings.ambientIntensity;
        ambientLight = RenderSettings.ambientLight;
        ambientMode = RenderSettings.ambientMode;
        ambientProbe = ToSHL2(RenderSettings.ambientProbe);
        ambientSkyColor = RenderSettings.ambientSkyColor;
        customReflection = RenderSettings.customReflection;
        defaultReflectionMode = RenderSettings.defaultReflectionMode;
        defaultReflectionResolution = RenderSettings.defaultReflectionResolution;
        flareFadeSpeed = RenderSettings.flareFadeSpeed;
        flareStrength = RenderSettings.flareStrength;
        fog = RenderSettings.fog;
        fogColor = RenderSettings.fogColor;
        fogDensity = RenderSettings.fogDensity;
        fogEndDistance = RenderSettings.fogEndDistance;
        fogMode = RenderSettings.fogMode;
        fogStartDistance = RenderSettings.fogStartDistance;
        haloStrength = RenderSettings.haloStrength;
        reflectionBounces = RenderSettings.reflectionBounces;
        reflectionIntensity = RenderSettings.reflectionIntensity;
        skybox = RenderSettings.skybox;
        sun = RenderSettings.sun;
        // Setting the flag after every field is copied means Load only acts on data from a
        // completed Save.
        valid = true;
    }

    /// <summary>
    /// Puts the saved values back into RenderSettings; data never saved leaves them alone.
    /// </summary>
    public void Load()
    {
        if (!valid)
        {
            return;
        }
        RenderSettings.ambientEquatorColor = ambientEquatorColor;
        RenderSettings.ambientGroundColor = ambientGroundColor;
        RenderSettings.ambientIntensity = ambientIntensity;
        RenderSettings.ambientLight = ambientLight;
        RenderSettings.ambientMode = ambientMode;
        RenderSettings.ambientProbe = FromSHL2(ambientProbe);
        RenderSettings.ambientSkyColor = ambientSkyColor;
        RenderSettings.customReflection = customReflection;
        RenderSettings.defaultReflectionMode = defaultReflectionMode;
        RenderSettings.defaultReflectionResolution = defaultReflectionResolution;
        RenderSettings.flareFadeSpeed = flareFadeSpeed;
        RenderSettings.flareStrength = flareStrength;
        RenderSettings.fog = fog;
        RenderSettings.fogColor = fogColor;
        RenderSettings.fogDensity = fogDensity;
        RenderSettings.fogEndDistance = fogEndDistance;
        RenderSettings.fogMode = fogMode;
        RenderSettings.fogStartDistance = fogStartDistance;
        RenderSettings.haloStrength = haloStrength;
        RenderSettings.reflectionBounces = reflectionBounces;
        RenderSettings.reflectionIntensity = reflectionIntensity;
        RenderSettings.skybox = skybox;
        RenderSettings.sun = sun;
    }

    // SHL2 fields in order: shr0..8, shg0..8, shb0..8, i.e. [channel, coefficient].
    static readonly System.Reflection.FieldInfo[] s_shFields = System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.OrderBy(typeof(SHL2).GetFields(), f => f.MetadataToken));

    static SHL2 ToSHL2(SphericalHarmonicsL2 sh)
    {
        // The struct is boxed once up front because FieldInfo.SetValue takes an object. Passing
        // the struct value itself would box a fresh copy on each call, and every write would be
        // lost. Here all 27 writes land in the same box, which is unboxed on return.
        object boxed = new SHL2();
        // Index i maps to channel i / 9 and coefficient i % 9, matching the field order. For
        // example, i = 10 gives sh[1, 1], which is stored in shg1.
        for (int i = 0; i < 27; i++)
        {
            s_shFields[i].SetValue(boxed, sh[i / 9, i % 9]);
        }
        return (SHL2)boxed;
    }

    static SphericalHarmonicsL2 FromSHL2(SHL2 data)
    {
        var sh = new SphericalHarmonicsL2();
        for (int i = 0; i < 27; i++)
        {
            // Uses the same mapping in reverse; GetValue returns a boxed float, which the cast
            // unboxes.
            sh[i / 9, i % 9] = (float)s_shFields[i].GetValue(data);
        }
        return sh;
    }
}
