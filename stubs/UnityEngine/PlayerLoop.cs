// Stand-in for the Unity engine: the player loop the host drives, Time and coroutines.
using System.Diagnostics;

namespace UnityEngine;

// The host's controls (not Unity API).
public static class StandInPlayer
{
    public static float frameTime = 1f / 30f;
    public static bool quitRequested;
    public static List<string> openedUrls = new();
    public static string resourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
    public static string projectSettingsPath = Path.Combine(AppContext.BaseDirectory, "ProjectSettings");
    public static event Action frameStarted;
    public static TextWriter logWriter = Console.Error;

    internal static readonly List<GameObject> s_objects = new();
    internal static readonly List<MonoBehaviour> s_behaviours = new();
    internal static readonly List<Coroutine> s_coroutines = new();
    internal static readonly List<KeyValuePair<Object, double>> s_pendingDestroy = new();
    internal static bool s_inFrame;
    internal static bool s_afterLateUpdate;
    internal static int s_frame, s_pendingWWW;
    internal static double s_time;
    internal static float s_delta;
    internal static readonly Stopwatch s_clock = Stopwatch.StartNew();

    // A fresh scene and player state. Paths, frameTime, logWriter and event subscribers are kept.
    public static void Reset()
    {
        foreach (GameObject go in s_objects)
        {
            go.m_destroyed = true;
            foreach (Component c in go.m_components) c.m_destroyed = true;
        }
        foreach (Coroutine c in s_coroutines) c.m_done = true;
        s_objects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_pendingDestroy.Clear();
        s_inFrame = s_afterLateUpdate = false; s_frame = 0; s_time = 0; s_delta = 0;
        s_clock.Restart();
        RenderSettings.ResetDefaults();
        Shader.s_registry.Clear();
        Resources.s_cache.Clear();
        Screen.width = 1280; Screen.height = 720;
        Application.ResetState();
        Debug.isDebugBuild = true;
        LayerMask.s_layers = null;
        PlayerPrefs.ClearCache();
        quitRequested = false;
        openedUrls.Clear();
    }

    public static void Tick(int frames = 1) { for (int i = 0; i < frames; i++) Frame(); }

    // done() is checked before each frame; sleeps 1 ms per frame while a WWW is downloading.
    public static bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            Tick();
            if (Volatile.Read(ref s_pendingWWW) > 0) Thread.Sleep(1);
        }
        return done();
    }

    // frameStarted, Time, Start, Update, coroutines, LateUpdate, end-of-frame coroutines, Destroy.
    static void Frame()
    {
        s_inFrame = true;
        try
        {
            foreach (Action a in frameStarted?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            s_frame++;
            s_delta = frameTime;
            s_time += frameTime;
            int n = s_behaviours.Count;
            for (int i = 0; i < n && i < s_behaviours.Count; i++)
            {
                MonoBehaviour b = s_behaviours[i];
                if (!b.m_started && Live(b)) { b.m_started = true; b.Send("Start"); }
            }
            for (int i = 0; i < n && i < s_behaviours.Count; i++)
                if (s_behaviours[i] is { m_started: true } b && Live(b)) b.Send("Update");
            RunCoroutines(false);
            for (int i = 0; i < s_behaviours.Count; i++)
                if (s_behaviours[i] is { m_started: true } b && Live(b)) b.Send("LateUpdate");
            s_afterLateUpdate = true;
            RunCoroutines(true);
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                KeyValuePair<Object, double> p = s_pendingDestroy[i];
                if (p.Value > s_time + 1e-5) continue;
                s_pendingDestroy.RemoveAt(i--);
                if (!p.Key.m_destroyed) p.Key.DestroyNow();
            }
        }
        finally
        {
            s_inFrame = s_afterLateUpdate = false;
            s_objects.RemoveAll(o => o.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
        }
    }

    static bool Live(MonoBehaviour b) => !b.m_destroyed && b.m_awoken && b.enabled && b.m_go.activeInHierarchy;

    static void RunCoroutines(bool endOfFrame)
    {
        int n = s_coroutines.Count;
        for (int i = 0; i < n && i < s_coroutines.Count; i++)
        {
            Coroutine c = s_coroutines[i];
            if (c.m_done) continue;
            if (c.m_owner.m_destroyed || !c.m_owner.m_go.activeInHierarchy) { c.m_done = true; continue; }
            if (endOfFrame ? c.m_kind == Coroutine.EndOfFrame && s_frame >= c.m_frame
                : s_frame > c.m_frame && (c.m_kind == Coroutine.NextFrame || c.m_kind == Coroutine.Seconds && s_time + 1e-5 >= c.m_until))
                c.Step();
        }
    }

    // Messages: found by name on the type and its bases (any visibility, no parameters), cached.
    // Exceptions are logged and the caller goes on; a Start returning IEnumerator runs as a coroutine.
    static readonly Dictionary<(Type, string), MethodInfo> s_msgs = new();
    internal static void Send(MonoBehaviour b, string name)
    {
        MethodInfo m;
        lock (s_msgs)
            if (!s_msgs.TryGetValue((b.GetType(), name), out m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_msgs[(b.GetType(), name)] = m;
            }
        try
        {
            if (m?.Invoke(b, null) is IEnumerator e && name == "Start") b.StartCoroutine(e);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
    }

    internal static void RegisterTree(GameObject go)
    {
        s_objects.Add(go);
        foreach (Component c in go.m_components) if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        foreach (Transform t in go.m_transform.m_children) RegisterTree(t.m_go);
    }
}

public static class Time
{
    /// <summary>
    /// Always StandInPlayer.frameTime, set at the start of each frame and never measured, whereas
    /// Unity's deltaTime is the real, time-scaled length of the last frame.
    /// </summary>
    public static float deltaTime => StandInPlayer.s_delta;
    /// <summary>
    /// Returns the same value as deltaTime because this stub has no Time.timeScale; in Unity,
    /// unscaledDeltaTime ignores the time scale and so differs whenever the scale is not 1.
    /// </summary>
    public static float unscaledDeltaTime => StandInPlayer.s_delta;
    /// <summary>
    /// Grows by frameTime on each Tick, so it counts simulated frames rather than following the
    /// clock as Unity's time does; Reset sets it back to zero.
    /// </summary>
    public static float time => (float)StandInPlayer.s_time;
    public static int frameCount => StandInPlayer.s_frame;
    /// <summary>
    /// Comes from a stopwatch that StandInPlayer.Reset restarts, so it drops to about zero after a
    /// Reset, unlike Unity's, which keeps counting from player start.
    /// </summary>
    public static float realtimeSinceStartup => (float)StandInPlayer.s_clock.Elapsed.TotalSeconds;
}

public class YieldInstruction { }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) => m_Seconds = seconds;
}

