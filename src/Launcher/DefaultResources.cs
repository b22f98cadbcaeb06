/*
 * The list of bundle MD5s is loaded once, when the DefaultResources singleton initialises, from
 * the text resource Default/BundleInfoList. It is parsed into an id-to-MD5 map that later lookups
 * read.
 */
using System.Collections.Generic;
using FGDKit.Base;
using UnityEngine;

namespace Launcher
{
    // Resources the app ships with; for now the MD5 list of its in-app bundles.
    public class DefaultResources : MonoSingleton<DefaultResources>
    {
        const string BUNDLE_INFO_PATH = "Default/BundleInfoList";

        public BundleInfoList bundleInfoList;

        protected override void OnInitialize()
        {
            var asset = Resources.Load<TextAsset>(BUNDLE_INFO_PATH);
            // A missing resource gives an empty list, so every lookup returns an empty string.
            bundleInfoList = new BundleInfoList(asset != null ? asset.text : string.Empty);
        }
    }

    // Lines of "bundle id<TAB>md5".
    public class BundleInfoList
    {
        readonly Dictionary<string, string> m_md5 = new Dictionary<string, string>();

        public BundleInfoList(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                // Lines are trimmed, which removes a trailing "\r". Lines without exactly one tab
                // are skipped, and a repeated id keeps its last MD5.
                var parts = line.Trim().Split('\t');
                if (parts.Length == 2) m_md5[parts[0]] = parts[1];
            }
        }

        public string GetInAppBundleMd5(string id)
        {
            string md5;
            return m_md5.TryGetValue(id, out md5) ? md5 : string.Empty;
        }
    }
}
