// Stand-in for the hot-update library: the public methods GameStart calls by name (no overloads, exact return types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Selrifen.Update.Manager
{
    // Callbacks run on the thread that calls Update (or the called method); downloads run on worker threads.
    public partial class UpdateManager
    {
        Action<string> logD, logE, logW;
        Func<string, string, int> unzipFn;
        Func<string, string> md5Fn, inAppMd5;
        Action<int> flowCb, diskCb;
        Action<bool> clientCb;
        Action<int, bool> noticeCb;
        Action<object> beginCb;
        Action<bool, int> finishCb;
        string localXml = "", inAppXmlPath = "", assetDir = "", storeDir = ".", inAppApp = "";
        string localApp = "", localRes = "", verUrl = "", apkPath = "";
        string[] xmlCdns, assetCdns;
        int processNum = 2, freeMB = int.MaxValue, unzipMB, cur = -1, prTotal, prDone, preloaded;
        float preloadTotal;
        bool onlyTrans, remoteSaved, running, transRes;
        volatile bool resumed;
        IEnumerator flow;
        Remote remote;
        DSet shown, flowSet, baseSet, sceneSet;
        List<RFile> baseFiles;
        bool baseQueued;

        void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Err("callback: " + e); }
        }

        // Logs go through Update, so the game's log functions run on its thread.
        void Post(Action a) { lock (mainQueue) mainQueue.Add(a); }
        void Err(string s) { Action<string> l = logE; if (l != null) Post(() => l("[SelrifenUpdate] " + s)); }
        void Write(string s)
        {
            Action<string> w = logW ?? logD;
            if (w != null) Post(() => w("[SelrifenUpdate] " + s));
        }

        public bool Running() { return running; }
        public void RegisterLog(Action<string> debug, Action<string> error, Action<string> write) { logD = debug; logE = error; logW = write; }
        public bool UseCUncompress() { return true; }
        public void Set_C_UncompressFun(Func<string, string, int> unzip) { unzipFn = unzip; }
        public void RegCCheckMd5(Func<string, string> fileMd5) { md5Fn = fileMd5; }

        public void Initialize(string localXmlPath, string inAppLocalXmlPath, string inAssetXmlDir, string storeDir, int pType,
            int processNum, bool onlyUseTransRes, bool alreadyDownloadRemoteXml, bool playVideo)
        {
            localXml = localXmlPath ?? "";
            inAppXmlPath = inAppLocalXmlPath ?? "";
            assetDir = inAssetXmlDir ?? "";
            this.storeDir = (storeDir ?? ".").TrimEnd('/', '\\');
            this.processNum = processNum;
            onlyTrans = onlyUseTransRes;
            remoteSaved = alreadyDownloadRemoteXml;
        }

        // Inputs the stand-in has no use for: platform, video, downloader mark, device id, cache size, in-app/last res versions.
        public void SetDownloaderMark(bool mark) { }
        public void SetUpdateFlowCallBack(Action<int> onStepBegin) { flowCb = onStepBegin; }
        public void SetImeiOrMacOrIdfa(string id) { }
        public void Set_NoticeDiskSpaceCallBack(Action<int> needMB) { diskCb = needMB; }

        public void SetTransData(string inAppClientVersion, string inAssetXmlDir, int freeSpaceMB, int unCompressSizeMB,
            int diskCacheSizeMB, string inAppResVersion, string lastResVersion)
        {
            inAppApp = inAppClientVersion ?? "";
            if (!string.IsNullOrEmpty(inAssetXmlDir)) assetDir = inAssetXmlDir;
            freeMB = freeSpaceMB;
            unzipMB = unCompressSizeMB;
        }

        public void SetBackupCdn(string[] remoteXmlCdns, string[] assetCdns) { xmlCdns = remoteXmlCdns; this.assetCdns = assetCdns; }
        public void SetClientDownClientFunc(Action<bool> onClientDownloaded, object unused) { clientCb = onClientDownloaded; }
        public void SetDownloadNoticeFunc(Action<int, bool> notice) { noticeCb = notice; }
        public void SetOnFlowBeginCallback(Action<object> onFlowBegin) { beginCb = onFlowBegin; }
        public void SetInAppBundleMd5CallBack(Func<string, string> inAppBundleMd5) { inAppMd5 = inAppBundleMd5; }
        public void SetFinishCallback(Action<bool, int> finish) { finishCb = finish; }

        // The flows start on the next Update; a second start while running is ignored.
        public void StartUpdate()
        {
            if (running) return;
            running = true; transRes = false; resumed = false; cur = -1;
            flow = Flows();
        }

        // Runs queued callbacks, then one step of the current flow.
        public void Update()
        {
            Action[] q;
            lock (mainQueue) { q = mainQueue.ToArray(); mainQueue.Clear(); }
            foreach (Action a in q) Safe(a);
            IEnumerator f = flow;
            if (f == null) return;
            bool more;
            try { more = f.MoveNext(); }
            catch (Exception e)
            {
                Err("flow: " + e);
                if (flow == f) { flow = null; Finish(false, -1); }
                return;
            }
            if (!more && flow == f) flow = null;
        }

        public void AbortFlows()
        {
            flow = null; running = false; resumed = false; cur = -1; shown = null;
            Drop(flowSet, true);
            flowSet = null;
        }

        public bool CurrentFlowIsEmtpy() { return cur < 0; }
        public int GetCurFlowType() { return cur < 0 ? FFinish : cur; }

        // {title, total, progress, speed flag}: bytes while fetching (flag true), else file counts.
        public object[] GetDownloadInfo(string title, int total, int progress, bool speed)
        {
            DSet s = shown;
            string t = title ?? "";
            if (s == null) return new object[] { t, prTotal, prDone, false };
            return new object[] { t, (int)Math.Min(s.Total, int.MaxValue), (int)Math.Clamp(Interlocked.Read(ref s.Done), 0, int.MaxValue), true };
        }

        public object[] GetVersionInfo(string app, string res)
        {
            Remote r = remote;
            return new object[] { r != null && r.App.Length > 0 ? r.App : localApp, r != null && r.Res.Length > 0 ? r.Res : localRes };
        }

        public string GetRemoteAppVersion() { return remote == null ? "" : remote.App; }
        public string GetRemoteResVersion() { return remote == null ? "" : remote.Res; }
        public void CurrentFlowResume() { resumed = true; }
        public bool IsTransRes() { return transRes; }
        public string GetApkPath() { return apkPath; }
        public Action SetRestartCallBack() { return Restart; }
        public void Restart() { AbortFlows(); StartUpdate(); }
        public void ResetDiskFreeSpace(int freeMB) { this.freeMB = freeMB; }

        public bool ShowPreloadPregress() { return preloadTotal > 0 && preloaded < preloadTotal; }
        public float GetPreloadTotal() { return preloadTotal; }
        public int GetPreloadedCount() { return preloaded; }
        public void SetPreloadTotal(int total) { preloadTotal = total; }
        public void SetPreloadedCount(int count) { preloaded = count; }

        // The remote (this run's, else the saved RemoteVersion.xml) names a newer resource version than the store's local xml.
        public bool CheckLaunchGameUpdateRes()
        {
            Remote r = R();
            return r != null && ReadLocal() == 0 && Newer(r.Res, localRes);
        }

        public Dictionary<string, string> GetMd5InAppBundles()
        {
            var d = new Dictionary<string, string>();
            Remote r = R();
            if (r == null || inAppMd5 == null) return d;
            foreach (RFile f in r.Files)
            {
                string m = null;
                try { m = inAppMd5(f.Name); } catch (Exception e) { Err("in-app md5: " + e.Message); }
                if (!string.IsNullOrEmpty(m)) d[f.Name] = m;
            }
            return d;
        }

        public string GetAlreadyLoginServer() { Remote r = R(); return r == null ? "" : r.Login; }
        public object[] GetReservedInfo() { Remote r = R(); return r == null ? new object[0] : (object[])r.Reserved.Clone(); }

        Remote R()
        {
            string p = storeDir + "/RemoteVersion.xml";
            if (remote == null && File.Exists(p))
            {
                if (verUrl.Length == 0) ReadLocal();
                byte[] b = Try(() => File.ReadAllBytes(p));
                if (b != null) remote = ParseRemote(b, verUrl.Length > 0 ? verUrl : p);
            }
            return remote;
        }

        RFile Listed(string name)
        {
            Remote r = R();
            RFile f = null;
            if (r != null && name != null) r.ByName.TryGetValue(name.Replace('\\', '/').TrimStart('/'), out f);
            return f;
        }

        // ---- background (base) and scene downloads ----

        // The base set: the named files (null = all the remote lists) that are not in the store yet.
        public void SetBackDownloadTotalSize(List<string> names)
        {
            Drop(baseSet, false);
            baseSet = new DSet { Kind = 3 };
            baseFiles = new List<RFile>();
            baseQueued = false;
            Remote r = R();
            if (r == null) return;
            var seen = new HashSet<RFile>();
            foreach (RFile f in names == null ? r.Files : ListedAll(names))
                if (seen.Add(f) && !Has(f, true)) { baseFiles.Add(f); baseSet.Total += f.Size; }
        }

        List<RFile> ListedAll(List<string> names)
        {
            var l = new List<RFile>();
            foreach (string n in names) { RFile f = Listed(n); if (f != null) l.Add(f); }
            return l;
        }

        public int GetTotalBaseResSize() { return baseSet == null ? 0 : (int)Math.Min(baseSet.Total, int.MaxValue); }

        public void BackDownloadTotalData()
        {
            if (baseSet == null || baseQueued) return;
            baseQueued = true;
            Queue(baseSet, baseFiles, f => ResUrl(f.Name), f => StorePath(f.Name), null);
        }

        public int GetTotalDownloadedSize()
        {
            return baseSet == null ? 0 : (int)Math.Clamp(Interlocked.Read(ref baseSet.Done), 0, int.MaxValue);
        }

        public int GetDownloadSpeed() { Sample(); return speed; }
        public bool IsBaseResDownloadFinish() { return baseSet != null && (baseQueued || baseFiles.Count == 0) && baseSet.Finished; }
        public void PauseBaseDownload() { basePaused = true; }
        public void ResumeBaseDownload() { basePaused = false; Wake(); }
        public bool IsBaseResPaused() { return basePaused || allPaused; }
        public void PauseAll() { allPaused = basePaused = scenePaused = true; }
        public void ResumeAll() { allPaused = basePaused = scenePaused = false; Wake(); }
        public bool IsPaused() { return allPaused; }

        // The scene set replaces the previous one and goes before the base set; files the store has count as downloaded.
        public void BackDownloadSceneDataByResList(List<string> names, bool highPriority, bool unused)
        {
            Drop(sceneSet, false);
            var s = new DSet { Kind = 2 };
            var need = new List<RFile>();
            var seen = new HashSet<RFile>();
            foreach (RFile f in ListedAll(names ?? new List<string>()))
            {
                if (!seen.Add(f)) continue;
                s.Total += f.Size;
                if (Has(f, true)) s.Done += f.Size; else need.Add(f);
            }
            sceneSet = s;
            Queue(s, need, f => ResUrl(f.Name), f => StorePath(f.Name), null);
        }

        public void PauseCurSceneDownload() { scenePaused = true; }
        public void ResumeCurSceneDownload() { scenePaused = false; Wake(); }
        public bool IsCurScenePaused() { return scenePaused || allPaused; }
        public bool IsCurSceneDownloadFinish() { return sceneSet == null || sceneSet.Finished; }

        public object[] GetCurSceneTotalResSize(long a, long b)
        {
            DSet s = sceneSet;
            return s == null ? new object[] { 0L, 0L } : new object[] { s.Total, Math.Max(0L, Interlocked.Read(ref s.Done)) };
        }

        // Queues one file; callback(name, ok, obj) runs on a later Update. False when the remote does not list it.
        public bool DownloadResource(string name, Action<string, bool, object> callback, object obj)
        {
            RFile f = Listed(name);
            if (f == null) return false;
            Action<bool> done = ok => { if (callback != null) callback(name, ok, obj); };
            if (Has(f, false)) Post(() => done(true));
            else Queue(1, new List<RFile> { f }, done);
            return true;
        }

        // Fetches at once on the caller's thread; value = the stored file's path.
        public KeyValuePair<bool, string> DownloadResourceSynEx(string name)
        {
            RFile f = Listed(name);
            if (f == null) return new KeyValuePair<bool, string>(false, "");
            string p = StorePath(f.Name);
            bool ok = Has(f, false);
            if (!ok)
                foreach (string u in Mirrors(ResUrl(f.Name), assetCdns))
                    if (ok = Get(u, p, f, null)) break;
            return new KeyValuePair<bool, string>(ok, p);
        }

        // Deletes files in the store's resource folders (the top folders of the listed names) that the remote no longer lists.
        public void DeleteAllObsoleteBundle()
        {
            Remote r = R();
            if (r == null) return;
            var dirs = new HashSet<string>();
            foreach (RFile f in r.Files) { int i = f.Name.IndexOf('/'); if (i > 0) dirs.Add(f.Name.Substring(0, i)); }
            foreach (string d in dirs)
            {
                string full = StorePath(d);
                if (!Directory.Exists(full)) continue;
                foreach (string p in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(storeDir, p).Replace('\\', '/');
                    if (r.ByName.ContainsKey(rel) || rel.Contains(".part")) continue;
                    try { File.Delete(p); Write("deleted obsolete " + rel); } catch (Exception e) { Err("delete " + rel + ": " + e.Message); }
                    lock (queue) verified.Remove(rel);
                }
            }
        }
    }
}
