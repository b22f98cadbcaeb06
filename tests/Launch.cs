/*
 * Holds the shared harness for tests that run the launcher and update library. A module
 * initializer sets the proxy variables once, before any test in the assembly runs. Each LaunchTest
 * clears the GameStart and UpdateSystem singletons and the SDK interface's static state. It also
 * copies the StreamingAssets and cdn folders beside the persistent folder and aims the local
 * version file at the copied RemoteVersion.xml; Dispose deletes those copies. Helpers edit the
 * version files, add listed files, launch, tick frames until a condition holds, and find, read or
 * click UI objects by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Launcher;
using Raldania.Start;
using Selrifen.Update;
using UnityEngine;

static class ProxySetting
{
    // The device's proxy: fixed host names reach the download server stand-in on this machine.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + CdnServer.Port);
        // NO_PROXY lets loopback URLs, such as the ResUrl that DownloadTests sets, connect
        // directly rather than through the proxy.
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
    }
}

// A launch over copies of the shipped streaming assets and download server files, whose
// LocalVersion.xml points at the remote xml by file path.
public abstract class LaunchTest : PlayerTest
{
    /// <summary>
    /// streaming and cdn are copies that Dispose removes. store is a path under persistent, where
    /// downloaded files are expected to appear.
    /// </summary>
    protected readonly string streaming, cdn, store;

    // A new start of the app: the launcher's singletons begin again.
    protected static void NewStart()
    {
        // Only GameStart's private static _instance is cleared here. UpdateSystem is cleared in
        // the constructor alone, so a restart inside a test keeps it.
        typeof(GameStart).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    protected LaunchTest()
    {
        NewStart();
        typeof(UpdateSystem).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        UIMsgBoxForm.GodAction = UIMsgBoxForm.GodActionMode.Disable;
        // These are static fields shared by all tests, so the events and counters are cleared
        // before each one.
        SelrifenSDKInterface.events.Clear();
        SelrifenSDKInterface.initState = 0;
        SelrifenSDKInterface.initFailInfo = string.Empty;
        SelrifenSDKInterface.koreaDownloadCompleted = 0;
        streaming = Copy("StreamingAssets");
        cdn = Copy("cdn");
        store = Path.Combine(persistent, "StreamingAssets");
        Application.streamingAssetsPath = streaming;
        // dataPath also points at the copy. LauncherTests replaces it with a package path when it
        // builds a package.
        Application.dataPath = streaming;
        // The copied local version file is made to read the remote xml straight from the copied
        // cdn folder by file path.
        SetLocal("VersionInfoURL", Path.Combine(cdn, "RemoteVersion.xml"));
        // Tests expect no permission notice while this preference is set.
        // PermissionNoticeWaitsForAClickOnceOnly deletes it to see the notice.
        PlayerPrefs.SetString("show_permission_notice", "True");
    }

    string Copy(string folder)
    {
        // The copy goes beside persistent and is named after it. A persistent folder p gives
        // p-StreamingAssets and p-cdn, so the cdn path ends in -cdn, which the backup-cdn case
        // rewrites.
        string to = Path.Combine(persistent, "..", Path.GetFileName(persistent) + "-" + folder);
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, folder), "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(to, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, folder), file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // File.Copy without overwrite throws if the file already exists, so each test needs a
            // fresh persistent folder.
            File.Copy(file, dest);
        }
        return Path.GetFullPath(to);
    }

    public override void Dispose()
    {
        // The base cleanup runs first. Then each copy is deleted, and an IOException from a
        // missing or locked folder is ignored.
        base.Dispose();
        foreach (var dir in new[] { streaming, cdn }) try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    protected static void Edit(string path, Action<XmlDocument> edit)
    {
        var doc = new XmlDocument();
        doc.Load(path);
        edit(doc);
        File.WriteAllText(path, doc.OuterXml);
    }

    static XmlElement Node(XmlDocument doc, string name)
    {
        XmlElement node = doc.DocumentElement;
        foreach (var part in name.Split('/'))
        {
            // Each part is looked up by XPath as a child of the current element, following only
            // the first match. A missing part is appended, so a path such as
            // test_tag/SelrifenUpdate/DllMd5 builds every level it needs.
            var child = (XmlElement)node.SelectSingleNode(part) ?? (XmlElement)node.AppendChild(doc.CreateElement(part));
            node = child;
        }
        return node;
    }

    protected void SetLocal(string node, string value)
    {
        Edit(Path.Combine(streaming, "LocalVersion.xml"), doc => Node(doc, node).InnerText = value);
    }

    protected void SetRemote(string node, string value)
    {
        Edit(Path.Combine(cdn, "RemoteVersion.xml"), doc => Node(doc, node).InnerText = value);
    }

    // A new file of random bytes on the server, listed as a launch file, a background file or the app package.
    protected void AddFile(string name, int size, bool app = false, bool background = false)
    {
        var bytes = new byte[size];
        // Seeding Random with the size makes the bytes the same for a given size. The md5 written
        // below is of exactly these bytes.
        new System.Random(size).NextBytes(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(cdn, "res", name)));
        File.WriteAllBytes(Path.Combine(cdn, "res", name), bytes);
        Edit(Path.Combine(cdn, "RemoteVersion.xml"), doc =>
        {
            // An app package becomes an App element with a url attribute under the root. Any other
            // file becomes a File element with a name attribute under Files, which is created if
            // absent.
            var file = doc.CreateElement(app ? "App" : "File");
            file.SetAttribute(app ? "url" : "name", name);
            file.SetAttribute("size", size.ToString());
            file.SetAttribute("md5", Md5(bytes));
            if (background) file.SetAttribute("background", "true");
            (app ? doc.DocumentElement : Node(doc, "Files")).AppendChild(file);
        });
    }

    protected static string Md5(byte[] bytes)
    {
        // Lower-case hex, the form written into the md5 attributes.
        return Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
    }

    protected static GameLauncher Launch()
    {
        new GameObject("UIRoot", typeof(UIRoot));
        return new GameObject("Launcher").AddComponent<GameLauncher>();
    }

    // Ticks frames, giving the download threads time, until done or the frame limit.
    protected static bool Until(Func<bool> done, int frames = 3000)
    {
        // Each frame checks first, then ticks and sleeps. The extra check after the last frame
        // means a condition met on the final tick still counts.
        for (int i = 0; i < frames; i++)
        {
            if (done()) return true;
            StandInPlayer.Tick();
            Thread.Sleep(1);
        }
        return done();
    }

    protected static bool Shown(string name)
    {
        return GameObject.Find(name) != null;
    }

    protected static string Text(string path)
    {
        var go = GameObject.Find(path);
        // Returns null when nothing is found under that path.
        return go != null ? go.GetComponent<UILabel>().text : null;
    }

    protected static void Click(string name)
    {
        var go = GameObject.Find(name);
        // Calls the listener's onClick delegate directly with the object; a missing object or
        // listener throws.
        go.GetComponent<UIEventListener>().onClick(go);
    }

    protected static bool Sent(int id, string param = null)
    {
        // The list is read under a lock on itself. A null param matches an event of that id with
        // any value.
        lock (SelrifenSDKInterface.events)
            return SelrifenSDKInterface.events.Any(e => e.Key == id && (param == null || e.Value == param));
    }

    protected static string MsgBox()
    {
        return Shown("UIMsgBoxForm") ? Text("UIMsgBoxForm/Msg") : null;
    }
}
