// Stand-in for the Unity engine: Application, Screen, SystemInfo and Debug logging.
using System.Security.Cryptography;

namespace UnityEngine;

public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;

    static readonly string s_root = Path.Combine(Path.GetTempPath(), "unity-standin");
    /// <summary>
    /// These paths are settable and sit under the temp folder in this stub, unlike Unity, where
    /// they are read-only.
    /// </summary>
    public static string dataPath { get; set; } = Path.Combine(s_root, "data");
    public static string streamingAssetsPath { get; set; } = Path.Combine(s_root, "data", "StreamingAssets");
    public static string persistentDataPath { get; set; } = Path.Combine(s_root, "persistent");
    public static string temporaryCachePath { get; set; } = Path.Combine(s_root, "cache");
    public static RuntimePlatform platform { get; set; }
    public static bool isEditor { get; set; }
    /// <summary>
    /// Always true in this stub, unlike Unity, where it is false in the editor outside Play mode.
    /// </summary>
    public static bool isPlaying => true;
    public static NetworkReachability internetReachability { get; set; }
    public static string version { get; set; } = "1.0";

    static Application() => ResetState();
    internal static void ResetState()
    {
        platform = RuntimePlatform.WindowsPlayer;
        isEditor = false;
        internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    /// <summary>
    /// Only sets a flag here, unlike Unity, which ends the player.
    /// </summary>
    public static void Quit() => StandInPlayer.quitRequested = true;
    /// <summary>
    /// Records the URL instead of opening it as Unity does.
    /// </summary>
    public static void OpenURL(string url) => StandInPlayer.openedUrls.Add(url);
    internal static void RaiseLog(string condition, string stackTrace, LogType type)
    {
        try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch (Exception) { }
    }
}

public static class Screen
{
    public static int width { get; set; } = 1280;
    public static int height { get; set; } = 720;
}

public static class SystemInfo
{
    public static int processorCount => Environment.ProcessorCount;
    public static string deviceUniqueIdentifier { get; set; } =
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
}

// Each call writes one line to StandInPlayer.logWriter and raises Application.logMessageReceived.
public static class Debug
{
    public static bool isDebugBuild { get; set; } = true;
    static readonly object s_lock = new();

    public static void Log(object message) => Write(LogType.Log, message);
    public static void Log(object message, Object context) => Write(LogType.Log, message);
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
    public static void LogException(Exception exception) => LogException(exception, null);
    public static void LogException(Exception e, Object context)
    {
        string stack = e.StackTrace ?? "", at = stack.Split('\n')[0].Trim();
        Write(LogType.Exception, e.GetType().Name + ": " + e.Message, stack, at.Length > 0 ? " (" + at + ")" : "");
    }

    static void Write(LogType type, object message, string stack = "", string where = "")
    {
        string msg = message?.ToString() ?? "Null";
        TextWriter w = StandInPlayer.logWriter;
        if (w != null) lock (s_lock) { w.WriteLine((type == LogType.Log ? "" : type + ": ") + msg + where); w.Flush(); }
        Application.RaiseLog(msg, stack, type);
    }
}
