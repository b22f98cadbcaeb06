// The example host: does Unity's part for the launcher (player paths, screen, platform, network,
// "UIRoot" and the launcher object), plays the user's clicks, ticks frames, and prints what the
// screen shows and what the SDK recorded. `scene` runs the graphics components instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Launcher;
using Selrifen.Update;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Maps each widget's hierarchy path to the value printed for it at the last frame. Print
    /// compares against it so that only changes are printed.
    /// </summary>
    static readonly Dictionary<string, string> s_shown = new Dictionary<string, string>();
    /// <summary>
    /// These count how many SDK events and opened URLs have already been printed; Print continues
    /// from these indices.
    /// </summary>
    static int s_events, s_urls;
    /// <summary>
    /// Set once the game is entered. From then on Run also ticks the update library and lets
    /// network and scene steps run.
    /// </summary>
    static bool s_inGame;

    static int Main(string[] args)
    {
        var opts = new Dictionary<string, List<string>>();
        // --click, --net-after and --scene-res, played in command-line order.
        var steps = new Queue<KeyValuePair<string, string>>();
        // An argument without "--" is a bare command such as "scene". An option takes the next
        // argument as its value unless that starts with "--", so "--click Start --log" gives
        // --click the value "Start" and --log none. Repeated options collect all their values.
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) { opts[args[i]] = new List<string>(); continue; }
            if (!opts.ContainsKey(args[i])) opts[args[i]] = new List<string>();
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
            {
                // Only these three options become steps, and they are queued in command-line order
                // whatever their kind.
                if (args[i] is "--click" or "--net-after" or "--scene-res") steps.Enqueue(new KeyValuePair<string, string>(args[i], args[i + 1]));
                opts[args[i]].Add(args[++i]);
            }
        }
        // Returns an option's first value, or def when the option is absent or was given no value.
        Func<string, string, string> opt = (name, def) => opts.ContainsKey(name) && opts[name].Count > 0 ? opts[name][0] : def;
        StandInPlayer.logWriter = opts.ContainsKey("--log") ? Console.Error : null;
        // The scene run needs none of the launcher setup below and returns straight after.
        if (opts.ContainsKey("scene"))
        {
            SceneDemo.Run();
            return 0;
        }

        // Each run gets a new folder under the temp path, named by a fresh GUID, so runs don't
        // share files.
        string root = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
        // By default the persistent folder lies inside root and is removed with it. A folder given
        // by --persistent is used as given.
        Application.persistentDataPath = Path.GetFullPath(opt("--persistent", Path.Combine(root, "persistent")));
        Directory.CreateDirectory(Application.persistentDataPath);
        Application.platform = RuntimePlatform.Android;
        // The StreamingAssets folder next to the executable is zipped into game.apk, and the
        // package's path becomes the data path.
        Application.dataPath = MakePackage(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), Path.Combine(root, "game.apk"));
        // As on the device, the streaming assets are read from inside the package.
        Application.streamingAssetsPath = "jar:file://" + Application.dataPath + "!/assets";
        // The run's own folder goes when the run ends, also when it fails.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(root, true);
        // Both handlers delete root with everything under it.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Directory.Delete(root, true);
        // The default is "wifi". Reachability maps anything other than "4g" or "none" to the local
        // network.
        Application.internetReachability = Reachability(opt("--net", "wifi"));
        Screen.width = 1280; Screen.height = 720;
        // --sdk-state goes through int.Parse, so a value that isn't a number ends the run with an
        // exception before anything starts.
        SelrifenSDKInterface.initState = int.Parse(opt("--sdk-state", "0"));
        SelrifenSDKInterface.initFailInfo = opt("--sdk-fail", string.Empty);
        // The device's proxy setting: fixed host names reach the download server on this machine.
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + CdnServer.Port);
        // The download server's own address is reached directly rather than through the proxy.
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
        string cdn = opt("--cdn", Path.Combine(AppContext.BaseDirectory, "cdn"));
        Console.WriteLine("persistent folder: {0}", Application.persistentDataPath);

        // With --no-server, server is null; a using statement accepts a null resource and skips
        // Dispose.
        using (var server = opts.ContainsKey("--no-server") ? null : new CdnServer(cdn))
        {
            // The launcher looks "UIRoot" up by name to attach the update screen, so it is created
            // before the launcher.
            new GameObject("UIRoot", typeof(UIRoot));
            var launcher = new GameObject("Launcher").AddComponent<GameLauncher>();
            // frames bounds each of the two Run phases separately; the default is 3000.
            int frames = int.Parse(opt("--frames", "3000"));
            // The first phase ends when the game is entered, when the player asks to quit, or when
            // the frames run out.
            Run(() => launcher.enteredGame || StandInPlayer.quitRequested, steps, frames);
            if (launcher.enteredGame && !StandInPlayer.quitRequested)
            {
                Console.WriteLine("== entered game");
                Console.WriteLine("== background download");
                UpdateSystem.Instance.InitialBackDownload();
                UpdateSystem.Instance.ResetDownloadFloatIconPos();
                Console.WriteLine("   state {0}, total {1}", UpdateSystem.Instance.backDownloadState, UpdateSystem.Instance.BackDownloadTotalSize);
                s_inGame = true;
                // The second phase waits for all of these: the background download has been
                // triggered, the base and scene resources are done, every step has been played,
                // and no "FloatIcon" object can be found.
                Run(() => UpdateSystem.Instance.backDownloadState == UpdateSystem.BackDownloadState.AlreadyTriggerDownload
                    && UpdateSystem.Instance.IsBaseResDownloadFinish() && UpdateSystem.Instance.CurSceneDownloadFinish && steps.Count == 0
                    && !GameObject.Find("FloatIcon"), steps, frames);
                Console.WriteLine("   scene download finished {0}, failed {1}", UpdateSystem.Instance.CurSceneDownloadFinish, UpdateSystem.Instance.CurSceneDownloadFail);
            }
            Console.WriteLine(StandInPlayer.quitRequested ? "== quit" : launcher.enteredGame ? "== in game" : "== still on the launch screens");
        }
        // Each event prints as its key, followed by its value in parentheses when the value isn't
        // empty.
        Console.WriteLine("SDK events: {0}", string.Join(" ", SelrifenSDKInterface.events.Select(e => e.Key + (e.Value.Length > 0 ? "(" + e.Value + ")" : ""))));
        Console.WriteLine("SDK download-complete statistics calls: {0}", SelrifenSDKInterface.koreaDownloadCompleted);
        return 0;
    }

    static NetworkReachability Reachability(string net)
    {
        return net == "4g" ? NetworkReachability.ReachableViaCarrierDataNetwork
            : net == "none" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    // The Android package: the streaming assets under assets/ in a zip.
    static string MakePackage(string streamingAssets, string apk)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(apk));
        using (var zip = ZipFile.Open(apk, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.GetFiles(streamingAssets, "*", SearchOption.AllDirectories))
            {
                // Entry names use forward slashes under assets/. A relative path "data\x.bin"
                // becomes "assets/data/x.bin".
                zip.CreateEntryFromFile(file, "assets/" + Path.GetRelativePath(streamingAssets, file).Replace('\\', '/'));
            }
        }
        return apk;
    }

    // A click waits until its object is active; a network change or a scene's resources wait
    // until the game is entered and the background download has been started.
    static void Run(Func<bool> done, Queue<KeyValuePair<string, string>> steps, int frames)
    {
        // done is checked before each frame, so a phase that is already finished runs no frame at
        // all.
        for (int frame = 0; frame < frames && !done(); frame++)
        {
            // Once in the game, the game keeps the update library's per-frame update going.
            if (s_inGame) UpdateSystem.Instance.Update();
            StandInPlayer.Tick();
            Thread.Sleep(4);
            // Printing comes after the tick, so each line shows the state that frame produced.
            Print();
            // Only the head of the queue is tried. Before the game is entered, a network or scene
            // step at the head therefore holds back every later step, clicks included.
            if (steps.Count == 0 || (!s_inGame && steps.Peek().Key != "--click")) continue;
            var step = steps.Peek();
            if (step.Key == "--click")
            {
                // A click stays at the head until its object is found and has an onClick listener.
                // Until then no later step can run.
                var go = GameObject.Find(step.Value);
                var listener = go != null ? go.GetComponent<UIEventListener>() : null;
                if (listener != null && listener.onClick != null)
                {
                    Console.WriteLine("   click {0}", steps.Dequeue().Value);
                    listener.onClick(go);
                }
            }
            else if (steps.Dequeue().Key == "--net-after")
            {
                Console.WriteLine("== network {0}", step.Value);
                Application.internetReachability = Reachability(step.Value);
            }
            else
            {
                // The value is a comma list with empty entries dropped, so "a,,b," gives a and b.
                var list = step.Value.Split(',').Where(s => s.Length > 0).ToList();
                Console.WriteLine("== scene resources {0}", string.Join(",", list));
                // The result printed next is whether the game has to wait for a scene download.
                bool wait = UpdateSystem.Instance.CheckSceneResExistByResList(list,
                    () => Console.WriteLine("   scene callback"), () => Console.WriteLine("   scene download cancelled"));
                Console.WriteLine("   wait for the scene download: {0}", wait);
            }
        }
    }

    // What changed on screen since the last frame: active labels, textures and sprites, and new
    // SDK events.
    static void Print()
    {
        var now = new Dictionary<string, string>();
        foreach (var w in UnityEngine.Object.FindObjectsOfType<UIWidget>())
        {
            string path = Common.UnityUtils.GetHierarchyPathFrom(w.transform, null);
            var label = w as UILabel;
            var tex = w as UITexture;
            var sprite = w as UISprite;
            // A label shows its quoted text on one line, and a texture shows its name and size or
            // "no texture". A sprite shows its name and fill amount to two decimals, e.g. "bar
            // 0.50". Other widgets get an empty value.
            string value = label != null ? "\"" + label.text.Replace("\n", " ") + "\"" : tex != null ? (tex.mainTexture != null ? "texture " + tex.mainTexture.name + " " + tex.mainTexture.width + "x" + tex.mainTexture.height : "no texture")
                : sprite != null ? sprite.spriteName + " " + sprite.fillAmount.ToString("F2") : string.Empty;
            // A non-white tint is appended, so a colour change alone is enough to print a line.
            if (w.color != Color.white) value += " " + w.color;
            // Widgets that share a hierarchy path collapse into one entry, with the last one found
            // winning.
            now[path] = value;
        }
        foreach (var pair in now)
        {
            string old;
            if (!s_shown.TryGetValue(pair.Key, out old) || old != pair.Value) Console.WriteLine("   {0} {1} {2}", Time.frameCount, pair.Key, pair.Value);
        }
        // Paths shown at the last frame but missing now are printed as hidden.
        foreach (var path in s_shown.Keys.Where(k => !now.ContainsKey(k))) Console.WriteLine("   {0} {1} hidden", Time.frameCount, path);
        s_shown.Clear();
        foreach (var pair in now) s_shown[pair.Key] = pair.Value;
        // The events list is read under a lock on the list itself, continuing from the last index
        // printed.
        lock (SelrifenSDKInterface.events)
        {
            for (; s_events < SelrifenSDKInterface.events.Count; s_events++)
            {
                var e = SelrifenSDKInterface.events[s_events];
                Console.WriteLine("   {0} SDK event {1} {2}", Time.frameCount, e.Key, e.Value);
            }
        }
        for (; s_urls < StandInPlayer.openedUrls.Count; s_urls++) Console.WriteLine("   {0} opened {1}", Time.frameCount, StandInPlayer.openedUrls[s_urls]);
    }
}
