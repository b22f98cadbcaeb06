// Stand-in for the Unity engine: the transform hierarchy and its local/world maths.

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform m_parent;
    [NonSerialized] internal readonly List<Transform> m_children = new();
    Vector3 m_pos;
    Quaternion m_rot = Quaternion.identity;
    Vector3 m_scale = Vector3.one;
    internal Transform() { }

    public Vector3 localPosition { get => m_pos; set => m_pos = value; }
    public Quaternion localRotation { get => m_rot; set => m_rot = value; }
    public Vector3 localScale { get => m_scale; set => m_scale = value; }
    public Vector3 position
    {
        get => m_parent is null ? m_pos : m_parent.TransformPoint(m_pos);
        set => m_pos = m_parent is null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_parent is null ? m_rot : m_parent.rotation * m_rot;
        set => m_rot = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent is null ? m_scale : Vector3.Scale(m_scale, m_parent.lossyScale);
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 w = m_pos + m_rot * Vector3.Scale(m_scale, p);
        return m_parent is null ? w : m_parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 l = Quaternion.Inverse(m_rot) * ((m_parent is null ? p : m_parent.InverseTransformPoint(p)) - m_pos);
        return new Vector3(Div(l.x, m_scale.x), Div(l.y, m_scale.y), Div(l.z, m_scale.z));
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;
    public Vector3 TransformDirection(Vector3 d) => rotation * d;

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root => m_parent is null ? this : m_parent.root;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    public bool IsChildOf(Transform p) => ReferenceEquals(this, p) || (m_parent is not null && m_parent.IsChildOf(p));

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_parent)) return;
        if (p is not null && p.IsChildOf(this)) { Debug.LogError("Can't make '" + name + "' a child of itself or its descendant."); return; }
        bool was = m_go.activeInHierarchy;
        Vector3 wp = position;
        Quaternion wr = rotation;
        SetParentRaw(p);
        // Only position and rotation are restored, so localScale keeps its old value and the world
        // scale can change under a scaled parent. Unity's SetParent with worldPositionStays also
        // adjusts the local scale to keep the world scale.
        if (worldPositionStays) { position = wp; rotation = wr; }
        if (!m_go.m_isAsset && was != m_go.activeInHierarchy) GameObject.SetTreeActive(m_go, !was);
    }
    internal void SetParentRaw(Transform p)
    {
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }

    // "a/b/c" path of child names, inactive children included; null when missing.
    public Transform Find(string n) => n.Length == 0 ? this : FindPath(this, n.Split('/'), 0);
    public Transform FindChild(string n) => Find(n);
    static Transform FindPath(Transform t, string[] parts, int i)
    {
        if (i == parts.Length) return t;
        foreach (Transform c in t.m_children)
            if (c.m_go.m_name == parts[i] && FindPath(c, parts, i + 1) is Transform r) return r;
        return null;
    }

    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
}
