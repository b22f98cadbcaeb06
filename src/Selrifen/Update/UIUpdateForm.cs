/*
 * Runs the launcher's update screen and hands the update itself to a library reached through
 * GameStart.Instance.AssemblyCallFun. Awake picks the platform code and the writable store path,
 * binds the progress, version, step and notice widgets, and subscribes to network changes. Start
 * fixes _onlyUseTransRes and then checks the SDK state, which leads to StartUpdate. StartUpdate
 * sends the library its paths, device data, size limits, backup CDN lists and callbacks, calling
 * "Initialize" before the setters and "StartUpdate" last, so each callback is registered before
 * the flow runs. From then on, the library's callbacks set the step text, ask to confirm large
 * downloads and end in the game or in a retry box, while Update redraws the bar every frame.
 */
using UnityEngine;
using System;
using System.Collections;
using FGDKit.Base;
using FGDKit.NativeCore;
using Raldania.Common.Hardware;
using Raldania.Common;
using System.Collections.Generic;
using Raldania.Start;
using Launcher;

namespace Selrifen.Update
{
public class UIUpdateForm : MonoBehaviour
{
    /// <summary>
    /// Platform codes passed to the library as _pType in the Initialize arguments; Awake picks 0, 1
    /// or 2 from Application.platform.
    /// </summary>
    private const int AndroidPlatform = 0;
    private const int IOSPlatform = 1;
    private const int WindowsPlatform = 2;
    private const int AndroidEditorPlatform = 3;
    private const int IOSEditorPlatform = 4;
    /// <summary>
    /// Static, so every instance and the static progress setter share the same store root and
    /// LocalVersion.xml path.
    /// </summary>
    static string s_storePath = string.Empty;
    static string s_localXmlAbsPath = string.Empty;
    #region C#expose function

    /// <summary>
    /// Passed to Initialize; Start sets it to the inverse of UseUpdateFlow in the editor, or of
    /// EnableDownload in a player, so it is true when downloading is turned off.
    /// </summary>
    private bool _onlyUseTransRes = true;
    private int _pType = WindowsPlatform;
    #endregion c#expose

    /// <summary>
    /// Result codes the library passes to FinishCallback as ret: negatives are failures that
    /// GetErrorMsg maps to text, 1 is success, and values from 2 up are skip reasons.
    /// </summary>
    private const int RET_FREEDISKSPACE_NO_ENOUGH = -19;
    private const int RET_FAIL_REPAIR_RES = -18;
    private const int RET_SKIP_BY_ABORT = -17;
    private const int RET_FAIL_TRANS_FAIL = -16;
    private const int RET_FAIL_EXCEPTION_DOWNLOAD = -15;
    private const int RET_FAIL_PARSE_RES_XML_FILE = -14;
    private const int RET_FAIL_SAVE_LOCAL_XML_FILE = -13;
    private const int RET_FAIL_PARSE_LOCAL_XML_FILE = -12;
    private const int RET_FAIL_UNZIP_RES_FILE = -11;
    private const int RET_FAIL_PARSE_MAP_FILE = -10;
    private const int RET_FAIL_RES_FILE_MD5_ERROR = -9;
    private const int RET_FAIL_RES_FILE_NOT_EXIST = -8;
    private const int RET_FAIL_LOCAL_XML_NOT_EXIST = -7;
    private const int RET_FAIL_MAP_MD5_ERROR = -6;
    private const int RET_FAIL_DOWNLOAD_MAP_FILE = -5;
    private const int RET_FAIL_RES_XML_PATH_ERROR = -4;
    private const int RET_FAIL_DOWNLOAD_RES_XML = -3;
    private const int RET_FAIL_DOWNLOAD_LOCAL_XML = -2;
    private const int RET_FAIL = -1;
    private const int RET_INIT = 0;
    private const int RET_SUCCESS = 1;
    private const int RET_SKIP_BY_CANCEL = 2;
    private const int RET_SKIP_BY_DOWNLOAD_APP = 3;
    private const int RET_SKIP_BY_FORCE_TRANS_RESOURCE = 4;
    private const int RET_SKIP_BY_BACKDOWNLOAD = 5;
    private const int RET_SKIP_BY_DISABLEDOWNLOAD = 5;

    /// <summary>
    /// Static, like _PercentageLabel and progressValueLabel, so that SetGameLauncherRealyProgress
    /// can reach them without an instance; each Awake overwrites them with the newest form's
    /// widgets.
    /// </summary>
    private static UIProgressBar _Progress;
    private GameObject _VersionRootObj;
    private UILabel _NotWiFiNotice;
    private UILabel _AppVer;
    private UILabel _ResVer;
    private UILabel _StepLabel;
    private static UILabel _PercentageLabel;

    /// <summary>
    /// Hidden at the start of every flow in onFlowBeginCallback.
    /// </summary>
    private Transform tipBoxTrans;
    private static UILabel progressValueLabel;

    /// <summary>
    /// The library's flow value is cast straight into this enum in SetUpdateFlow and
    /// onFlowBeginCallback, so member order must match the library's numbering: Flow1TransResource
    /// is 0 and FlowFinish is 11.
    /// </summary>
    public enum FlowEnumCopy
    {
        Flow1TransResource,
        Flow2LocalXml,
        Flow3RemoteXml,
        Flow4DownloadClient,
        Flow5DownloadBaseRes,
        Flow6ReleaseBaseRes,
        Flow7DownloadMapFile,
        Flow7ExDownloadMapFile,
        Flow8CheckResource,
        Flow8ExCheckResource,
        Flow9RepairResource,
        FlowFinish 
    }

