// Stand-in for the Unity engine: PlayerPrefs, kept in memory and in a text file.
// File: <Application.persistentDataPath>/PlayerPrefs.txt, one "key=value" line each; the value is
// "s:<text>", "i:<int>" or "f:<float>" (invariant culture); key and value are percent-encoded
// (Uri.EscapeDataString). The file is rewritten on every Set/Delete and on Save, and read again
// when persistentDataPath changes or after a Reset.
using System.Globalization;

namespace UnityEngine;

public static class PlayerPrefs
{
    static readonly object s_lock = new();
    static Dictionary<string, string> s_prefs; // key -> typed value ("s:text", "i:1", "f:0.5")
    static string s_file;
    static CultureInfo Inv => CultureInfo.InvariantCulture;
    static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
    internal static void ClearCache() { lock (s_lock) s_prefs = null; }

    static Dictionary<string, string> Prefs
    {
        get
        {
            if (s_prefs != null && s_file == File) return s_prefs;
            s_prefs = new();
            s_file = File;
            if (System.IO.File.Exists(s_file))
                foreach (string line in System.IO.File.ReadAllLines(s_file))
                    if (line.Split('=') is { Length: 2 } kv) s_prefs[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            return s_prefs;
        }
    }
    static string Get(string key, char type)
    {
        lock (s_lock) return Prefs.TryGetValue(key, out string v) && v.Length > 1 && v[0] == type && v[1] == ':' ? v.Substring(2) : null;
    }
    static void Set(string key, string value) { lock (s_lock) { Prefs[key] = value; Save(); } }

    public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
    public static void SetString(string key, string value) => Set(key, "s:" + value);
    public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Get(key, 'i'), NumberStyles.Integer, Inv, out int v) ? v : defaultValue;
    public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(Inv));
    public static float GetFloat(string key, float defaultValue = 0f) => float.TryParse(Get(key, 'f'), NumberStyles.Float, Inv, out float v) ? v : defaultValue;
    public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", Inv));
    public static bool HasKey(string key) { lock (s_lock) return Prefs.ContainsKey(key); }
    public static void DeleteKey(string key) { lock (s_lock) if (Prefs.Remove(key)) Save(); }
    public static void DeleteAll() { lock (s_lock) { Prefs.Clear(); Save(); } }
    public static void Save()
    {
        lock (s_lock)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in Prefs) sb.Append(Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value) + "\n");
            Directory.CreateDirectory(Path.GetDirectoryName(s_file));
            System.IO.File.WriteAllText(s_file, sb.ToString());
        }
    }
}
