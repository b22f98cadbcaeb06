// Stand-in for the Unity engine: Resources.Load from the player's resources folder.
//
// Resources.Load(path) looks in StandInPlayer.resourcesPath for path + ".prefab", ".png",
// ".jpg", ".jpeg", ".txt", ".xml", ".bytes", ".json" (in that order) and returns the first
// asset that fits the requested type: .prefab -> GameObject, images -> Texture2D, others ->
// TextAsset. Assets are cached per file, so a path gives the same object each time.
//
// Prefab text format (the plainest form of a prefab this stand-in reads):
//   - one game object per line; blank lines and lines whose first non-space char is '#' are skipped;
//   - indentation is two spaces per level: a line at level n+1 is a child of the nearest line
//     above it at level n; the first line is the single root (level 0); tabs are not allowed;
//   - a line is "name" or "name: Type1, Type2" (the name runs up to the first ':' and is trimmed);
//     each type is resolved by full name, then by simple name, across the loaded assemblies
//     (and the assemblies they reference) and must derive from Component; an unknown type is
//     logged as an error and skipped; Transform is implied;
//   - a leading '-' before the name makes the object inactive (activeSelf false).
// Example:
//   UIMsgBoxForm
//     Msg: UILabel
//     -OkBtn
//       Label: UILabel
// A prefab asset gets no messages and is not part of the scene; Instantiate makes a scene copy.

namespace UnityEngine;

public static class Resources
{
    internal static readonly Dictionary<string, Object> s_cache = new();
    static readonly string[] s_exts = { ".prefab", ".png", ".jpg", ".jpeg", ".txt", ".xml", ".bytes", ".json" };

    public static Object Load(string path) => Load(path, typeof(Object));
    public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    public static Object Load(string path, Type systemTypeInstance)
    {
        if (string.IsNullOrEmpty(path)) return null;
        foreach (string ext in s_exts)
        {
            string file = Path.Combine(StandInPlayer.resourcesPath, path) + ext;
            if (!s_cache.TryGetValue(file, out Object asset) || !asset)
            {
                if (!File.Exists(file) || (asset = LoadFile(file, ext)) == null) continue;
                s_cache[file] = asset;
            }
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
        }
        return null;
    }

    static Object LoadFile(string file, string ext)
    {
        if (ext == ".prefab") return ParsePrefab(File.ReadAllLines(file), file);
        byte[] bytes = File.ReadAllBytes(file);
        string name = Path.GetFileNameWithoutExtension(file);
        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
        {
            var t = new Texture2D(2, 2) { name = name };
            return t.LoadImage(bytes) ? t : null;
        }
        return new TextAsset(bytes) { name = name };
    }

    static GameObject ParsePrefab(string[] lines, string file)
    {
        var stack = new List<GameObject>();
        for (int n = 0; n < lines.Length; n++)
        {
            string body = lines[n].Trim(), where = file + ":" + (n + 1) + ": ";
            if (body.Length == 0 || body[0] == '#') continue;
            int indent = lines[n].Length - lines[n].TrimStart().Length;
            if (lines[n].TrimStart(' ').Length != lines[n].TrimStart().Length || indent % 2 != 0 || indent / 2 > stack.Count || (indent == 0) != (stack.Count == 0))
                throw new FormatException(where + "bad indentation");
            int level = indent / 2, colon = body.IndexOf(':');
            bool inactive = body[0] == '-';
            var go = new GameObject((colon < 0 ? body : body.Substring(0, colon)).Substring(inactive ? 1 : 0).Trim(), true);
            if (level > 0) go.transform.SetParentRaw(stack[level - 1].transform);
            stack.RemoveRange(level, stack.Count - level);
            stack.Add(go);
            foreach (string tn in colon < 0 ? new string[0] : body.Substring(colon + 1).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (FindType(tn) is Type t) go.AddComponent(t);
                else Debug.LogError(where + "unknown component type '" + tn + "'");
            go.m_activeSelf = !inactive;
        }
        return stack.Count > 0 ? stack[0] : null;
    }

    static readonly Dictionary<string, Type> s_types = new();
    static Type FindType(string name)
    {
        if (s_types.TryGetValue(name, out Type found) && found != null) return found;
        Assembly[] asms = LoadReferenced();
        foreach (Assembly a in asms) found ??= Fits(a.GetType(name));
        foreach (Assembly a in asms)
        {
            if (found != null) break;
            Type[] types;
            try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            found = Array.Find(types, t => t != null && t.Name == name && Fits(t) != null);
        }
        return s_types[name] = found;
    }
    static Type Fits(Type t) => t != null && typeof(Component).IsAssignableFrom(t) ? t : null;

    // The loaded assemblies and, transitively, the ones they reference (a script's may not be loaded yet).
    static Assembly[] LoadReferenced()
    {
        var all = new Dictionary<string, Assembly>();
        var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
        while (queue.Count > 0)
        {
            Assembly a = queue.Dequeue();
            if (!all.TryAdd(a.FullName, a)) continue;
            foreach (AssemblyName r in a.GetReferencedAssemblies())
                if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && r.Name != "netstandard" && !all.ContainsKey(r.FullName))
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
        }
        return new List<Assembly>(all.Values).ToArray();
    }
}