    /// <summary>
    /// Set from the library's UseCUncompress in StartUpdate; when true during Flow1TransResource,
    /// refreshProgress reads the native unzip counters below instead of asking the library for
    /// download info.
    /// </summary>
    private bool _use_C_uncompress = false;
    private FlowEnumCopy flowType;

	/// <summary>
	/// Written by the unzip callbacks and read by refreshProgress as progress and total for the
	/// transfer step.
	/// </summary>
	int _c_UncompressProgress = 0;
	int _c_UncompressTotal = 0;
    #region Speed

    const float REFRESH_RATE = 0.3f;
    /// <summary>
    /// UpdateUI adds frame time and resets it to zero once it reaches one second; refreshProgress
    /// samples speed only on frames where it is exactly zero, so _speed is the progress gained over
    /// about one second.
    /// </summary>
    private float _perSecondTimer = 0.0f;
    private int _speed;
    private int _oldProgressValue = 0;

    #endregion


    void Awake()
    {
		// Default when the platform is neither Android nor iPhone, which includes the editor.
		_pType = WindowsPlatform;
		
		s_storePath = Application.streamingAssetsPath;

		// Downloaded and transferred content lives under the persistent data path, which is
		// writable, unlike streamingAssets.
		s_storePath = Common.PersistentPath.persistentDataPath+"/StreamingAssets";

        if (Application.platform == RuntimePlatform.Android)
        {
            _pType = AndroidPlatform;
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            _pType = IOSPlatform;
        }
        // Path of the writable LocalVersion.xml; the packaged copy is built separately in
        // StartUpdate.
        s_localXmlAbsPath = s_storePath + "/LocalVersion.xml";
        
        // load ui
        FindAllComponents();

        // reg ui callback
        RegUICallback();
        // NetWorkChange shows or hides the not-WiFi notice whenever the reported state changes.
        NetWorkState.onNetWorkChange += NetWorkChange;
    }

    // Use this for initialization
    void Start()
    {
        if (Application.isEditor)
        {
            // In the editor the UpdateSystem switch decides; in a player the GameStart download
            // switch decides.
            _onlyUseTransRes = !UpdateSystem.Instance.UseUpdateFlow;
        }
        else
        {
            _onlyUseTransRes = !GameStart.Instance.EnableDownload;
        }
		// Runs after _onlyUseTransRes is set, because the StartUpdate this leads to passes that
		// flag to Initialize.
		CheckSDKInItState();
    }
    
    void OnDestory()
    {
    }

    void NetWorkChange(E_NetWorkState state)
    {
        // Only 4G shows the notice and only WiFi hides it; any other state leaves it as it was.
        if (state == E_NetWorkState.Net_4G)
        {
            _NotWiFiNotice.gameObject.SetActive(true);
            _NotWiFiNotice.text = Updatelanguage.GetStringByName("notice_not_wifi");
        }
        else if (state == E_NetWorkState.Net_WiFi)
        {
            _NotWiFiNotice.gameObject.SetActive(false);
            _NotWiFiNotice.text = string.Empty;
        }
    }
    /// <summary>
    /// Static and also passed to Initialize; when true, PlayVideo starts Video/start.mp4.
    /// </summary>
    public static bool playVideo = false;
    //call sdk init;
    int _initSDKState = 0;
    /// <summary>
    /// SDK states 0 and 1 both continue to the network check and the update. Any other value is a
    /// failure, reported as SDKInitFailure with the failure text.
    /// </summary>
    void CheckSDKInItState()
    {
        _initSDKState = SelrifenSDKInterface.CallStaticMethod<int>("GetSDKInitState");
        if (_initSDKState == 0)
        {
            //已经初始化了
            CheckNetWork(StartUpdate);
            PlayVideo();
        }else if(_initSDKState == 1){
            //start sdk init
            CheckNetWork(StartUpdate);
            PlayVideo();
            Common.ULogFile.sharedInstance.GLog("TD","CheckSDKInItState onInitSuccess ");
        }else {
            //init fail
            GameStart.Instance.AssemblyCallFun("SetTransData",new object[]{GameStart.Instance.InAppClientVersion,string.Empty,0,0,0,string.Empty,string.Empty});
            string msg = SelrifenSDKInterface.CallStaticMethod<string>("GetSDKInitFailInfo");
            Common.ULogFile.sharedInstance.GLog("TD","CheckSDKInItState onInitFailure :{0}",msg);
            SelrifenSDKInterface.SendLogToBI(UpdateSystem.SDKInitFailure,msg);
            if(msg == "-1"){
                UIMsgBoxForm.Open(Updatelanguage.GetStringByName("init_sdk_fail_no_network"), string.Empty, Updatelanguage.GetStringByName("exit"),null,ExitGame);
                return;
            }else{
                CheckNetWork(StartUpdate);
                PlayVideo();
            }
        }
        
    }

    IEnumerator StartLoadVideo()
    {
        // Waits for the end of the current frame before starting the video.
        yield return new WaitForEndOfFrame();
        PlayVideo();
    }

    void PlayVideo()
    {
        if (playVideo)
        {
            VideoPlayer video = VideoPlayer.Play("Video/start.mp4");
            AfterVideo(video, null);
        }
        else
        {
            AfterVideo(null, null);
        }
    }

