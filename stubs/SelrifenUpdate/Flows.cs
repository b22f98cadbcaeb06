// Stand-in for the hot-update library: the update flows, run one step per Update call, and the version xml files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Xml;

namespace Selrifen.Update.Manager
{
    // What the stand-in reads from RemoteVersion.xml.
    class Remote
    {
        public string App = "", Res = "", Base = "", Login = "";
        public RFile Apk;
        public List<RFile> Files = new List<RFile>();
        public Dictionary<string, RFile> ByName = new Dictionary<string, RFile>();
        public object[] Reserved = new object[0];
    }

    public partial class UpdateManager
    {
        // Flow ids = UIUpdateForm.FlowEnumCopy.
        const int FTrans = 0, FLocal = 1, FRemote = 2, FClient = 3, FCheck = 9, FRepair = 10, FFinish = 11;

        void Begin(int f)
        {
            cur = f; prTotal = prDone = 0; shown = null;
            Write("flow " + f);
            Action<object> cb = beginCb;
            if (cb != null) Safe(() => cb(f));
            Action<int> step = flowCb;
            if (step != null) Safe(() => step(f));
        }

        void Finish(bool ok, int code)
        {
            Write("update finished: " + ok + " " + code);
            running = false; cur = -1; shown = null;
            Action<bool, int> cb = finishCb;
            if (cb != null) Safe(() => cb(ok, code));
        }

        IEnumerator Flows()
        {
            remote = null;
            // 1. transfer the in-app resources when the store's local xml is missing or from another app version
            byte[] inAppXml = ReadInApp(inAppXmlPath);
            string inAppVer = inAppXml != null ? Text(Parse(inAppXml), "local_info/local_app_version") : inAppApp;
            string storeVer = File.Exists(localXml) ? Text(Load(localXml), "local_info/local_app_version") : null;
            if (storeVer == null || storeVer != inAppVer)
            {
                Begin(FTrans);
                if (freeMB < unzipMB)
                {
                    Action<int> disk = diskCb;
                    if (disk != null) Safe(() => disk(unzipMB));
                    Finish(false, -19);
                    yield break;
                }
                yield return null;
                if (File.Exists(assetDir) && unzipFn != null)
                {
                    int e = -1;
                    try { e = unzipFn(assetDir, storeDir); } catch (Exception x) { Err("unzip: " + x); }
                    if (e != 0) { Finish(false, -11); yield break; }
                }
                else
                {
                    List<string> files = TransList();
                    if (files == null) { Finish(false, -16); yield break; }
                    prTotal = files.Count;
                    var sw = Stopwatch.StartNew();
                    foreach (string rel in files)
                    {
                        if (!Copy(Path.Combine(assetDir, rel), StorePath(rel))) { Finish(false, -16); yield break; }
                        prDone++;
                        if (sw.ElapsedMilliseconds > 30) { yield return null; sw.Restart(); }
                    }
                }
                // no in-app xml: nothing to copy, and Flow2 reports the missing local xml
                if (inAppXml == null) Err("no in-app LocalVersion.xml at " + inAppXmlPath);
                else if (!Save(localXml, inAppXml)) { Finish(false, -16); yield break; }
                transRes = true;
                yield return null;
            }

            // 2. the store's local xml
            Begin(FLocal);
            yield return null;
            int r = ReadLocal();
            if (r != 0) { Finish(false, r); yield break; }

            // 3. the remote xml
            if (onlyTrans) { Finish(true, 5); yield break; }
            Begin(FRemote);
            string saved = storeDir + "/RemoteVersion.xml", from = verUrl;
            byte[] data = null;
            if (remoteSaved && File.Exists(saved)) data = Try(() => File.ReadAllBytes(saved));
            else
            {
                Task<byte[]> t = Task.Run(() =>
                {
                    foreach (string u in Mirrors(verUrl, xmlCdns))
                    {
                        byte[] b = Try(() => ReadAll(u));
                        if (b != null && b.Length > 0) { from = u; return b; }
                    }
                    return null;
                });
                while (!t.IsCompleted) yield return null;
                data = t.Result;
                if (data != null && !Save(saved, data)) Err("cannot save " + saved);
            }
            if (data == null) { Finish(false, -3); yield break; }
            remote = ParseRemote(data, from);
            if (remote == null) { Finish(false, -14); yield break; }
            yield return null;

            // 4. a newer client: ask, fetch the package, hand it over
            if (Newer(remote.App, localApp))
            {
                Begin(FClient);
                RFile apk = remote.Apk;
                bool ok = false;
                if (apk != null)
                {
                    resumed = false;
                    Action<int, bool> notice = noticeCb;
                    if (notice != null) Safe(() => notice((int)Math.Min(apk.Size, int.MaxValue), true));
                    while (!resumed) yield return null;
                    apkPath = StorePath(Path.GetFileName(apk.Name.Split('?')[0].Replace('\\', '/')));
                    DSet s = flowSet = new DSet { Kind = 0, Total = apk.Size };
                    shown = s;
                    Queue(s, new List<RFile> { apk }, f => f.Name, f => apkPath, null);
                    while (!s.Finished) yield return null;
                    ok = s.Failed == 0;
                }
                Action<bool> client = clientCb;
                if (client != null) Safe(() => client(ok));
                if (ok) { Finish(true, 3); yield break; }
                while (true) yield return null; // the form offers Restart
            }

            // 5. newer resources: check the launch files, fetch the missing ones, record the version
            if (Newer(remote.Res, localRes))
            {
                Begin(FCheck);
                var need = new List<RFile>();
                long sum = 0;
                foreach (RFile f in remote.Files) if (!f.Background) prTotal++;
                var sw = Stopwatch.StartNew();
                foreach (RFile f in remote.Files)
                {
                    if (f.Background) continue;
                    if (!Has(f, true)) { need.Add(f); sum += f.Size; }
                    prDone++;
                    if (sw.ElapsedMilliseconds > 30) { yield return null; sw.Restart(); }
                }
                yield return null;
                if (need.Count > 0)
                {
                    resumed = false;
                    Action<int, bool> notice = noticeCb;
                    if (notice != null) Safe(() => notice((int)Math.Min(sum, int.MaxValue), false));
                    while (!resumed) yield return null;
                    Begin(FRepair);
                    DSet s = flowSet = Queue(0, need);
                    s.Total = sum;
                    shown = s;
                    while (!s.Finished) yield return null;
                    if (s.Failed > 0) { Finish(false, -18); yield break; }
                }
                if (!SetLocalRes(remote.Res)) { Finish(false, -13); yield break; }
                yield return null;
            }
            Begin(FFinish);
            Finish(true, 1);
        }

