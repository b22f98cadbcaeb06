using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Selrifen.Update
{
    // The update screens' texts, read once from Updatelanguage.txt in StreamingAssets: lines of
    // "key=value", where "\n" in a value stands for a line break.
    public static class Updatelanguage
    {
        const string FILE_NAME = "/Updatelanguage.txt";
        static Dictionary<string, string> s_strings;
        static string s_loadedFrom;

        // The key itself when the file has no such text.
        public static string GetStringByName(string key)
        {
            string path = Application.streamingAssetsPath + FILE_NAME;
            if (s_strings == null || s_loadedFrom != path)
            {
                s_strings = new Dictionary<string, string>();
                s_loadedFrom = path;
                byte[] data = Raldania.Start.GameStart.ReadStreamingAsset(path);
                if (data != null)
                {
                    foreach (var line in new StreamReader(new MemoryStream(data)).ReadToEnd().Replace("\r\n", "\n").Split('\n'))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) s_strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
                    }
                }
            }
            string text;
            return s_strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