    /// <summary>
    /// When playVideo is set, this releases the player through VideoPlayer.Destory; vp and fileName
    /// are not read. PlayVideo calls it right after VideoPlayer.Play returns.
    /// </summary>
    void AfterVideo(VideoPlayer vp, string fileName)
    {
        if (playVideo)
        {
            VideoPlayer.Destory();
        }
    }

    void Update()
    {
        // Ticks UpdateSystem before the UI is redrawn, so the bar shows this frame's state.
        UpdateSystem.Instance.Update ();
        UpdateUI(Time.deltaTime);
    }
    
    void OnClose(object obj)
    {
        gameObject.SetActive(false);
    }

    void OnClickCloseBtn()
    {
        
        OnClose(null);
    }

    void ExitGame()
    {
        Application.Quit();
    }
    void RetryCheckNetWork()
    {
        CheckNetWork(StartUpdate);
    }

    /// <summary>
    /// WiFi and 4G run the callback at once. Any other state opens a box whose retry goes through
    /// RetryCheckNetWork, which always retries with StartUpdate, whatever callback was given first.
    /// </summary>
    void CheckNetWork(Action callback)
    {
        E_NetWorkState netstate = NetWorkState.GetCurNetWorkState();
        switch (netstate)
        {
            case E_NetWorkState.Net_WiFi:
                callback();
                break;
            case E_NetWorkState.Net_4G:
                callback();
                break;
            default:
                UIMsgBoxForm.Open(Updatelanguage.GetStringByName("network_noenable"), Updatelanguage.GetStringByName("retry"), Updatelanguage.GetStringByName("exit"), RetryCheckNetWork, ExitGame);
                break;
        }
    }

    /// <summary>
    /// Paths are fixed to the prefab layout; FindChild returns null for a missing child, so the
    /// GetComponent call on it throws.
    /// </summary>
    void FindAllComponents()
    {
        // progress
        _Progress = transform.FindChild("Bottom/Progress").GetComponent<UIProgressBar>();
        // version
        _VersionRootObj = transform.FindChild("version").gameObject;
        _VersionRootObj.SetActive(false);
        _AppVer = transform.FindChild("version/AppVer").GetComponent<UILabel>();
        _ResVer = transform.FindChild("version/ResVer").GetComponent<UILabel>();
        _StepLabel = transform.FindChild("Bottom/Progress/StepLabel").GetComponent<UILabel>();
        _NotWiFiNotice = transform.FindChild("NotWiFiNotice").GetComponent<UILabel>();
        _PercentageLabel = transform.FindChild("Bottom/Progress/PercentageLabel").GetComponent<UILabel>();

        // tip
        tipBoxTrans = this.transform.FindChild("TipBox");
        progressValueLabel = tipBoxTrans.FindChild("Progress/Value").GetComponent<UILabel>();
        transform.FindChild("Bottom/Progress/fox").gameObject.SetActive(true);
    }

    void RegUICallback()
    {
    }

    void onClickStartBtn()
    {
        StartUpdate();
    }

    void onClickBackDownBtn()
    {

    }
    
    bool downloaderMark = false;

