using UnityEngine;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public partial class RenderSettingsSavedData : MonoBehaviour
{
    /// <summary>
    /// Nine coefficients per color channel (r, g, b), kept as plain float fields so the struct
    /// serializes with the component.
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
    /// Serialized but hidden from the inspector.
    /// </summary>
    [SerializeField, HideInInspector]
    bool valid;

    /// <summary>
    /// With ExecuteInEditMode, Awake also runs in the editor, so Load runs there as well as in play
    /// mode.
    /// </summary>
    void Awake()
    {
        Load();
    }

    public void Save()
    {
    }
}
