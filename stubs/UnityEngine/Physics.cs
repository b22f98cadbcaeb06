// Stand-in for the Unity engine: rays, box colliders, Physics.Raycast and layer masks.

namespace UnityEngine;

public struct Ray
{
    Vector3 m_direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
    public Vector3 origin { get; set; }
    public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
    public Vector3 GetPoint(float distance) => origin + m_direction * distance;
}

public struct RaycastHit
{
    public Collider collider { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    /// <summary>
    /// The collider's own transform; Unity gives the transform of the attached Rigidbody when there
    /// is one.
    /// </summary>
    public Transform transform => collider != null ? collider.transform : null;
}

public class Collider : Component { public bool enabled { get; set; } = true; }

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

    // Nearest hit on an enabled BoxCollider of an active scene object whose layer is in the mask.
    // The box turns with its transform's world rotation, sits at the world point of its center and
    // is size x lossyScale big. A ray starting inside a box does not hit it.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return false;
        // Only BoxColliders are tested, unlike Unity, where sphere, capsule, mesh and other
        // colliders are hit too.
        foreach (GameObject go in StandInPlayer.s_objects)
        {
            if (go.m_destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            foreach (Component c in go.m_components)
            {
                if (!(c is BoxCollider box) || c.m_destroyed || !box.enabled) continue;
                Transform t = go.transform;
                Quaternion rot = t.rotation, inv = Quaternion.Inverse(rot);
                Vector3 half = Vector3.Scale(box.size, t.lossyScale) * 0.5f;
                Vector3 o = inv * (origin - t.TransformPoint(box.center)), d = inv * dir;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f;
                int axis = -1;
                for (int i = 0; i < 3 && tmin <= tmax; i++) // slabs
                {
                    float h = Math.Abs(half[i]);
                    if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > h) tmin = float.PositiveInfinity; continue; }
                    float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i], s = -1f;
                    if (t1 > t2) (t1, t2, s) = (t2, t1, 1f);
                    if (t1 > tmin) (tmin, axis, sign) = (t1, i, s);
                    tmax = Math.Min(tmax, t2);
                }
                if (tmin > tmax || axis < 0 || tmin < 0f || tmin > maxDistance || (hitInfo.collider is not null && tmin >= hitInfo.distance)) continue;
                Vector3 n = Vector3.zero;
                n[axis] = sign;
                hitInfo = new RaycastHit { collider = box, distance = tmin, point = origin + dir * tmin, normal = rot * n };
            }
        }
        return hitInfo.collider is not null;
    }
}

public struct LayerMask
{
    int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int value) => new() { m_Mask = value };

    // Names from <projectSettingsPath>/TagManager.asset: the "- name" lines after "layers:"
    // (list index = layer). Without the file only the builtin layers exist.
    internal static string[] s_layers;
    static string s_layersFrom;
    static string[] Layers
    {
        get
        {
            string file = Path.Combine(StandInPlayer.projectSettingsPath, "TagManager.asset");
            if (s_layers != null && s_layersFrom == file) return s_layers;
            s_layersFrom = file;
            if (!File.Exists(file)) return s_layers = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
            var names = new List<string>();
            bool inLayers = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line == "layers:") inLayers = true;
                else if (inLayers && line.StartsWith("-")) names.Add(line.Substring(1).Trim().Trim('"', '\''));
                else if (inLayers) break;
            }
            return s_layers = names.ToArray();
        }
    }
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Layers, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < Layers.Length ? Layers[layer] : "";
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames) if (NameToLayer(n) is int l && l >= 0) mask |= 1 << l;
        return mask;
    }
}