    /// <summary>
    /// Returns at once while the library reports Running, so extra calls from the start button or
    /// the SDK paths don't start a second flow.
    /// </summary>
    public void StartUpdate()
    {
        bool running = (bool)GameStart.Instance.AssemblyCallFun("Running",null);
        
        if(running){
            return;
        }

        string localXmlPath = s_localXmlAbsPath;
        string storeDir = s_storePath;

        string imeiOrMacOrIdfa = HardwareManager.DeviceInfo.GetPhoneImei();

        // Free disk space, cast to int, goes to the library in SetTransData; a retry in
        // FinishCallback sends it again through ResetDiskFreeSpace.
        int freeSpace = (int)HardwareManager.DiskInfo.GetFreeDiskspace();

        #region update arguments
        downloaderMark = GameStart.Instance.DownloaderMark;
        int unComPressSize = GameStart.Instance.AssetUnCompressSize;
        int diskCacheSize = GameStart.Instance.BundleDiskCacheSize;
        bool areadyDownloadRemoteXml = GameStart.Instance.AreadyDownloadRemoteXml;
        string inAppClientVersion = GameStart.Instance.InAppClientVersion;
        string inAppResouceVersion = GameStart.Instance.InAppResouceVersion;
        string lastResVersion = GameStart.Instance.LastResVersion;

        // The packaged LocalVersion.xml in streamingAssets, kept apart from the writable copy at
        // localXmlPath.
        string inAppLocalXmlPath = Application.streamingAssetsPath + "/LocalVersion.xml";
        string inAssetXmlDir = string.Empty;
        // On Android, Application.dataPath is the APK file itself, which is why UncompressZip
        // keeps only zip entries under "assets".
        if (_pType == AndroidPlatform)
        {
           inAssetXmlDir = Application.dataPath;
        }
        else
        {
           inAssetXmlDir = Application.streamingAssetsPath;
        }
        Debug.Log(string.Format("localXmlPath={0} \n inAppLocalXmlPath={1} \n storeDir={2}", localXmlPath, inAppLocalXmlPath, storeDir));

        string[] backupRemoteXmlUrl = GameStart.Instance.RemoteXmlBackupCdn;
        string[] backupAssetUrl = GameStart.Instance.AssetsBackUpCdn;

        int processNum = SystemInfo.processorCount;
        Action<string> debugLogAct = DebugLog;
        Action<string> errorLogAct = ErrorLog;
        Action<string> writeLogAct = WriteLog;
        // May be null when the native interface table is missing or short; it is registered either
        // way.
        Func<string, string> cCheckMd5Call = GetCCheckMd5Hook();

        // Logging is registered before Initialize so that messages from the library's setup reach
        // the Unity log and the log file.
        GameStart.Instance.AssemblyCallFun("RegisterLog",new object[]{debugLogAct,errorLogAct,writeLogAct});
		 // When the library asks for native unzip, UncompressZip becomes its unzip function and
		 // also feeds the transfer-step counters.
		 _use_C_uncompress = (bool)GameStart.Instance.AssemblyCallFun("UseCUncompress",null);
        if(_use_C_uncompress)
        {
            Func<string, string, int> decompressZip = UncompressZip;
           
            GameStart.Instance.AssemblyCallFun("Set_C_UncompressFun",new object[]{decompressZip});
        }
        GameStart.Instance.AssemblyCallFun("RegCCheckMd5",new object[]{cCheckMd5Call});


        // Positional: the order must match the library's Initialize parameters, and
        // _onlyUseTransRes and playVideo are read at this moment.
        object[] args = { localXmlPath, inAppLocalXmlPath, inAssetXmlDir, storeDir, _pType, processNum, _onlyUseTransRes, areadyDownloadRemoteXml,playVideo };
        #endregion

        GameStart.Instance.AssemblyCallFun("Initialize",args);
        GameStart.Instance.AssemblyCallFun("SetDownloaderMark",new object[]{downloaderMark});

        Action<int> flowType = SetUpdateFlow;
		GameStart.Instance.AssemblyCallFun("SetUpdateFlowCallBack",new object[]{flowType});

		GameStart.Instance.AssemblyCallFun("SetImeiOrMacOrIdfa",new object[]{imeiOrMacOrIdfa});

        // The library reports the disk space it needs; GetErrorMsg puts that number into the
        // not-enough-space message.
        Action<int> needMustSpace = NoticeMustNeedDiskSpace;
        GameStart.Instance.AssemblyCallFun("Set_NoticeDiskSpaceCallBack",new object[]{needMustSpace});
        GameStart.Instance.AssemblyCallFun("SetTransData",new object[]{inAppClientVersion,inAssetXmlDir,freeSpace,unComPressSize,
                                                        diskCacheSize,inAppResouceVersion,lastResVersion});
        GameStart.Instance.AssemblyCallFun("SetBackupCdn",new object[]{backupRemoteXmlUrl,backupAssetUrl});

        Action<bool> clientDownloadFinish = OnClientDownloadFinish;
        GameStart.Instance.AssemblyCallFun("SetClientDownClientFunc",new object[]{clientDownloadFinish,null});

        Action<int, bool> downloadsize = OnDownloadNotice;
        GameStart.Instance.AssemblyCallFun("SetDownloadNoticeFunc",new object[]{downloadsize});
        Action<object> flowCallBack = onFlowBeginCallback;
        GameStart.Instance.AssemblyCallFun("SetOnFlowBeginCallback",new object[]{flowCallBack});
        Func<string, string> getInAppBundleMD5 = GetInAppBundleMd5;

        GameStart.Instance.AssemblyCallFun("SetInAppBundleMd5CallBack",new object[]{getInAppBundleMD5});
        Action<bool, int> finishCallback = FinishCallback;
        GameStart.Instance.AssemblyCallFun("SetFinishCallback",new object[]{finishCallback});
        // Last call, so every callback above is in place before the first flow begins.
        GameStart.Instance.AssemblyCallFun("StartUpdate",null);
    }


    /// <summary>
    /// Default until the library calls NoticeMustNeedDiskSpace; it is shown in the same unit the
    /// library reports.
    /// </summary>
    int MustNeedDiskSpace = 400;
    void NoticeMustNeedDiskSpace(int space)
    {
        MustNeedDiskSpace = space;
    }

	/// <summary>
	/// Per-entry callback of the second unzip pass; path is ignored and curProSize becomes the
	/// current value against _c_UncompressTotal.
	/// </summary>
	void SetUncompressZipProgress(string path, int curProSize)
	{
		_c_UncompressProgress = curProSize;
	}