        // Files of the in-app folder to copy (relative, '/'), or null when it cannot be read.
        List<string> TransList()
        {
            try
            {
                var list = new List<string>();
                if (Path.GetFullPath(assetDir).TrimEnd('/') == Path.GetFullPath(storeDir).TrimEnd('/')) return list;
                foreach (string p in Directory.GetFiles(assetDir, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(assetDir, p).Replace('\\', '/');
                    if (rel != "LocalVersion.xml" && rel != "RemoteVersion.xml" && !rel.StartsWith("SelrifenUpdate/")) list.Add(rel);
                }
                list.Sort(StringComparer.Ordinal);
                return list;
            }
            catch (Exception e) { Err("transfer: " + e.Message); return null; }
        }

        bool Copy(string src, string dst)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(dst)); File.Copy(src, dst, true); return true; }
            catch (Exception e) { Err("copy " + src + ": " + e.Message); return false; }
        }

        bool Save(string path, byte[] data)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); return true; }
            catch (Exception e) { Err("save " + path + ": " + e.Message); return false; }
        }

        T Try<T>(Func<T> f) where T : class
        {
            try { return f(); } catch (Exception e) { Err(e.Message); return null; }
        }

        // The in-app local xml: a file, an entry of the package ("jar:file://x.apk!/assets/..."), or assets/LocalVersion.xml in a zip data path.
        byte[] ReadInApp(string path)
        {
            if (File.Exists(path)) return Try(() => File.ReadAllBytes(path));
            string zip = assetDir, entry = "assets/LocalVersion.xml";
            int bang = (path ?? "").IndexOf("!/");
            if (bang > 0)
            {
                zip = path.Substring(0, bang).Replace("jar:", "");
                entry = path.Substring(bang + 2);
                if (zip.StartsWith("file:")) zip = new Uri(zip).LocalPath;
            }
            if (!File.Exists(zip)) return null;
            return Try(() =>
            {
                using (ZipArchive z = ZipFile.OpenRead(zip))
                {
                    ZipArchiveEntry e = z.GetEntry(entry);
                    if (e == null) return null;
                    using (Stream s = e.Open())
                    using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
                }
            });
        }

        static XmlDocument Parse(byte[] data)
        {
            try
            {
                var d = new XmlDocument { XmlResolver = null };
                using (var m = new MemoryStream(data)) d.Load(m);
                return d;
            }
            catch (Exception) { return null; }
        }

        static XmlDocument Load(string path)
        {
            try { return Parse(File.ReadAllBytes(path)); } catch (Exception) { return null; }
        }

        static string Text(XmlNode n, string path)
        {
            XmlNode x = n == null ? null : n.SelectSingleNode(path);
            return x == null ? "" : x.InnerText.Trim();
        }

        // Reads the store's local xml: 0, -7 missing, -12 unparseable.
        int ReadLocal()
        {
            if (!File.Exists(localXml)) return -7;
            XmlDocument d = Load(localXml);
            if (d == null || d.DocumentElement == null) return -12;
            localApp = Text(d, "local_info/local_app_version");
            localRes = Text(d, "local_info/local_patch_res_version");
            verUrl = Text(d, "local_info/VersionInfoURL");
            return 0;
        }

        bool SetLocalRes(string v)
        {
            try
            {
                XmlDocument d = Load(localXml);
                XmlElement root = d.DocumentElement;
                XmlNode n = root.SelectSingleNode("local_patch_res_version") ?? root.AppendChild(d.CreateElement("local_patch_res_version"));
                n.InnerText = v;
                d.Save(localXml);
                localRes = v;
                return true;
            }
            catch (Exception e) { Err("local xml: " + e.Message); return false; }
        }

        // The remote xml (null when unparseable); relative urls resolve against ResUrl, ResUrl against the xml's url.
        static Remote ParseRemote(byte[] data, string xmlUrl)
        {
            try
            {
                XmlElement r = Parse(data).DocumentElement;
                if (r.Name != "ResourceVersion") return null;
                var m = new Remote { App = Text(r, "AppVersion"), Res = Text(r, "ResVersion"), Login = Text(r, "AlreadyLoginServer") };
                m.Base = Resolve(xmlUrl ?? "", Text(r, "ResUrl"));
                if (m.Base.Length > 0 && !m.Base.EndsWith("/") && !m.Base.EndsWith("\\")) m.Base += "/";
                if (r.SelectSingleNode("App") is XmlElement a)
                    m.Apk = new RFile { Name = Resolve(m.Base, a.GetAttribute("url")), Size = Size(a), Md5 = a.GetAttribute("md5").Trim() };
                foreach (XmlElement e in r.SelectNodes("Files/File"))
                {
                    var f = new RFile { Name = e.GetAttribute("name").Trim().Replace('\\', '/').TrimStart('/'), Size = Size(e), Md5 = e.GetAttribute("md5").Trim(),
                        Background = string.Equals(e.GetAttribute("background").Trim(), "true", StringComparison.OrdinalIgnoreCase) };
                    if (f.Name.Length == 0 || m.ByName.ContainsKey(f.Name)) continue;
                    m.Files.Add(f);
                    m.ByName[f.Name] = f;
                }
                var items = new List<object>();
                foreach (XmlNode n in r.SelectNodes("Reserved/Item")) items.Add(n.InnerText);
                m.Reserved = items.ToArray();
                return m;
            }
            catch (Exception) { return null; }
        }

        static long Size(XmlElement e)
        {
            string s = e.GetAttribute("size").Trim();
            return s.Length == 0 ? 0 : long.Parse(s);
        }

        // Dotted numbers, compared part by part (missing parts are 0).
        static bool Newer(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return false;
            string[] x = a.Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = 0, q = 0;
                if (i < x.Length) long.TryParse(x[i].Trim(), out p);
                if (i < y.Length) long.TryParse(y[i].Trim(), out q);
                if (p != q) return p > q;
            }
            return false;
        }
    }
}
