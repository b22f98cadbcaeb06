// Stand-in for the Unity engine: game objects, components, behaviours and their messages.

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal readonly Transform m_transform;
    internal bool m_activeSelf = true, m_isAsset; // assets (Resources): no messages, not in the scene

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, false) => StandInPlayer.s_objects.Add(this);
    public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }
    internal GameObject(string name, bool asset) // not registered in the scene
    {
        (m_name, m_isAsset, m_transform) = (name, asset, new Transform { m_go = this });
        m_components.Add(m_transform);
    }

    /// <summary>
    /// Any int is stored here, unlike Unity, which accepts only layers 0 to 31 and logs an error
    /// for any other value.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws a UnityException when the tag is not
    /// defined in the tag manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public Transform transform => m_transform;
    public GameObject gameObject => this;
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_activeSelf == value || m_destroyed) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        if (!m_isAsset && was != activeInHierarchy) SetTreeActive(this, !was);
    }

    // On: Awake (if pending) and OnEnable; off: OnDisable and coroutines stopped; for the subtree.
    internal static void SetTreeActive(GameObject go, bool on)
    {
        foreach (Component c in go.m_components.ToArray())
            if (on && !go.activeInHierarchy) return;
            else if (!c.m_destroyed) c.EngineActive(on);
        foreach (Transform t in go.m_transform.m_children.ToArray())
            if (t.m_go.m_activeSelf && (!on || go.activeInHierarchy)) SetTreeActive(t.m_go, on);
    }

    internal override void DestroyNow()
    {
        if (m_destroyed) return;
        if (!m_isAsset && activeInHierarchy) SetTreeActive(this, false);
        DestroyTree(this);
        m_transform.m_parent?.m_children.Remove(m_transform);
    }
    static void DestroyTree(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray())
            if (!c.m_destroyed) { c.EngineDestroy(); c.m_destroyed = true; }
        foreach (Transform t in go.m_transform.m_children.ToArray()) DestroyTree(t.m_go);
        go.m_destroyed = true;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
        {
            Debug.LogError("AddComponent: can't add '" + type + "' to " + name);
            return null;
        }
        if (type == typeof(Transform)) return m_transform;
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_go = this;
        m_components.Add(c);
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (Type rt in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                if (rt != null && GetComponent(rt) == null) AddComponent(rt);
        if (m_isAsset) return c;
        if (c is MonoBehaviour mb) StandInPlayer.s_behaviours.Add(mb);
        if (activeInHierarchy) c.EngineActive(true);
        return c;
    }

    public Component GetComponent(Type type) => First(type, false, true);
    public T GetComponent<T>() => GetComponent(typeof(T)) is T r ? r : default;
    public T[] GetComponents<T>() => All<T>(false, true);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(type, true, includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => First(typeof(T), true, includeInactive) is T r ? r : default;
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => All<T>(true, includeInactive);
    Component First(Type type, bool deep, bool inactive)
    {
        var l = new List<Component>();
        Collect(type, l, deep, inactive, true);
        return l.Count > 0 ? l[0] : null;
    }
    T[] All<T>(bool deep, bool inactive)
    {
        var l = new List<T>();
        Collect(typeof(T), l, deep, inactive, false);
        return l.ToArray();
    }
    void Collect(Type type, IList into, bool deep, bool inactive, bool firstOnly)
    {
        if (deep && !inactive && !activeInHierarchy) return;
        foreach (Component c in m_components)
            if (!c.m_destroyed && type.IsInstanceOfType(c) && into.Add(c) >= 0 && firstOnly) return;
        if (deep)
            foreach (Transform t in m_transform.m_children)
                if (into.Count > 0 && firstOnly) return;
                else t.m_go.Collect(type, into, true, inactive, firstOnly);
    }

    // Active scene objects only; "a/b" is b under a parent named a, "/a/b" starts at a root.
    public static GameObject Find(string name)
    {
        string[] parts = name.Trim('/').Split('/');
        foreach (GameObject go in StandInPlayer.s_objects)
        {
            if (go.m_destroyed || !go.activeInHierarchy) continue;
            Transform t = go.m_transform;
            int i = parts.Length - 1;
            for (; i >= 0 && t is not null && t.m_go.m_name == parts[i]; i--) t = t.m_parent;
            if (i < 0 && (!name.StartsWith("/") || t is null)) return go;
        }
        return null;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_go;
    public GameObject gameObject => m_go;
    public Transform transform => m_go?.m_transform;
    public string tag { get => m_go.tag; set => m_go.tag = value; }
    internal override string GetName() => m_go is null ? base.GetName() : m_go.name;
    internal override void SetName(string value) { if (m_go is null) base.SetName(value); else m_go.name = value; }

    public Component GetComponent(Type type) => m_go.GetComponent(type);
    public T GetComponent<T>() => m_go.GetComponent<T>();
    public T[] GetComponents<T>() => m_go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);

    internal virtual void EngineActive(bool on) { }
    internal virtual void EngineDestroy() { }
    internal override void DestroyNow()
    {
        if (m_destroyed) return;
        if (this is Transform) { Debug.LogError("Can't destroy the Transform of '" + name + "'; destroy the game object instead."); return; }
        if (!m_go.m_isAsset && m_go.activeInHierarchy) EngineActive(false);
        EngineDestroy();
        m_go.m_components.Remove(this);
        m_destroyed = true;
    }
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set { if (m_Enabled != value) { m_Enabled = value; OnEnabledChanged(); } } }
    public bool isActiveAndEnabled => m_Enabled && m_go != null && m_go.activeInHierarchy;
    internal virtual void OnEnabledChanged() { }
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_awoken, m_enableSent, m_started;
    internal void Send(string message) => StandInPlayer.Send(this, message);
    void SetEnableSent(bool on) { if (m_enableSent != on) { m_enableSent = on; Send(on ? "OnEnable" : "OnDisable"); } }

    internal override void EngineActive(bool on)
    {
        if (on && !m_awoken) { m_awoken = true; Send("Awake"); }
        if (!on) { SetEnableSent(false); StopAllCoroutines(); }
        else if (!m_destroyed && m_go.activeInHierarchy && enabled) SetEnableSent(true);
    }
    internal override void EngineDestroy()
    {
        StopAllCoroutines();
        if (m_awoken) Send("OnDestroy");
    }
    internal override void OnEnabledChanged()
    {
        if (!m_destroyed && !m_go.m_isAsset && m_awoken && m_go.activeInHierarchy) SetEnableSent(enabled);
    }

    // The first step runs at once; Coroutine lists the yield values.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (m_destroyed || m_go.m_isAsset || !m_go.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine ?? throw new ArgumentNullException(nameof(routine)));
        StandInPlayer.s_coroutines.Add(co);
        co.Step();
        return co;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null && ReferenceEquals(routine.m_owner, this)) routine.m_done = true; }
    public void StopCoroutine(IEnumerator routine) => Stop(routine);
    public void StopAllCoroutines() => Stop(null);
    void Stop(IEnumerator only)
    {
        foreach (Coroutine c in StandInPlayer.s_coroutines)
            if (ReferenceEquals(c.m_owner, this) && (only == null || ReferenceEquals(c.m_root, only))) c.m_done = true;
    }
    public static void print(object message) => Debug.Log(message);
}