	/// <summary>
	/// Runs the native unzip twice. The first pass counts the zip entries into countResult[2]
	/// without progress callbacks, so the bar has a total. The second runs only when the first returned 0
	/// and reports each entry through SetUncompressZipProgress. Only entries under "assets"
	/// matching the bin or AssetBundles patterns are taken. The first element of the result is the
	/// error code, 0 meaning success; a call that gives no result returns -1.
	/// </summary>
	int UncompressZip(string srcPath, string outRootPath)
	{
		Action<string, int> progressUpdateFun = SetUncompressZipProgress;
		int error = 0;

		var countResult = Common.Utils.RflxStaticCall("FGDKit.NativeCore.UnzipHelper","Unzip",new object[]{srcPath, outRootPath, 		new string[]{"assets"}, 	// Unzip entry's path should be started with this path
			new string[]{"assets/bin/*", "assets/AssetBundles/*.ab"}, // Unzip entry path patterns.
			null,	// Unzip entries except these value
			null, // Not callback each entry progress		
			null, // Not callback progress per `interval` entry
			true,	// Decompress
			true,	// Compute total zip entries
			false,  // Compute uncompress size
			},"Assembly-CSharp-firstpass") as int[];
		if (countResult != null)
		{
			Common.UDebug.Print("error: {0}", countResult[0]);
			
		}
		
		// A null result, meaning the reflective call gave nothing back, counts as -1, and only an
		// error of 0 starts the second pass.
		error = countResult != null ? countResult[0] : -1;
		if (error == 0)
		{
			// Index 2 of the counting pass holds the entry count, the bar's total during
			// Flow1TransResource.
			_c_UncompressTotal = countResult[2];
			
			int[] unzipResult = Common.Utils.RflxStaticCall("FGDKit.NativeCore.UnzipHelper","Unzip",new object[]{srcPath, outRootPath, 		new string[]{"assets"}, 	// Unzip entry's path should be started with this path
				new string[]{"assets/bin/*", "assets/AssetBundles/*.ab"}, // Unzip entry path patterns.
				null,   // Unzip entries except these value
				progressUpdateFun, // Callback each entry progress
				null, // Not callback progress per `interval` entry
				true,	// Decompress
				false,  // Not Compute total zip entries
				false,  // Not Compute uncompress size
		},"Assembly-CSharp-firstpass") as int[];
			if (unzipResult != null)
			{
				Common.UDebug.Print("error: {0}", unzipResult[0]);
				// Index 3 of the second pass holds the total written, which is only logged.
				Common.UDebug.Print("total wrote: {0}", unzipResult[3]);
			}
			
			error = unzipResult != null ? unzipResult[0] : -1;
		}
		return error;
	}

    /// <summary>
    /// Asks NativeCommon.GetInterfaces in the firstpass assembly for its interface array and takes
    /// element 4 as the MD5 hook. A null array or one shorter than five gives null, and an element
    /// of another type makes the cast throw InvalidCastException.
    /// </summary>
    Func<string, string> GetCCheckMd5Hook()
    {
        Func<string, string> hook = null;
         object[] ret = Common.Utils.RflxStaticCall("FGDKit.NativeCore.NativeCommon","GetInterfaces",null,"Assembly-CSharp-firstpass") as object[];
        if (ret != null && ret.Length >= 5)
        {
            hook = (Func<string, string>)ret[4];
        }
        return hook;

    }

    public void UpdateUI(float delta)
    {
        _perSecondTimer += delta;

        if (_perSecondTimer >= 1.0f)
        {
            _perSecondTimer = 0.0f;
        }
		// While the library runs, the bar shows update progress; otherwise it shows the preload
		// progress.
		bool running = (bool)GameStart.Instance.AssemblyCallFun("Running",null);
		if(running){
			refreshProgress();
		}else{
			RefreshPreloadProgress();
		}
    }
    /// <summary>
    /// Called by the library when a flow begins. It redraws the bar, fills the version labels, and
    /// then, unless the library has no current flow, stores flowType for refreshProgress and sets
    /// the step text for that flow.
    /// </summary>
    private void onFlowBeginCallback(object obj) {
		refreshProgress();
        string _clientVersion = string.Empty;
        string _resVersion = string.Empty;
        UpdateSystem.Instance.GetVersionInfo(out _clientVersion, out _resVersion);
        UpdateSystem.Instance.AppVersion = _clientVersion;
        UpdateSystem.Instance.ResVersion = _resVersion;
        // UpdateSystem keeps the raw values set above, even when they are empty; only the labels
        // fall back, and both fall back together when either one is empty.
        if (string.IsNullOrEmpty(_clientVersion) || string.IsNullOrEmpty(_resVersion))
        {
            _clientVersion = GameStart.Instance.InAppClientVersion;
            _resVersion = GameStart.Instance.InAppResouceVersion;
        }
        _AppVer.text = string.Format(Updatelanguage.GetStringByName("client_version"), _clientVersion);
        _ResVer.text = string.Format(Updatelanguage.GetStringByName("res_version"), _resVersion);

        bool pflowStatus = (bool)GameStart.Instance.AssemblyCallFun("CurrentFlowIsEmtpy",null);
        if(pflowStatus){
            return;
        }
        string str = string.Empty;

        flowType = (FlowEnumCopy)GameStart.Instance.AssemblyCallFun("GetCurFlowType",null);

        tipBoxTrans.gameObject.SetActive(false);
        switch (flowType)
        {
            case FlowEnumCopy.Flow1TransResource:
                str = Updatelanguage.GetStringByName("unzip_res");
                break;
            case FlowEnumCopy.Flow2LocalXml:
                str = Updatelanguage.GetStringByName("init_res");
                break;
            // The remote-XML step leaves the step label blank.
            case FlowEnumCopy.Flow3RemoteXml:
                break;
            case FlowEnumCopy.Flow4DownloadClient:
                string clientVer = (string)GameStart.Instance.AssemblyCallFun("GetRemoteAppVersion",null);
                str = Updatelanguage.GetStringByName("update_client_ver") + clientVer;
                break;
            case FlowEnumCopy.Flow7ExDownloadMapFile:
                str = Updatelanguage.GetStringByName("download_check_file");
                break;
            case FlowEnumCopy.Flow8ExCheckResource:
                str = Updatelanguage.GetStringByName("check_res");
                break;
            case FlowEnumCopy.Flow9RepairResource:
                string remoteResVer = (string)GameStart.Instance.AssemblyCallFun("GetRemoteResVersion",null);
                str = string.Format(Updatelanguage.GetStringByName("res_update"), remoteResVer);
                break;
            // Covers Flow5DownloadBaseRes, Flow6ReleaseBaseRes, Flow7DownloadMapFile,
            // Flow8CheckResource and FlowFinish.
            default:
                str = Updatelanguage.GetStringByName("loading_res");
                break;
        }

        setFlowLabel(str);
    }
    
