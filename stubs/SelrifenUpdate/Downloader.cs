// Stand-in for the hot-update library: fetching (http(s) or file), md5 checks, queued download sets on worker threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace Selrifen.Update.Manager
{
    // A file the remote xml lists (for the client package, Name is its url).
    class RFile { public string Name, Md5 = ""; public long Size; public bool Background; }

    // Queued files fetched together. Kind: 0 flow, 1 single, 2 scene, 3 base; lower kinds go first.
    class DSet
    {
        public int Kind, Left, Failed;
        public long Total, Done;
        public volatile bool Cancel;
        public bool Finished { get { return Volatile.Read(ref Left) <= 0; } }
    }

    class Job { public RFile F; public string Url, Path; public DSet Set; public Action<bool> Done; }

    public partial class UpdateManager
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly List<Job> queue = new List<Job>();          // also the lock for busy, verified and pause flags
        readonly HashSet<string> busy = new HashSet<string>();
        readonly Dictionary<string, string> verified = new Dictionary<string, string>(); // name -> md5 known good in the store
        readonly List<Action> mainQueue = new List<Action>(); // run by Update on the caller's thread
        readonly object speedLock = new object();
        int workers;
        volatile bool allPaused, basePaused, scenePaused;
        long bytesTotal, winBytes, winStart;
        volatile int speed;

        bool Paused(DSet s)
        {
            return s.Kind > 0 && (allPaused || (s.Kind == 2 && scenePaused) || (s.Kind == 3 && basePaused));
        }

        void Wake() { lock (queue) Monitor.PulseAll(queue); }

        // Queues the files into the set; callers set Total themselves.
        DSet Queue(DSet s, List<RFile> files, Func<RFile, string> url, Func<RFile, string> path, Action<bool> done)
        {
            var jobs = new List<Job>();
            foreach (RFile f in files) jobs.Add(new Job { F = f, Url = url(f), Path = path(f), Set = s, Done = done });
            Interlocked.Add(ref s.Left, jobs.Count);
            lock (queue) { queue.AddRange(jobs); Monitor.PulseAll(queue); }
            while (workers < Math.Clamp(processNum, 1, 4))
            {
                workers++;
                new Thread(Work) { IsBackground = true, Name = "SelrifenUpdate" }.Start();
            }
            return s;
        }

        DSet Queue(int kind, List<RFile> files, Action<bool> done = null)
        {
            return Queue(new DSet { Kind = kind }, files, f => ResUrl(f.Name), f => StorePath(f.Name), done);
        }

        // Drops the set's queued files; with cancel the file in flight stops too.
        void Drop(DSet s, bool cancel)
        {
            if (s == null) return;
            if (cancel) s.Cancel = true;
            lock (queue)
            {
                int n = queue.RemoveAll(j => j.Set == s);
                Interlocked.Add(ref s.Left, -n);
                Interlocked.Add(ref s.Failed, n);
            }
        }

        void Work()
        {
            while (true)
            {
                Job j = null;
                lock (queue)
                {
                    foreach (Job q in queue)
                        if (!Paused(q.Set) && !busy.Contains(q.F.Name) && (j == null || q.Set.Kind < j.Set.Kind)) j = q;
                    if (j == null) Monitor.Wait(queue, 200);
                    else { queue.Remove(j); busy.Add(j.F.Name); }
                }
                Sample();
                if (j == null) continue;
                bool ok = false;
                try { ok = Fetch(j); } catch (Exception e) { Err("fetch " + j.Url + ": " + e.Message); }
                lock (queue) { busy.Remove(j.F.Name); Monitor.PulseAll(queue); }
                if (!ok) Interlocked.Increment(ref j.Set.Failed);
                Interlocked.Decrement(ref j.Set.Left);
                Action<bool> cb = j.Done;
                if (cb != null) Post(() => cb(ok));
            }
        }

        bool Fetch(Job j)
        {
            string v;
            lock (queue) verified.TryGetValue(j.F.Name, out v);
            if (Same(v, j.F.Md5) && File.Exists(j.Path)) { Interlocked.Add(ref j.Set.Done, j.F.Size); return true; }
            foreach (string url in Mirrors(j.Url, assetCdns))
            {
                if (j.Set.Cancel) return false;
                if (Get(url, j.Path, j.F, j.Set)) return true;
            }
            return false;
        }

        // The url, then (when it holds the first backup CDN) the same url on each other CDN.
        static IEnumerable<string> Mirrors(string url, string[] cdns)
        {
            yield return url;
            if (cdns == null || cdns.Length < 2 || string.IsNullOrEmpty(cdns[0]) || !url.Contains(cdns[0])) yield break;
            for (int i = 1; i < cdns.Length; i++) yield return url.Replace(cdns[0], cdns[i]);
        }

        static Stream Open(string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                HttpResponseMessage r = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                r.EnsureSuccessStatusCode();
                return r.Content.ReadAsStream();
            }
            return File.OpenRead(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
        }

        static byte[] ReadAll(string url)
        {
            using (Stream s = Open(url))
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        // Streams url into path (through a part file), counting bytes into the set; checks size and md5.
        bool Get(string url, string path, RFile f, DSet s)
        {
            string part = path + ".part" + Environment.CurrentManagedThreadId;
            long got = 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string h;
                using (var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
                {
                    using (Stream src = Open(url))
                    using (FileStream dst = File.Create(part))
                    {
                        byte[] buf = new byte[32768];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (s != null && s.Cancel) throw new OperationCanceledException("aborted");
                            dst.Write(buf, 0, n);
                            md5.AppendData(buf, 0, n);
                            got += n;
                            if (f.Size > 0 && got > f.Size) throw new InvalidDataException("longer than " + f.Size);
                            if (s != null) Interlocked.Add(ref s.Done, n);
                            Interlocked.Add(ref bytesTotal, n);
                            Sample();
                        }
                    }
                    h = Hex(md5.GetHashAndReset());
                }
                if (f.Size > 0 && got != f.Size) throw new InvalidDataException("size " + got + " not " + f.Size);
                if (f.Md5.Length > 0 && !Same(h, f.Md5)) throw new InvalidDataException("md5 " + h + " not " + f.Md5);
                File.Move(part, path, true);
                lock (queue) verified[f.Name] = f.Md5;
                return true;
            }
            catch (Exception e)
            {
                Err("fetch " + url + ": " + e.Message);
                if (s != null) Interlocked.Add(ref s.Done, -got);
                try { File.Delete(part); } catch (Exception) { }
                return false;
            }
        }

        // Speed = bytes per second over the last window of a quarter second or more.
        void Sample()
        {
            long now = Environment.TickCount64, b = Interlocked.Read(ref bytesTotal);
            lock (speedLock)
            {
                long dt = now - winStart;
                if (dt < 250) return;
                speed = winStart == 0 ? 0 : (int)Math.Min((b - winBytes) * 1000 / dt, int.MaxValue);
                winStart = now;
                winBytes = b;
            }
        }

        static string Hex(byte[] h) { return Convert.ToHexString(h).ToLowerInvariant(); }

        static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
        }

        string FileMd5(string p)
        {
            if (!File.Exists(p)) return "";
            try
            {
                if (md5Fn != null) return md5Fn(p) ?? "";
                using (FileStream s = File.OpenRead(p)) return Hex(MD5.HashData(s));
            }
            catch (Exception e) { Err("md5 " + p + ": " + e.Message); return ""; }
        }

        // The store holds a good copy (or, with inApp, the app ships one). Caller's thread only.
        bool Has(RFile f, bool inApp)
        {
            string p = StorePath(f.Name), v;
            lock (queue) verified.TryGetValue(f.Name, out v);
            if (File.Exists(p) && (Same(v, f.Md5) || ((f.Size <= 0 || new FileInfo(p).Length == f.Size) && Same(FileMd5(p), f.Md5))))
            {
                lock (queue) verified[f.Name] = f.Md5;
                return true;
            }
            if (!inApp || inAppMd5 == null) return false;
            try { return Same(inAppMd5(f.Name), f.Md5); } catch (Exception) { return false; }
        }

        string StorePath(string name) { return storeDir + "/" + name; }

        string ResUrl(string name) { return remote == null ? name : Resolve(remote.Base, name); }

        // rel when absolute, else rel beside baseUrl (baseUrl's folder).
        static string Resolve(string baseUrl, string rel)
        {
            if (rel.Contains("://") || Path.IsPathRooted(rel) || string.IsNullOrEmpty(baseUrl)) return rel;
            int i = Math.Max(baseUrl.LastIndexOf('/'), baseUrl.LastIndexOf('\\'));
            return baseUrl.Substring(0, i + 1) + rel;
        }
    }
}
