/*
 * Runs the launcher over the copied assets and checks what GameStart's jobs do. These cover the
 * Android backgrounds, read from the folder or from inside a zipped package through a jar: URL,
 * and the permission notice shown only once. They also cover the share image fetched through the
 * proxy and not fetched again later, and the choice of update library after the self-update check.
 * RunJob runs a single GameStart coroutine on a throwaway host and ticks until it ends. The other
 * tests drive the whole launcher with Launch and Until.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Raldania.Start;
using UnityEngine;
using Xunit;

// GameStart's jobs, run by the launcher from the first frame.
public class LauncherTests : LaunchTest
{
    /// <summary>
    /// A texture of the given size is encoded as it stands. The tests only compare widths.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        var tex = new Texture2D(w, h);
        return tex.EncodeToPNG();
    }

    static Texture Background()
    {
        var bg = GameObject.Find("UIBg");
        return bg != null ? bg.GetComponent<UITexture>().mainTexture : null;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AndroidShowsTheLogoThenAPackagedBackgroundUntilTheGame(bool inPackage)
    {
        Application.platform = RuntimePlatform.Android;
        Directory.CreateDirectory(Path.Combine(streaming, "NotSame"));
        // An 8×6 image whose width of 8 tells it apart from the first background, which is 4 wide.
        File.WriteAllBytes(Path.Combine(streaming, "NotSame/defaultLoading_0.png"), Png(8, 6));
        if (inPackage)
        {
            // As on the device: the streaming assets are entries of the package.
            Application.dataPath = Path.Combine(persistent, "game.apk");
            using (var zip = ZipFile.Open(Application.dataPath, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(streaming, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, "assets/" + Path.GetRelativePath(streaming, file));
                }
            }
            Application.streamingAssetsPath = "jar:file://" + Application.dataPath + "!/assets";
        }
        var launcher = Launch();
        StandInPlayer.Tick();
        // One frame in, the first background (width 4) is shown. The packaged image replaces it
        // later, and the background is removed once the game is entered.
        Assert.Equal(4, Background().width);
        Assert.True(Until(() => Background() != null && Background().width == 8));
        Assert.True(Until(() => launcher.enteredGame));
        Assert.False(Shown("UIBg"));
        Assert.Equal("Entering the game...", Selrifen.Update.Updatelanguage.GetStringByName("launcher_game"));
    }

    [Fact]
    public void PermissionNoticeWaitsForAClickOnceOnly()
    {
        PlayerPrefs.DeleteKey("show_permission_notice");
        Launch();
        Assert.True(Until(() => Shown("Permissions")));
        // 60 more frames without a click must not move on to the update screen.
        Until(() => false, 60);
        Assert.False(Shown("UIUpdateForm"));
        // The notice image is sized 100 less than the screen width.
        Assert.Equal(Screen.width - 100, GameObject.Find("Permissions/Offset/Texture").GetComponent<UITexture>().width);
        Click("Permissions");
        Assert.True(Until(() => Shown("UIUpdateForm")));

        // This second start runs over the same persistent folder. After Reset the path is set
        // again and the launcher singleton cleared, and this time the update screen must come
        // without the notice.
        StandInPlayer.Reset();
        Application.persistentDataPath = persistent;
        NewStart();
        Launch();
        Assert.True(Until(() => Shown("UIUpdateForm") || Shown("Permissions")));
        Assert.False(Shown("Permissions"));
    }

    [Fact]
    public void ShareImageIsFetchedThroughTheProxyAndKeptWhenCurrent()
    {
        string saved = Path.Combine(persistent, "shareimage.png");
        using (new CdnServer(cdn))
        {
            var launcher = Launch();
            // The share image is saved under persistent once the game is entered. Its bytes must
            // equal the matching file in the copied cdn folder, which is reached through the
            // proxy.
            Assert.True(Until(() => launcher.enteredGame && File.Exists(saved)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(cdn, "share-cdn.example/share/share.png")), File.ReadAllBytes(saved));
            Assert.Equal("share-2026-12", PlayerPrefs.GetString("ShareImgKey_USA"));

            // The saved file is overwritten with one byte. A restarted GameStart's share job, with
            // the key already stored, must leave it alone.
            File.WriteAllBytes(saved, new byte[] { 1 });
            NewStart();
            RunJob(GameStart.Instance.DownloadShareImgToLocal());
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(saved));
        }
    }

    static void RunJob(IEnumerator job)
    {
        bool done = false;
        // The host object exists only to run the coroutine. Then flags completion after the job,
        // and Until waits up to 3000 frames for the flag.
        new GameObject("host").AddComponent<Host>().StartCoroutine(Then(job, () => done = true));
        Assert.True(Until(() => done));
    }

    static IEnumerator Then(IEnumerator job, Action next)
    {
        yield return job;
        next();
    }

    class Host : MonoBehaviour
    {
    }

    [Theory]
    [InlineData("md5 match", "load old update dll")]
    [InlineData("md5 mismatch", "update self...")]
    [InlineData("test device", "load old update dll")]
    [InlineData("backup cdn", "load old update dll")]
    [InlineData("bad local xml", "load in apk update dll")]
    [InlineData("saved library broken", "load in apk update dll")]
    [InlineData("download of another md5", "load in apk update dll")]
    public void SelfUpdateLoadsTheRightLibrary(string branch, string log)
    {
        string inApp = Path.Combine(streaming, "SelrifenUpdate/SelrifenUpdate.bytes");
        string local = Path.Combine(store, "SelrifenUpdate/SelrifenUpdate.bytes");
        byte[] lib = File.ReadAllBytes(inApp);
        // The listing points the library download at the shipped file itself, with its true md5,
        // so fetching it gives matching bytes.
        SetRemote("SelrifenUpdate/DllUrl", inApp);
        SetRemote("SelrifenUpdate/DllMd5", Md5(lib));
        if (branch == "md5 mismatch" || branch == "download of another md5")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, new byte[] { 1, 2, 3 });
        }
        else if (branch == "test device")
        {
            // The main md5 is made invalid. The test_tag section lists this device and carries the
            // real md5 and a CacheSpace of 300, and the log must then show no self-update.
            SetRemote("SelrifenUpdate/DllMd5", "0");
            SetRemote("test_tag/legal_client_machine_list/legal_client_machine", SystemInfo.deviceUniqueIdentifier);
            SetRemote("test_tag/SelrifenUpdate/DllMd5", Md5(lib));
            SetRemote("test_tag/CacheSpace", "300");
        }
        else if (branch == "backup cdn")
        {
            // The local version URL now names a -cdnA folder that does not exist, next to the real
            // -cdn copy. The backup list is expected to lead to the -cdn folder, since
            // AreadyDownloadRemoteXml must still be true.
            SetLocal("VersionInfoURL", cdn.Replace("-cdn", "-cdnA") + "/RemoteVersion.xml");
            SetLocal("remoteXmlBackupCdn", "-cdnA,-cdn");
        }
        else if (branch == "saved library broken")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // The saved three bytes match the listed md5, yet the expected log names the in-app
            // library.
            File.WriteAllBytes(local, new byte[] { 1, 2, 3 });
            SetRemote("SelrifenUpdate/DllMd5", Md5(new byte[] { 1, 2, 3 }));
        }
        // This runs after the chain above, so this case keeps the three-byte file and also points
        // the download at RemoteVersion.xml. That file's md5 is not the listed one, and the saved
        // file must stay unchanged.
        if (branch == "download of another md5")
        {
            SetRemote("SelrifenUpdate/DllUrl", Path.Combine(cdn, "RemoteVersion.xml"));
        }
        else if (branch == "bad local xml")
        {
            // The local xml is cut short, so the remote xml is never fetched and the in-app
            // library is loaded.
            File.WriteAllText(Path.Combine(streaming, "LocalVersion.xml"), "<local_info>");
        }
        var logs = new List<string>();
        // Messages are collected only while the job runs, and the handler is removed afterwards.
        Application.LogCallback onLog = (msg, stack, type) => logs.Add(msg);
        Application.logMessageReceived += onLog;
        RunJob(GameStart.Instance.CheckSelrifenUpdateSelf());
        Application.logMessageReceived -= onLog;

        Assert.Contains(log, logs);
        Assert.True(GameStart.Instance.CheckUpdateFinished);
        // Calling Running on the loaded library must give a bool, which shows that some library
        // was loaded in every case.
        Assert.IsType<bool>(GameStart.Instance.AssemblyCallFun("Running"));
        Assert.Equal(branch != "bad local xml", GameStart.Instance.AreadyDownloadRemoteXml);
        if (branch == "md5 mismatch") Assert.Equal(lib, File.ReadAllBytes(local));
        if (branch == "download of another md5") Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(local));
        if (branch == "test device") Assert.DoesNotContain("update self...", logs);
    }
}