    void refreshProgress()
    {
        string title = string.Empty;
        int total = 0;
        int progress = 0;
        bool getDownloadSpeed = false;
        bool emptyFlowStatus = (bool)GameStart.Instance.AssemblyCallFun("CurrentFlowIsEmtpy",null);
        if(emptyFlowStatus)
        {
            return;
        }
		if (_use_C_uncompress && flowType == FlowEnumCopy.Flow1TransResource)
		{
			total = _c_UncompressTotal;
			progress = _c_UncompressProgress;
			getDownloadSpeed = false;
		}
		else
		{
			// The library fills a four-element array: title, total, progress, and whether to show
			// speed; the title is not used after this.
			object[] _objs = (object[])GameStart.Instance.AssemblyCallFun("GetDownloadInfo",new object[]{title, total, progress, getDownloadSpeed});
			title = (string)_objs[0];
			total = (int)_objs[1];
			progress = (int)_objs[2];
			getDownloadSpeed = (bool)_objs[3];
		}

        // Takes the first nonzero progress as the baseline, so the first speed sample isn't the
        // whole progress so far.
        if (_oldProgressValue == 0)
        {
            _oldProgressValue = progress;
        }

        if (_perSecondTimer == 0.0f)
        {
            // Example: progress was 1,000,000 at the last sample and is 1,500,000 now, so _speed
            // is 500,000 for that second.
            _speed = (_perSecondTimer == 0.0f) ? (progress - _oldProgressValue) : 0;
            _oldProgressValue = progress;

            // Progress can drop when a new flow starts counting from zero, which would give a
            // negative speed.
            if (_speed < 0)
            {
                _speed = 0;
            }
        }

        // A total of zero or less shows 0 rather than dividing by zero; 250 of 1000 gives 0.25,
        // drawn as 25.0%.
        float percentage = (total <= 0) ? 0 : (float)progress / total;

        setProgress(percentage, _speed, getDownloadSpeed);
    }

    float _total = 0.0f;
    float _progress = 0.0f;
    float _speedPreload = 10.0f;

    /// <summary>
    /// Lets other code push a value in the range 0 to 1 directly; 0.456 shows "45.6%". It throws
    /// NullReferenceException if no form has run Awake, and it doesn't clamp as setProgress does.
    /// </summary>
    public static void SetGameLauncherRealyProgress(float progressValue)
    {
        _Progress.value = progressValue;
        _PercentageLabel.text = string.Format("{0:F1}%", progressValue * 100.0f);
    }

    void RefreshPreloadProgress()
    {
		
		bool flag = (bool)GameStart.Instance.AssemblyCallFun("ShowPreloadPregress",null);
		if(!flag){
			return;
		}

        // Until GetPreloadTotal returns a nonzero total, the bar creeps at 10 units per second,
        // for example 0.16 in a 0.016 s frame, capped at 60.
        if (_total == 0.0f)
        {
            _progress += _speedPreload * Time.deltaTime;
            if (_progress > 60.0f)
            {
                _progress = 60.0f;
            }

			_total = (float)GameStart.Instance.AssemblyCallFun("GetPreloadTotal",null);
        }
        else
        {
            // Once a total is known, the bar jumps to at least 60 and the last 40 units follow the
            // preloaded fraction. Example: 50 of 200 adds 10 on every frame, and setProgress caps
            // the bar at 100%.
            if (_progress < 60.0f)
            {
                _progress = 60.0f;
            }

            int count = (int)GameStart.Instance.AssemblyCallFun("GetPreloadedCount",null);

            _progress += (count / _total) * 40.0f;
        }

        setProgress(_progress / 100f, 0, false);
    }

    void FinishCallback(bool result, int ret)
    {
        string Tip = string.Empty;
        refreshProgress();
        if (result)
        {
			// On Android, a skip because the app is being downloaded doesn't enter the game;
			// OnClientDownloadFinish installs the package instead.
			if(ret == RET_SKIP_BY_DOWNLOAD_APP && _pType == AndroidPlatform){
				return;
			}
			
			 setFlowLabel(Updatelanguage.GetStringByName("launcher_game"));
            // Resets the bar to 0 and the label to "0.0%" while the game starts.
            setProgress(0f, 0);
            EnterGame();
        }
        else
        {
            // When GodAction is AlreadyEnable, a failed update still enters the game without
            // showing an error.
            if (UIMsgBoxForm.GodAction == UIMsgBoxForm.GodActionMode.AlreadyEnable)
            {
                setFlowLabel(Updatelanguage.GetStringByName("launcher_game"));
                setProgress(0f, 0);
                EnterGame();
                return;
            }
            Tip = GetErrorMsg(ret);
            E_NetWorkState networkState = NetWorkState.GetCurNetWorkState();
            // No network overrides the code's message, since the cause then is the network.
            if (networkState == E_NetWorkState.Net_NotNet)
            {
                Tip = Updatelanguage.GetStringByName("network_off");
            }
            UIMsgBoxForm.Open(Tip, Updatelanguage.GetStringByName("retry"), Updatelanguage.GetStringByName("exit_game"), delegate ()
            {
				// A retry first re-reads free disk space for the library, then runs the library's
				// restart action, which SetRestartCallBack returns, through the network check.
				int _freeSpace = (int)HardwareManager.DiskInfo.GetFreeDiskspace();
				GameStart.Instance.AssemblyCallFun("ResetDiskFreeSpace",new object[]{_freeSpace});
                CheckNetWork((System.Action)GameStart.Instance.AssemblyCallFun("SetRestartCallBack",null));
            }, delegate ()
            {
                Application.Quit();
            });
        }
    }

//设定了库的回调
    string GetInAppBundleMd5(string id)
    {
        // Looks up a bundle's packaged MD5 in DefaultResources' bundle list for the library.
        BundleInfoList bundleinfolist = MonoSingleton<DefaultResources>.sharedInstance.bundleInfoList;
		return bundleinfolist.GetInAppBundleMd5(id);
    }

