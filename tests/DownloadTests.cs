/*
 * Drives the update library's background and per-scene downloads against the files LaunchTest
 * copies. It checks the SDK events sent, the float icon and info panel, and the reactions to
 * pauses, network changes and bad files. Every test first enters the game through the launcher.
 * Tests that need measurable progress call Slow before that, so the throttled CdnServer serves the
 * files and Dispose has a server to stop. Run adds one UpdateSystem.Update to each frame that
 * Until ticks. Net changes reachability and ticks once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selrifen.Update;
using UnityEngine;
using Xunit;

// The background and per-scene downloads the game starts through UpdateSystem once the launcher
// has entered the game; the game ticks the update library each frame.
public class DownloadTests : LaunchTest
{
    /// <summary>
    /// Read on each use, because LaunchTest clears the UpdateSystem singleton before every test.
    /// </summary>
    static UpdateSystem Sys => UpdateSystem.Instance;
    static readonly Color Green = new Color(0f, 1f, 0f), Blue = new Color(0f, 0f, 1f);
    static readonly List<string> Base1 = new List<string> { "AssetBundles/base1.ab" }, Big = new List<string> { "AssetBundles/big.ab" };
    /// <summary>
    /// Set only by Slow. Dispose uses it to tell whether there is a server and a triggered download
    /// to wind down.
    /// </summary>
    CdnServer server;

    // Files served by the throttled local server (about 1.6 MB/s), with one more background file
    // of 1 MB, so progress and pauses can be seen.
    void Slow()
    {
        // 1 << 20 is 1048576 bytes. Added to the 650000 bytes the shipped listing gives as the
        // background total, this makes 1698576, which later shows up as 1.6MB and in the 12001
        // event.
        AddFile("AssetBundles/big.ab", 1 << 20, background: true);
        // ResUrl is aimed at the local server's port, so the file downloads go through it.
        SetRemote("ResUrl", "http://127.0.0.1:" + CdnServer.Port + "/res/");
        server = new CdnServer(cdn);
    }

    public override void Dispose()
    {
        if (server != null)
        {
            // Resumes anything paused and ticks the library until the background download reports
            // finished, so no transfer is still running when the server is disposed. A
            // NullReferenceException here is swallowed, so the server and the base cleanup still
            // run.
            try { Sys.ResumeAll(); Run(() => Sys.IsBaseResDownloadFinish()); } catch (NullReferenceException) { }
            server.Dispose();
        }
        base.Dispose();
    }

    static void InGame()
    {
        var launcher = Launch();
        Assert.True(Until(() => launcher.enteredGame));
    }

    static bool Run(Func<bool> done, int frames = 6000)
    {
        // The lambda checks first and calls Sys.Update only when not yet done, so each frame of
        // Until gets one library update and then one player tick. The default of 6000 frames
        // allows twice Until's 3000.
        return Until(() => { if (done()) return true; Sys.Update(); return false; }, frames);
    }

    static void Net(NetworkReachability net)
    {
        Application.internetReachability = net;
        // One tick lets the code that watches reachability react before the caller asserts.
        StandInPlayer.Tick();
    }

    static UILabel FloatLabel() => GameObject.Find("FloatIcon/Label").GetComponent<UILabel>();

    [Fact]
    public void OnWiFiTheBackgroundDownloadShowsGreenProgressUpTo100()
    {
        Slow();
        InGame();
        Sys.InitialBackDownload();
        Sys.ResetDownloadFloatIconPos();
        // On the default network the download is triggered at once and event 9000 is sent, with
        // Choose4GBackDownload left false.
        Assert.Equal(UpdateSystem.BackDownloadState.AlreadyTriggerDownload, Sys.backDownloadState);
        Assert.True(Sent(9000));
        Assert.False(Sys.Choose4GBackDownload);
        var label = FloatLabel();
        Assert.Equal(Green, label.color);
        var seen = new List<int>();
        Assert.True(Run(() =>
        {
            // A label number is recorded only when it differs from the last one recorded, so the
            // list holds the distinct values shown until event 12000 marks the end.
            if (label.text.Length > 0 && (seen.Count == 0 || seen[^1] != int.Parse(label.text))) seen.Add(int.Parse(label.text));
            return Sent(12000);
        }));
        // Sorting must leave the list unchanged: the shown percentage never goes down, and it ends
        // at exactly 100.
        Assert.Equal(seen.OrderBy(v => v), seen);
        Assert.True(seen[0] < 100);
        Assert.Equal(100, seen[^1]);
        Assert.Equal(1, SelrifenSDKInterface.koreaDownloadCompleted);
        Assert.False(Shown("FloatIcon"));
    }

    [Fact]
    public void On4GTheBackgroundDownloadStartsAndMobileDataDoesNotPauseIt()
    {
        InGame();
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        Sys.InitialBackDownload();
        // On mobile data the start sends event 10000 instead of 9000 and records the 4G choice.
        Assert.True(Sent(10000));
        Assert.False(Sent(9000));
        Assert.True(Sys.Choose4GBackDownload);
        StandInPlayer.Tick();
        // The download was started on mobile data, so the tick reporting the carrier network
        // leaves it running. NetworkChangesPauseAndResumeATriggeredDownload shows the opposite for
        // a download started on Wi-Fi.
        Assert.False(Sys.IsBaseResPaused());
    }

    [Fact]
    public void WithNoNetworkTheBackgroundDownloadWaitsForALaterCall()
    {
        InGame();
        Application.internetReachability = NetworkReachability.NotReachable;
        Sys.InitialBackDownload();
        // Without a network the call stops at InitSuccess, yet it has already summed the listed
        // background files to 650000 bytes. The 60 frames then show that nothing is fetched
        // meanwhile.
        Assert.Equal(UpdateSystem.BackDownloadState.InitSuccess, Sys.backDownloadState);
        Assert.Equal(650000, Sys.BackDownloadTotalSize);
        Run(() => false, 60);
        Assert.False(File.Exists(Path.Combine(store, "AssetBundles/base1.ab")));
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        // A second call, after the network is back, is what triggers the download.
        Sys.InitialBackDownload();
        Assert.Equal(UpdateSystem.BackDownloadState.AlreadyTriggerDownload, Sys.backDownloadState);
        Assert.True(Sent(9000));
        Assert.True(Run(() => File.Exists(Path.Combine(store, "AssetBundles/base1.ab"))));
    }

    [Fact]
    public void AFailedFileIsReportedWithTheSizesAndMarksTheSceneFailed()
    {
        // Same size, other bytes: the listed md5 no longer matches.
        File.WriteAllBytes(Path.Combine(cdn, "res/AssetBundles/scene2.ab"), new byte[150000]);
        Slow();
        InGame();
        Sys.InitialBackDownload();
        // 12001 carries downloaded/total bytes. The total is 650000 + 1048576 = 1698576, and only
        // the 150000-byte scene2.ab fails, so 1698576 - 150000 = 1548576.
        Assert.True(Run(() => Sent(12001, "1548576/1698576")));
        // The failure event takes the place of the completion event 12000, yet the SDK completion
        // counter is still set to 1.
        Assert.False(Sent(12000));
        Assert.Equal(1, SelrifenSDKInterface.koreaDownloadCompleted);
        bool ran = false;
        // scene2.ab is still missing, so the call returns true but runs the callback immediately.
        // The scene download then finishes with the fail flag set.
        Assert.True(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/scene2.ab" }, () => ran = true));
        Assert.True(ran);
        Assert.True(Run(() => Sys.CurSceneDownloadFinish));
        Assert.True(Sys.CurSceneDownloadFail);
        Assert.False(Shown("FloatIcon"));
    }

    [Fact]
    public void InfoPanelShowsTheSizeAndPauseTogglesWithATwoSecondLock()
    {
        Slow();
        InGame();
        Sys.InitialBackDownload();
        Sys.ResetDownloadFloatIconPos();
        Click("FloatIcon");
        // 1698576 / 1048576 is about 1.62, shown with one decimal as 1.6MB.
        Assert.Equal("Downloading the remaining game resources (1.6MB) in the background.", Text("DescPanel/Desc"));
        var sprite = GameObject.Find("PauseBtn").GetComponent<UISprite>();
        Assert.Equal("stop", sprite.spriteName);
        Click("PauseBtn");
        Assert.True(Sys.IsBaseResPaused());
        Assert.Equal("photo_play", sprite.spriteName);
        // After pausing, 59 frames are too soon and the click is ignored. Two more frames pass the
        // lock, and the next click resumes.
        Run(() => false, 59);
        Click("PauseBtn");
        Assert.True(Sys.IsBaseResPaused());
        Run(() => false, 2);
        Click("PauseBtn");
        Assert.False(Sys.IsBaseResPaused());
        Assert.Equal("stop", sprite.spriteName);
        // A click right after resuming is ignored too, so the lock holds in both directions.
        Click("PauseBtn");
        Assert.False(Sys.IsBaseResPaused());
    }

    [Fact]
    public void SceneWithNothingToFetchRunsTheCallbackAtOnce()
    {
        InGame();
        int ran = 0;
        // Both an empty list and a list with nothing left to fetch return false. Each runs the
        // callback straight away, and no icon appears.
        Assert.False(Sys.CheckSceneResExistByResList(new List<string>(), () => ran++));
        Assert.False(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/ui.ab" }, () => ran++));
        Assert.Equal(2, ran);
        Assert.False(Shown("FloatIcon"));
    }

    [Fact]
    public void OnWiFiTheSceneDownloadShowsBlueThenFallsBackToBaseProgress()
    {
        InGame();
        Sys.InitialBackDownload(Base1);
        bool ran = false;
        // The callback runs at once even though the scene files are still downloading.
        // CurSceneDownloadFinish tracks when they are done.
        Assert.True(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/scene1.ab", "AssetBundles/ui.ab" }, () => ran = true));
        Assert.True(ran);
        Assert.False(Sys.CurSceneDownloadFinish);
        var label = FloatLabel();
        Assert.Equal(Blue, label.color);
        // 195.3kb is the size of the scene's files divided by 1024 with one decimal, the same
        // format GetUnitBySize gives. A scene download offers no pause button.
        Assert.Equal("Downloading the resources of this scene (195.3kb).", Text("DescPanel/Desc"));
        Assert.False(Shown("PauseBtn"));
        Assert.True(Run(() => Sys.CurSceneDownloadFinish));
        Assert.False(Sys.CurSceneDownloadFail);
        Assert.True(Shown("FloatIcon"));
        Assert.False(Shown("DescPanel"));
        // When the scene is done the icon stays and turns back to green for the background
        // progress. It hides only after event 12000.
        Assert.Equal(Green, label.color);
        Assert.False(Sent(12000));
        Assert.True(Run(() => Sent(12000)));
        Assert.False(Shown("FloatIcon"));
    }

    // In the game on Wi-Fi, the background download paused from the info panel, then mobile data.
    void PausedThen4G()
    {
        Slow();
        InGame();
        Sys.InitialBackDownload(Big);
        Sys.ResetDownloadFloatIconPos();
        Click("FloatIcon");
        Click("PauseBtn");
        Net(NetworkReachability.ReachableViaCarrierDataNetwork);
    }

    [Fact]
    public void On4GAfterAPauseTheScenePromptsAndOkDownloads()
    {
        PausedThen4G();
        int ran = 0, cancelled = 0;
        // With the background paused on mobile data, the scene request asks first. It returns true
        // but runs neither callback until the prompt is answered.
        Assert.True(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/scene1.ab" }, () => ran++, () => cancelled++));
        Assert.Equal("The next scene needs 195.3kb of resources.", Text("Center/MsgLabel"));
        Assert.True(Shown("Frame/Get"));
        // Clicking the frame clears its tick, so ChooseFrameBtn is false when OK is pressed.
        Click("Frame");
        Assert.False(Shown("Frame/Get"));
        Assert.False(UIUpdateNoticeForm.Instance.ChooseFrameBtn);
        Assert.Equal(0, ran);
        Assert.False(Sent(16000));
        // OK closes the prompt, runs the callback once and starts the scene download, which sends
        // event 16000.
        Click("Center/OkBtn");
        Assert.False(Shown("Center"));
        Assert.Equal(1, ran);
        Assert.True(Sent(16000));
        Assert.True(Run(() => Sys.CurSceneDownloadFinish));
        Assert.False(Sys.CurSceneDownloadFail);
        Assert.True(File.Exists(Path.Combine(store, "AssetBundles/scene1.ab")));
        Assert.Equal(0, cancelled);
    }

    [Fact]
    public void NoRunsTheCancelCallbackAndTheRememberTickSkipsTheNextPrompt()
    {
        PausedThen4G();
        int ran = 0, cancelled = 0, next = 0;
        Assert.True(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/scene1.ab" }, () => ran++, () => cancelled++));
        // No closes the prompt and runs only the cancel callback. No download starts and no 16000
        // event is sent.
        Click("Center/NoBtn");
        Assert.False(Shown("Center"));
        Assert.Equal(1, cancelled);
        Assert.Equal(0, ran);
        Assert.False(Sent(16000));
        // The tick was left on: the next scene on mobile data downloads without asking.
        Assert.True(Sys.CheckSceneResExistByResList(new List<string> { "AssetBundles/scene2.ab" }, () => next++));
        Assert.Equal(1, next);
        Assert.False(Shown("Center"));
        Assert.True(Run(() => Sys.CurSceneDownloadFinish));
        Assert.True(File.Exists(Path.Combine(store, "AssetBundles/scene2.ab")));
    }

    [Fact]
    public void NetworkChangesPauseAndResumeATriggeredDownload()
    {
        Slow();
        InGame();
        Sys.InitialBackDownload();
        // The button sprite is read without opening the info panel. Its name follows the paused
        // state.
        var sprite = UIUpdateNoticeForm.Instance.transform.Find("DescPanel/PauseBtn").GetComponent<UISprite>();
        Net(NetworkReachability.NotReachable);
        Assert.True(Sys.IsBaseResPaused());
        Assert.Equal("photo_play", sprite.spriteName);
        Net(NetworkReachability.ReachableViaLocalAreaNetwork);
        Assert.False(Sys.IsBaseResPaused());
        Assert.Equal("stop", sprite.spriteName);
        Assert.True(Shown("FloatIcon"));
        // A download triggered on Wi-Fi is paused by mobile data, unlike one started on it.
        Net(NetworkReachability.ReachableViaCarrierDataNetwork);
        Assert.True(Sys.IsBaseResPaused());
        Assert.Equal("photo_play", sprite.spriteName);
    }

    [Fact]
    public void UpdateScreenShowsTheNotWiFiNoticeOnMobileDataOnly()
    {
        Application.internetReachability = NetworkReachability.NotReachable;
        Launch();
        // Launching with no network is expected to end in a message box. The notice is then shown
        // and hidden by the ticks that Net performs.
        Assert.True(Until(() => MsgBox() != null));
        Net(NetworkReachability.ReachableViaCarrierDataNetwork);
        Assert.Equal("You are not on Wi-Fi: downloads use mobile data.", Text("NotWiFiNotice"));
        Net(NetworkReachability.ReachableViaLocalAreaNetwork);
        Assert.False(Shown("NotWiFiNotice"));
    }

    [Fact]
    public void SingleFilesDownloadAndAMapIsMarkedOnce()
    {
        // base1.ab on the server becomes 300000 zero bytes, and the synchronous download of it
        // below is expected to give an empty string.
        File.WriteAllBytes(Path.Combine(cdn, "res/AssetBundles/base1.ab"), new byte[300000]);
        InGame();
        string got = null;
        bool ok = false;
        object tag = null;
        // DownloadRes hands the tag 7 back to the callback, along with the path relative to the
        // store and the result.
        Assert.True(Sys.DownloadRes("AssetBundles/scene2.ab", (p, r, o) => { got = p; ok = r; tag = o; }, 7));
        Assert.True(Run(() => got != null));
        Assert.True(ok);
        Assert.Equal(7, tag);
        Assert.True(File.Exists(Path.Combine(store, got)));
        string path = Sys.DownloadResSyn("AssetBundles/scene1.ab");
        // The returned path is compared in full form with the file under the store.
        Assert.Equal(Path.Combine(store, "AssetBundles/scene1.ab"), Path.GetFullPath(path));
        Assert.True(File.Exists(path));
        Assert.Equal(string.Empty, Sys.DownloadResSyn("AssetBundles/base1.ab"));
        // Marking a map succeeds only the first time; a second mark of 3 returns false.
        Assert.True(Sys.SetAlreadyDownloadMap(3));
        Assert.False(Sys.SetAlreadyDownloadMap(3));
    }

    [Theory]
    [InlineData(1023, "1023b")]
    [InlineData(1024, "1.0kb")]
    [InlineData(1048576, "1.0MB")]
    public void SizesShowInTheLargestUnitReached(int size, string text)
    {
        // 1023 stays in bytes. 1024 is the first size shown in kb and 1048576 (1024 × 1024) the
        // first in MB, each with one decimal.
        Assert.Equal(text, Sys.GetUnitBySize(size));
    }
}
