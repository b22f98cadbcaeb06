/*
 * Runs the launcher and its update form end to end with Launch and Until. It then checks labels,
 * message box text, buttons, the SDK events reported, files written to the store folder, and quit
 * or URL requests. LaunchTest helpers such as SetLocal, SetRemote and AddFile shape each scenario
 * before launch. The last theory calls the form's private GetErrorMsg through reflection to check
 * how failure codes map to messages and events.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Selrifen.Update;
using UnityEngine;
using Xunit;

// The update screen over the update library stand-in, from the launcher's start.
public class UpdateFormTests : LaunchTest
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. Files of this size or slightly more are expected to
    /// prompt, with the size shown as 5.0MB.
    /// </summary>
    const int FiveMB = 5 * 1024 * 1024;

    [Fact]
    public void UpdateRunsToTheGameWithProgressStepsAndVersions()
    {
        SelrifenSDKInterface.initState = 1;
        string step = null, version = null;
        var launcher = Launch();
        // While the resource update step is showing, this captures the percentage and version
        // labels. It keeps looping until the launcher enters the game.
        Assert.True(Until(() =>
        {
            if (Shown("StepLabel") && Text("StepLabel") == "Updating resources to 1.0.1...")
            {
                step = Text("PercentageLabel");
                var labels = GameObject.Find("UIUpdateForm").transform.Find("version");
                version = labels.Find("AppVer").GetComponent<UILabel>().text + ", " + labels.Find("ResVer").GetComponent<UILabel>().text;
            }
            return launcher.enteredGame;
        }));
        Assert.Matches(@"^\d+\.\d%", step);
        Assert.Equal("App version: 1.0.0, Resource version: 1.0.1", version);
        // These are the SDK event keys expected, in order, over a full successful run.
        Assert.Equal(new[] { 2000, 3000, 4000, 7000, 8000, 100000 }, SelrifenSDKInterface.events.Select(e => e.Key));
        Assert.Contains("<local_patch_res_version>1.0.1<", File.ReadAllText(Path.Combine(store, "LocalVersion.xml")));
        Assert.True(File.Exists(Path.Combine(store, "AssetBundles/patch1.ab")));
        Assert.Equal("1.0.1", UpdateSystem.Instance.ResVersion);
        Assert.False(Shown("UIBg"));
    }

    [Fact]
    public void SdkInitFailureWithNoNetworkOffersOnlyExit()
    {
        SelrifenSDKInterface.initState = 2;
        SelrifenSDKInterface.initFailInfo = "-1";
        Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("Could not start: no network connection.", MsgBox());
        // Only the cancel button is offered. After 60 frames of waiting on a condition that never
        // holds, no 2000 event has been sent, so the update does not start.
        Assert.False(Shown("UIMsgBoxForm/OkBtn"));
        Assert.True(Sent(100001, "-1"));
        Until(() => false, 60);
        Assert.False(Sent(2000));
        Click("CancelBtn");
        Assert.True(StandInPlayer.quitRequested);
    }

    [Fact]
    public void PreloadProgressShowsWhileNoUpdateRuns()
    {
        SelrifenSDKInterface.initState = 2;
        SelrifenSDKInterface.initFailInfo = "-1";
        Launch();
        Assert.True(Until(() => MsgBox() != null));
        StandInPlayer.Tick();
        // With no preload total set, the percentage label is empty.
        Assert.Equal(string.Empty, Text("PercentageLabel"));
        UpdateSystem.Instance.SetPreloadTotal(4);
        StandInPlayer.Tick();
        // After SetPreloadTotal(4) the label climbs over frames, 0.3% and then 60.0%.
        // SetPreloadedCount(2) then lifts it to 80.0%.
        Assert.Equal("0.3%", Text("PercentageLabel"));
        StandInPlayer.Tick();
        Assert.Equal("60.0%", Text("PercentageLabel"));
        UpdateSystem.Instance.SetPreloadedCount(2);
        StandInPlayer.Tick();
        Assert.Equal("80.0%", Text("PercentageLabel"));
    }

    [Fact]
    public void SdkInitFailureWithOtherTextGoesOn()
    {
        SelrifenSDKInterface.initState = 7;
        SelrifenSDKInterface.initFailInfo = "timeout";
        var launcher = Launch();
        // Fail info other than -1 is still reported as 100001, and the launch goes on to the game,
        // yet 100000 is never sent.
        Assert.True(Until(() => launcher.enteredGame));
        Assert.True(Sent(100001, "timeout"));
        Assert.False(Sent(100000));
    }

    [Fact]
    public void NoNetworkAsksToRetry()
    {
        // An unreachable network brings up a retry prompt. Restoring reachability before OK lets
        // the launch continue.
        Application.internetReachability = NetworkReachability.NotReachable;
        var launcher = Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("No network connection. Please check your network and retry.", MsgBox());
        Assert.Equal("Exit", Text("CancelBtn/Label"));
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        Click("OkBtn");
        Assert.True(Until(() => launcher.enteredGame));
    }

    [Fact]
    public void LargeDownloadPromptsAndSureResumes()
    {
        // One byte over five MB asks before downloading. The 30 idle frames confirm nothing is
        // fetched until OK is clicked.
        AddFile("AssetBundles/big.ab", FiveMB + 1);
        var launcher = Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("Extra resources (5.0MB) must be downloaded. Download now?", MsgBox());
        Until(() => false, 30);
        Assert.False(File.Exists(Path.Combine(store, "AssetBundles/big.ab")));
        Click("OkBtn");
        Assert.True(Until(() => launcher.enteredGame));
        Assert.True(File.Exists(Path.Combine(store, "AssetBundles/big.ab")));
    }

    [Fact]
    public void RefusingTheDownloadReportsAndQuits()
    {
        // With the downloader setting false, the prompt wording changes. Cancelling sends 8001 and
        // requests a quit.
        SetLocal("downloader", "false");
        AddFile("AssetBundles/big.ab", FiveMB);
        Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("New resources (5.0MB) are available. Download now?", MsgBox());
        Click("CancelBtn");
        Assert.True(Sent(8001));
        Assert.True(StandInPlayer.quitRequested);
    }

    [Theory]
    [InlineData(RuntimePlatform.Android, false)]
    [InlineData(RuntimePlatform.IPhonePlayer, true)]
    public void NewClientIsDownloadedAndHandedToTheInstaller(RuntimePlatform platform, bool entersGame)
    {
        // On both platforms the client is downloaded into the store folder and opened as a file
        // URL. Only iPhone is then expected to reach the game within 30 frames.
        Application.platform = platform;
        SetRemote("AppVersion", "1.0.1");
        AddFile("client/game-1.0.1.apk", FiveMB + 100, true);
        var launcher = Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("A new app version (5.0MB) is available. Download now?", MsgBox());
        Click("OkBtn");
        Assert.True(Until(() => Sent(5000)));
        Assert.Equal("file://" + Path.Combine(store, "game-1.0.1.apk"), StandInPlayer.openedUrls.Single());
        Until(() => launcher.enteredGame, 30);
        Assert.Equal(entersGame, launcher.enteredGame);
    }

    [Fact]
    public void FailureShowsItsMessageAndRetryRestarts()
    {
        // Renaming the remote version file makes its download fail. Renaming it back before OK
        // lets the restarted update reach the game.
        File.Move(Path.Combine(cdn, "RemoteVersion.xml"), Path.Combine(cdn, "Remote.xml"));
        var launcher = Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("Could not download the version information.", MsgBox());
        Assert.Equal("Exit game", Text("CancelBtn/Label"));
        Assert.True(Sent(4001));
        File.Move(Path.Combine(cdn, "Remote.xml"), Path.Combine(cdn, "RemoteVersion.xml"));
        Click("OkBtn");
        Assert.True(Until(() => launcher.enteredGame));
    }

    [Fact]
    public void TooLittleDiskSpaceReportsTheSizeNeeded()
    {
        // The transSpace local setting is the figure shown as the space needed.
        SetLocal("transSpace", "900000000");
        Launch();
        Assert.True(Until(() => MsgBox() != null));
        Assert.Equal("Not enough free space: 900000000 MB are needed.", MsgBox());
    }

    [Fact]
    public void ZippedPackageIsUnpackedThroughTheNativeUnzip()
    {
        // Builds a zip with entries under assets/ and makes it the Android dataPath, so the
        // resources must be unpacked from it. The bundle appearing in the store folder and event
        // 2000 being sent show the unpack ran.
        string apk = Path.Combine(persistent, "game.apk");
        using (var zip = ZipFile.Open(apk, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(streaming, "AssetBundles/ui.ab"), "assets/AssetBundles/ui.ab");
            zip.CreateEntryFromFile(Path.Combine(streaming, "LocalVersion.xml"), "assets/LocalVersion.xml");
        }
        Application.platform = RuntimePlatform.Android;
        Application.dataPath = apk;
        var launcher = Launch();
        Assert.True(Until(() => launcher.enteredGame));
        Assert.True(File.Exists(Path.Combine(store, "AssetBundles/ui.ab")));
        Assert.True(Sent(2000));
    }

    [Theory]
    [InlineData(-5, "Could not download the check file.", 6001)]
    [InlineData(-3, "Could not download the version information.", 4001)]
    [InlineData(-7, "Could not read the local version information.", 3001)]
    [InlineData(-10, "Could not read the check file.", 6002)]
    [InlineData(-14, "Could not read the version information.", 4002)]
    [InlineData(-11, "Could not unpack the resources.", 2001)]
    [InlineData(-18, "Could not update the resources.", 8002)]
    [InlineData(-19, "Not enough free space: 400 MB are needed.", 0)]
    [InlineData(-1, "Network error, please try again.", 0)]
    public void FailureCodesMapToMessagesAndEvents(int code, string msg, int eventId)
    {
        // Loads the form prefab directly without launching. The only event recorded after
        // GetErrorMsg is the mapped one, and codes -19 and -1 record none.
        var form = UpdateCenter.LoadPrefabFromResources("Launcher/AppUpdater/UIRoot/UIUpdateForm", "UIUpdateForm").GetComponent<UIUpdateForm>();
        var getErrorMsg = typeof(UIUpdateForm).GetMethod("GetErrorMsg", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Equal(msg, getErrorMsg.Invoke(form, new object[] { code }));
        Assert.Equal(eventId == 0 ? new int[0] : new[] { eventId }, SelrifenSDKInterface.events.Select(e => e.Key));
    }
}