// Runs like a nested coroutine: MoveNext is keepWaiting, asked at once and then once per frame.
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

// Yield values: null, a number or anything unknown -> next frame; WaitForSeconds -> once
// Time.time reaches start + t; WaitForEndOfFrame -> end of this frame; IEnumerator (including
// CustomYieldInstruction) -> runs nested at once; Coroutine -> resumes when that one ends.
public sealed class Coroutine : YieldInstruction
{
    internal const int NextFrame = 0, Seconds = 1, EndOfFrame = 2, Other = 3;
    internal readonly MonoBehaviour m_owner;
    internal readonly IEnumerator m_root;
    readonly Stack<IEnumerator> m_stack = new();
    List<Coroutine> m_waiters;
    internal bool m_done;
    internal int m_kind, m_frame;
    internal double m_until;

    internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_owner = owner; m_root = root; m_stack.Push(root); }

    internal void Step()
    {
        while (!m_done)
        {
            IEnumerator top = m_stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { m_done = true; Debug.LogException(e); return; }
            if (m_done) return;
            if (!more)
            {
                m_stack.Pop();
                if (m_stack.Count > 0) continue;
                m_done = true;
                foreach (Coroutine w in m_waiters ?? new List<Coroutine>())
                    if (!w.m_done && !w.m_owner.m_destroyed && w.m_owner.m_go.activeInHierarchy) w.Step();
                return;
            }
            m_frame = StandInPlayer.s_frame;
            switch (top.Current)
            {
                case Coroutine other:
                    if (other.m_done) continue;
                    m_kind = Other;
                    (other.m_waiters ??= new()).Add(this);
                    return;
                case WaitForSeconds w:
                    m_kind = Seconds;
                    m_until = StandInPlayer.s_time + w.m_Seconds;
                    return;
                case WaitForEndOfFrame:
                    m_kind = EndOfFrame;
                    if (!StandInPlayer.s_inFrame || StandInPlayer.s_afterLateUpdate) m_frame++;
                    return;
                case IEnumerator nested:
                    m_stack.Push(nested);
                    continue;
                default:
                    m_kind = NextFrame;
                    return;
            }
        }
    }
}
