// Stand-in for the Unity engine: PlayerPrefs, kept in memory and in a text file.
// File: <Application.persistentDataPath>/PlayerPrefs.txt, one "key=value" line each, value being
// "s:<text>", "i:<int>" or "f:<float>" (invariant culture); keys and texts are percent-encoded
// (Uri.EscapeDataString). The file is rewritten on every Set/Delete and on Save, and read again
// when persistentDataPath changes or after a Reset.
using System.Globalization;

namespace UnityEngine;

public static class PlayerPrefs
{
    static readonly object s_lock = new();
    static Dictionary<string, object> s_prefs;
    static string s_loadedFrom;
    static CultureInfo Inv => CultureInfo.InvariantCulture;

    internal static void ClearCache() { lock (s_lock) s_prefs = null; }
    static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

    static Dictionary<string, object> Prefs
    {
        get
        {
            string file = FilePath;
            if (s_prefs != null && s_loadedFrom == file) return s_prefs;
            s_prefs = new();
            s_loadedFrom = file;
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0 || line.Length < eq + 3 || line[eq + 2] != ':') continue;
                    string key = Unescape(line.Substring(0, eq)), v = line.Substring(eq + 3);
                    if (line[eq + 1] == 's') s_prefs[key] = Unescape(v);
                    else if (line[eq + 1] == 'i' && int.TryParse(v, NumberStyles.Integer, Inv, out int i)) s_prefs[key] = i;
                    else if (line[eq + 1] == 'f' && float.TryParse(v, NumberStyles.Float, Inv, out float f)) s_prefs[key] = f;
                }
            return s_prefs;
        }
    }

    static string Escape(string s) => Uri.EscapeDataString(s);
    static string Unescape(string s) => Uri.UnescapeDataString(s);

    static T Get<T>(string key, T def) { lock (s_lock) return Prefs.TryGetValue(key, out object v) && v is T t ? t : def; }
    static void Set(string key, object value) { lock (s_lock) { Prefs[key] = value; Write(); } }
    static void Write()
    {
        var sb = new StringBuilder();
        foreach (KeyValuePair<string, object> p in Prefs)
            sb.Append(Escape(p.Key)).Append('=').Append(p.Value switch
            {
                string s => "s:" + Escape(s),
                int i => "i:" + i.ToString(Inv),
                _ => "f:" + ((float)p.Value).ToString("R", Inv),
            }).Append('\n');
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, sb.ToString());
    }

    public static string GetString(string key) => Get(key, "");
    public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public static void SetString(string key, string value) => Set(key, value ?? "");
    public static int GetInt(string key) => Get(key, 0);
    public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
    public static void SetInt(string key, int value) => Set(key, value);
    public static float GetFloat(string key) => Get(key, 0f);
    public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
    public static void SetFloat(string key, float value) => Set(key, value);
    public static bool HasKey(string key) { lock (s_lock) return Prefs.ContainsKey(key); }
    public static void DeleteKey(string key) { lock (s_lock) if (Prefs.Remove(key)) Write(); }
    public static void DeleteAll() { lock (s_lock) { Prefs.Clear(); Write(); } }
    public static void Save() { lock (s_lock) Write(); }
}
