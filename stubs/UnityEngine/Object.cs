// Stand-in for the Unity engine: objects, null rules, Destroy, Instantiate and FindObjectOfType.

namespace UnityEngine;

public class Object
{
    static int s_nextId;
    int m_id = Interlocked.Increment(ref s_nextId);
    internal string m_name = "";
    internal bool m_destroyed;

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => m_name;
    internal virtual void SetName(string value) => m_name = value;
    public int GetInstanceID() => m_id;

    // Unity's null rules: a destroyed object compares equal to null and converts to false.
    static bool IsNull(Object o) => o is null || o.m_destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = IsNull(a), bn = IsNull(b);
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);
    public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
    public override int GetHashCode() => m_id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    // Deferred to the end of the frame inside a frame, immediate outside one.
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (IsNull(obj)) return;
        if (t > 0f || StandInPlayer.s_inFrame) StandInPlayer.s_pendingDestroy.Add(new(obj, StandInPlayer.s_time + t));
        else obj.DestroyNow();
    }
    /// <summary>
    /// allowDestroyingAssets is ignored, so asset objects are destroyed too, unlike Unity, which
    /// refuses to destroy an asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!IsNull(obj)) obj.DestroyNow(); }
    internal virtual void DestroyNow() => m_destroyed = true;
    /// <summary>
    /// Does nothing in this stub, unlike Unity, which keeps the object from being destroyed when a
    /// new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    // A GameObject (or a component's) comes with its whole hierarchy; other objects are copied shallowly.
    public static Object Instantiate(Object original) => Clone(original, null);
    public static Object Instantiate(Object original, Transform parent) => Clone(original, parent);
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

    static Object Clone(Object original, Transform parent)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original as GameObject ?? (original as Component)?.gameObject;
        if (src is null)
        {
            var o = (Object)original.MemberwiseClone();
            o.m_id = Interlocked.Increment(ref s_nextId);
            o.m_name += "(Clone)";
            return o;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var comps = new List<Component>();
        GameObject root = CloneTree(src, map, comps);
        root.m_name = src.m_name + "(Clone)";
        foreach (Component c in comps)
            foreach (FieldInfo f in FieldsOf(c.GetType())) f.SetValue(map[c], Remap(f.GetValue(c), map));
        if (parent != null) root.transform.SetParentRaw(parent); // keeps the local values
        StandInPlayer.RegisterTree(root);
        if (root.activeInHierarchy) GameObject.SetTreeActive(root, true);
        return (Object)map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> comps)
    {
        var go = new GameObject(src.m_name, false) { layer = src.layer, tag = src.tag, m_activeSelf = src.m_activeSelf };
        map[src] = go;
        foreach (Component c in src.m_components)
        {
            Component nc = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (!(c is Transform)) { nc.m_go = go; go.m_components.Add(nc); }
            map[c] = nc;
            comps.Add(c);
        }
        foreach (Transform ch in src.transform.m_children) CloneTree(ch.gameObject, map, comps).transform.SetParentRaw(go.transform);
        return go;
    }

    // Copied fields: all instance fields below Object; engine bookkeeping is [NonSerialized].
    static readonly Dictionary<Type, List<FieldInfo>> s_fields = new();
    static List<FieldInfo> FieldsOf(Type t)
    {
        lock (s_fields)
        {
            if (s_fields.TryGetValue(t, out var list)) return list;
            list = new List<FieldInfo>();
            for (Type c = t; c != typeof(Object); c = c.BaseType)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Assembly != typeof(Object).Assembly || !f.IsDefined(typeof(NonSerializedAttribute))) list.Add(f);
            return s_fields[t] = list;
        }
    }

    // References into the copied hierarchy go to the copies; arrays and List<T> get new containers.
    static object Remap(object v, Dictionary<object, object> map)
    {
        if (v is Object) return map.TryGetValue(v, out object m) ? m : v;
        if (v is Array a && a.Rank == 1)
        {
            var b = (Array)a.Clone();
            for (int i = 0; i < b.Length; i++) b.SetValue(Remap(a.GetValue(i), map), i);
            return b;
        }
        Type t = v?.GetType();
        // Other class instances stay shared with the original, whereas Unity gives the clone its
        // own copy of a [Serializable] class field.
        if (t == null || !t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>)) return v;
        var l = (IList)Activator.CreateInstance(t);
        foreach (object e in (IList)v) l.Add(Remap(e, map));
        return l;
    }

    // Scene objects on active game objects only (assets are not found).
    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    public static Object FindObjectOfType(Type type) { foreach (Object o in FindAll(type)) return o; return null; }
    public static T[] FindObjectsOfType<T>() where T : Object => new List<Object>(FindAll(typeof(T))).ConvertAll(o => (T)o).ToArray();
    static IEnumerable<Object> FindAll(Type type)
    {
        foreach (GameObject go in StandInPlayer.s_objects.ToArray())
        {
            if (go.m_destroyed || !go.activeInHierarchy) continue;
            if (type.IsInstanceOfType(go)) yield return go;
            foreach (Component c in go.m_components.ToArray())
                if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
        }
    }
}
