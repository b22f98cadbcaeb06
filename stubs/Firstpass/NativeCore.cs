// Replacement for the FGDKit native plug-in: a real unzip and file MD5 in managed code, and a
// stand-in video player that only records what it was asked to play.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace FGDKit.NativeCore
{
    public static class UnzipHelper
    {
        public const int ERROR_OPEN = 1;
        public const int ERROR_WRITE = 2;

        // Entries must start with one of roots and match one of patterns ('*' matches anything)
        // and none of excepts; each is written to outRootPath under its path less the root. The
        // result: [0] error, [1] entries written, [2] matching entries (computeTotal), [3] bytes
        // written, [4] uncompressed size of the matching entries (computeSize).
        public static int[] Unzip(string srcPath, string outRootPath, string[] roots, string[] patterns, string[] excepts,
            Action<string, int> entryProgress, Action<int, int> intervalProgress, bool decompress, bool computeTotal, bool computeSize)
        {
            int[] result = new int[5];
            ZipArchive zip;
            try { zip = ZipFile.OpenRead(srcPath); }
            catch (Exception) { result[0] = ERROR_OPEN; return result; }
            using (zip)
            {
                var entries = new List<KeyValuePair<ZipArchiveEntry, string>>();
                foreach (var entry in zip.Entries)
                {
                    string rel = Match(entry.FullName, roots, patterns, excepts);
                    if (rel != null && entry.Name.Length > 0) entries.Add(new KeyValuePair<ZipArchiveEntry, string>(entry, rel));
                }
                if (computeTotal) result[2] = entries.Count;
                if (computeSize) foreach (var e in entries) result[4] += (int)e.Key.Length;
                if (!decompress) return result;
                try
                {
                    foreach (var e in entries)
                    {
                        string dest = Path.Combine(outRootPath, e.Value);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.Key.ExtractToFile(dest, true);
                        result[1]++;
                        result[3] += (int)e.Key.Length;
                        if (entryProgress != null) entryProgress(e.Key.FullName, result[1]);
                        if (intervalProgress != null) intervalProgress(result[1], entries.Count);
                    }
                }
                catch (Exception) { result[0] = ERROR_WRITE; }
            }
            return result;
        }

        static string Match(string name, string[] roots, string[] patterns, string[] excepts)
        {
            string rel = null;
            foreach (var root in roots ?? new[] { string.Empty })
            {
                string prefix = root.Length > 0 ? root.TrimEnd('/') + "/" : root;
                if (name.StartsWith(prefix, StringComparison.Ordinal)) { rel = name.Substring(prefix.Length); break; }
            }
            if (rel == null || (patterns != null && !AnyGlob(name, patterns)) || (excepts != null && AnyGlob(name, excepts)))
            {
                return null;
            }
            return rel;
        }

        static bool AnyGlob(string name, string[] globs)
        {
            foreach (var glob in globs)
            {
                if (Regex.IsMatch(name, "^" + Regex.Escape(glob).Replace("\\*", ".*") + "$")) return true;
            }
            return false;
        }
    }

    public static class NativeCommon
    {
        // The native interface table; only the fifth entry, the file MD5, is used by the project.
        public static object[] GetInterfaces()
        {
            Func<string, string> fileMd5 = FileMd5;
            return new object[] { null, null, null, null, fileMd5 };
        }

        static string FileMd5(string path)
        {
            if (!File.Exists(path)) return string.Empty;
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
            }
        }
    }

    public class VideoPlayer
    {
        public static readonly List<string> played = new List<string>();
        public static VideoPlayer current;
        public string path;

        public static VideoPlayer Play(string path)
        {
            played.Add(path);
            current = new VideoPlayer { path = path };
            return current;
        }

        public static void Destory()
        {
            current = null;
        }
    }
}