    string GetErrorMsg(int code)
    {
        // Default for codes without a case: RET_FAIL, RET_FAIL_DOWNLOAD_LOCAL_XML,
        // RET_FAIL_SAVE_LOCAL_XML_FILE, RET_FAIL_EXCEPTION_DOWNLOAD and RET_SKIP_BY_ABORT. Those
        // codes send no BI event, and neither does the disk-space case.
        string retstr = Updatelanguage.GetStringByName("network_abnormal");

        switch (code)
        {
            case RET_FAIL_DOWNLOAD_MAP_FILE:
            case RET_FAIL_MAP_MD5_ERROR:
                retstr = Updatelanguage.GetStringByName("error_msg_download_mapfile_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_DownloadMapFileFaild,string.Empty);
                break;
            case RET_FAIL_DOWNLOAD_RES_XML:
                retstr = Updatelanguage.GetStringByName("error_msg_download_remotexml_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_DownloadRemoteFaild,string.Empty);
                break;
            case RET_FAIL_PARSE_LOCAL_XML_FILE:
            case RET_FAIL_LOCAL_XML_NOT_EXIST:
                retstr = Updatelanguage.GetStringByName("error_msg_pars_localxml_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_Parse_LocalXmlFaild,string.Empty);
                break;
            case RET_FAIL_PARSE_MAP_FILE:
                retstr = Updatelanguage.GetStringByName("error_msg_pars_mapfile_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_ParseMapFileFaild,string.Empty);
                break;
            case RET_FAIL_PARSE_RES_XML_FILE:
            case RET_FAIL_RES_FILE_MD5_ERROR:
            case RET_FAIL_RES_FILE_NOT_EXIST:
            case RET_FAIL_RES_XML_PATH_ERROR:
                retstr = Updatelanguage.GetStringByName("error_msg_pars_remotexml_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_ParseRemoteFaild,string.Empty);
                break;
            case RET_FAIL_TRANS_FAIL:
            case RET_FAIL_UNZIP_RES_FILE:
                retstr = Updatelanguage.GetStringByName("error_msg_unzip_res_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_TransResFaild,string.Empty);
                break;
            case RET_FAIL_REPAIR_RES:
                retstr = Updatelanguage.GetStringByName("error_msg_repair_res_fail");
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_RepairResFaild,string.Empty);
                break;
				
			case RET_FREEDISKSPACE_NO_ENOUGH:
				retstr = Updatelanguage.GetStringByName("error_msg_unzip_freespace_noenough");
				// The text has a {0} slot for the space the library reported through
				// NoticeMustNeedDiskSpace, or 400 if it never did.
				retstr = string.Format(retstr,MustNeedDiskSpace);
				break;
        }

        return retstr;
    }

    /// <summary>
    /// SDKInitSuccess is sent only when the SDK check returned state 1.
    /// </summary>
    void EnterGame()
    {
        if (_initSDKState == 1)
        {
            SelrifenSDKInterface.SendLogToBI(UpdateSystem.SDKInitSuccess,string.Empty);
        }
        UpdateSystem.Instance.UpdateFinishedEnterGame();
    }

    void setProgress(float percentage, int speed, bool useDownload = false)
    {
        // Returns without drawing if the widgets were never bound.
        if (_Progress == null)
        {
            return;
        }
        // Clamps to the range 0 to 1, so 1.2 draws a full bar and "100.0%".
        if (percentage > 1f)
        {
            percentage = 1f;
        }

        if (percentage < 0f)
        {
            percentage = 0f;
        }

        _Progress.value = percentage;
        percentage *= 100f;
        if (useDownload)
        {
            // Adds the speed formatted by UpdateSystem.GetUnitBySize, as in "42.0% (…/s)".
            _PercentageLabel.text = string.Format("{0:F1}% ({1}/s)", percentage, UpdateSystem.Instance.GetUnitBySize(speed));
        }
        else
        {
            _PercentageLabel.text = string.Format("{0:F1}%", percentage);
        }
    }

    void setFlowLabel(string str)
    {
        _StepLabel.text = str;
    }


    /// <summary>
    /// Success reports DownloadClientSuccess and installs the package at the path the library gives.
    /// Failure reports Error_DownloadClientFaild and offers a full restart of the library or exit.
    /// </summary>
    void OnClientDownloadFinish(bool success)
    {
        if (success)
        {
            SelrifenSDKInterface.SendLogToBI(UpdateSystem.DownloadClientSuccess,string.Empty);

			string _apkpath = (string)GameStart.Instance.AssemblyCallFun("GetApkPath",null);
            HardwareManager.DeviceInfo.InstallApp(_apkpath);
        }
        else
        {
            SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_DownloadClientFaild,string.Empty);
            UIMsgBoxForm.Open(Updatelanguage.GetStringByName("error_msg_downloadclient_fail"), Updatelanguage.GetStringByName("retry"), Updatelanguage.GetStringByName("exit"), delegate ()
            {
                GameStart.Instance.AssemblyCallFun("Restart",null);
            }, ExitGame);
        }
    }


    void OnDownloadNotice(int size,bool isClient)
    {
        // Downloads under 5 * 1024 * 1024 = 5,242,880 in the library's size unit resume at once
        // without asking; larger ones wait for the player to confirm.
        if(size<5 * 1024 * 1024){
			GameStart.Instance.AssemblyCallFun("CurrentFlowResume",null);
            return;
        }

        string msgStr = string.Empty;
        string unitStr = UpdateSystem.Instance.GetUnitBySize(size);
        if (isClient)
        {
            msgStr = string.Format(Updatelanguage.GetStringByName("new_client_needupdate_size"), unitStr);
        }
        else
        {
            msgStr = string.Format(Updatelanguage.GetStringByName("new_res_needupdate_size"), unitStr);
			
			// With the downloader mark set and the library in its transfer stage, the prompt uses
			// the extra-resource text instead.
			if(downloaderMark){
				bool _transRes = (bool)GameStart.Instance.AssemblyCallFun("IsTransRes",null);
				if(_transRes){
					msgStr = string.Format(Updatelanguage.GetStringByName("need_download_extran_res_size"), unitStr);
				}
			}
        }

        // Set to Enable before each confirmation box is opened.
        UIMsgBoxForm.GodAction = UIMsgBoxForm.GodActionMode.Enable;

        // Confirming resumes the paused flow; declining logs a cancel event for the client or for
        // resources, then quits.
        UIMsgBoxForm.Open(msgStr, Updatelanguage.GetStringByName("sure"), Updatelanguage.GetStringByName("exit"), delegate ()
        {
			GameStart.Instance.AssemblyCallFun("CurrentFlowResume",null);
        }, delegate ()
        {

			if (isClient)
			{
			    SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_UserCancelDownloadClient,string.Empty);
			}
			else
			{
			    SelrifenSDKInterface.SendLogToBI(UpdateSystem.Error_UserCancelUpdateRes,string.Empty);
			}
        	Application.Quit();
        });
    }

    #region write log
    /// <summary>
    /// These three are handed to the library through RegisterLog in StartUpdate.
    /// </summary>
    void DebugLog(string log)
    {
        Debug.Log(log);
    }

    void ErrorLog(string log)
    {
        Debug.LogError(log);
    }

    void WriteLog(string log)
    {
        Common.ULogFile.sharedInstance.Log(log);
    }
    #endregion

    /// <summary>
    /// Stores both the current and the total count, as the native unzip counters expect.
    /// </summary>
    void C_Progress(int curCount, int totalCount)
    {
        _c_UncompressProgress = curCount;
        _c_UncompressTotal = totalCount;
    }

    void SetUpdateFlow(int flow)
    {
        FlowEnumCopy _flow = (FlowEnumCopy)flow;
        // The BI report is queued through UnityThreadHelper.Dispatcher instead of running where
        // the library called; _flow is copied first so the lambda captures this call's value.
        UnityThreadHelper.Dispatcher.Dispatch(() =>
        {
            UpdateFlowToBI(_flow);
        });
    }

    /// <summary>
    /// Event codes group by step: 2xxx transfer, 3xxx local xml, 4xxx remote xml, 6xxx map file,
    /// 7xxx check, 8xxx repair, with x000 sent when the step begins. The client download reports
    /// its result in OnClientDownloadFinish instead.
    /// </summary>
    void UpdateFlowToBI(FlowEnumCopy curFlow)
    {
        // Flow4DownloadClient and the flows without a case send nothing here.
        switch (curFlow)
        {
            case FlowEnumCopy.Flow1TransResource:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.TransResSuccess,string.Empty);
                break;
            case FlowEnumCopy.Flow2LocalXml:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.ParseLocalXmlSuccess,string.Empty);
                break;
            case FlowEnumCopy.Flow3RemoteXml:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.RemoteXmlFlowSuccess,string.Empty);
                break;
            case FlowEnumCopy.Flow4DownloadClient:
                break;
            case FlowEnumCopy.Flow7ExDownloadMapFile:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.MapFileFlowSuccess,string.Empty);
                break;
            case FlowEnumCopy.Flow8ExCheckResource:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.CheckUpdateFileSuccess,string.Empty);
                break;
            case FlowEnumCopy.Flow9RepairResource:
                SelrifenSDKInterface.SendLogToBI(UpdateSystem.DownloadUpdateFileSuccess,string.Empty);
                break;
            default:
                break;
        }
    }

    #region UI

    /// <summary>
    /// Find UI. If not, return NULL
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="path"></param>
    /// <returns></returns>
    T FindUI<T>(string path)
        where T : MonoBehaviour, new()
    {
        Transform transform = this.transform.FindChild(path);
        if (transform == null)
        {
            Debug.LogError("Find ui fail -> " + path);
            return null;
        }

        return transform.GetComponent<T>();
    }
    #endregion
}
}
