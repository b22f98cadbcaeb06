/*
 * Holds the single shared update state and forwards downloader operations by name through
 * AssemblyCallFun. That state covers the background download state, its resource list and total
 * size, the sizes and flags of the current scene download, and the login data gathered on entry.
 * InitialBackDownload starts the base resource download and opens the base view of
 * UIUpdateNoticeForm. CheckSceneResExistByResList queues a scene's bundles, decides whether the
 * caller must wait and, off Wi-Fi, asks the notice form before resuming. The notice form reads
 * progress, pause and finish state from here and writes CurSceneDownloadFinish and
 * CurSceneDownloadFail back. UpdateFinishedEnterGame gathers the entry data before running the
 * callback stored by RegisterEnterGame.
 */
using System;
using System.Collections.Generic;

namespace Selrifen.Update
{

    /// <summary>
    /// Thin wrapper that invokes functions by name through
    /// Raldania.Start.GameStart.Instance.AssemblyCallFun. Results are unboxed with direct casts, so
    /// each returned value must have exactly the cast type. A boxed long cast to int throws
    /// InvalidCastException.
    /// </summary>
    public class UpdateSystem
    {
        /// <summary>
        /// Moves only forward: None, InitSuccess, AlreadyTriggerDownload.
        /// </summary>
        public enum BackDownloadState
        {
            None = 0,
            InitSuccess = 1,
            AlreadyTriggerDownload = 2,
        }

        // 当前资源热更流程.
        public BackDownloadState backDownloadState = BackDownloadState.None;

        #region 埋点事件
        // 游戏启动之后的流程埋点.
        public const int TransResSuccess = 2000;				// 成功把包里资源，移动到可读写的目录
        public const int Error_TransResFaild = 2001;			// 吧资源移动到包里失败。

        public const int ParseLocalXmlSuccess = 3000;			// 成功读取本地配置文件信息
        public const int Error_Parse_LocalXmlFaild = 3001;		// 读取本地配置文件失败

        public const int RemoteXmlFlowSuccess = 4000;			// MainConfig.xml流程完成
        public const int Error_DownloadRemoteFaild = 4001;		// 远程下载Mainconfig.xml失败
        public const int Error_ParseRemoteFaild = 4002;			// 解析远程的Mainconfig.xml失败.

        public const int DownloadClientSuccess = 5000;			// 成功处理了客户端下载流程
        public const int Error_DownloadClientFaild = 5001;		// 下载客户端失败，内含失败原因
        public const int Error_UserCancelDownloadClient = 5002;	// 用户主动取消下载客户端

        public const int MapFileFlowSuccess = 6000;				// 成功完成了Mapconfig的流程
        public const int Error_DownloadMapFileFaild = 6001;		// 下载Mapconfig文件失败，内含失败原因
        public const int Error_ParseMapFileFaild = 6002;		// 解析Mapconfig文件失败，内含失败原因

        public const int CheckUpdateFileSuccess = 7000;			// 成功校验了更新文件，需要更新资源
        public const int DownloadUpdateFileSuccess = 8000;		// 下载了更新文件
        public const int Error_UserCancelUpdateRes = 8001;		// 用户拒绝下载资源
        public const int Error_RepairResFaild = 8002;			// 修复资源失败

        /// <summary>
        /// Sent by the start action in InitialBackDownload according to the network at that moment;
        /// no start event goes out for any other network state.
        /// </summary>
        public const int BackDown_Start_WithWIFI = 9000;		// 后台按底包分包下载在wifi情况下进行，开始下载。
        public const int BackDown_Start_With4G = 10000;			// 后台按底包分包下载在4G情况下进行，关闭。
        public const int BackDown_With4G_Cancel = 11000;		// 后台按底包分包下载在4G情况下进行，允许下载。
        /// <summary>
        /// RefreshProgress in UIUpdateNoticeForm sends 12000 when downloaded equals total at
        /// completion and 12001 otherwise, with a downloaded/total parameter.
        /// </summary>
        public const int BackDown_Finished_Success = 12000;		// 后台按底包分包下载，全部成功。
        public const int BackDown_Finished_HasFail = 12001;		// 后台按底包分包下载，有失败，进入时会补充下载。

        /// <summary>
        /// Sent for every non-empty list passed to CheckSceneResExistByResList, before its sizes
        /// are checked.
        /// </summary>
        public const int BackDown_LoadLevel_Download = 13000;	// 后台加载场景，触发下载。
        public const int BackDown_LoadLevel_Success = 14000;	// 后台加载场景，下载成功，进入场景。
        public const int BackDown_LoadLevel_Fail = 14001;		// 后台加载场景，下载失败。
        public const int BackDown_LoadLevel_TimeOut = 14002;	// 后台加载场景，网络正常，下载超时。

        public const int BackDown_LoadLevel_4G_Wait = 15000;	// 后台加载场景，4G状态等待。
        /// <summary>
        /// Sent from the OkAction built in CheckSceneResExistByResList, that is, when the scene
        /// download is confirmed from the prompt or OpenCurSceneUI runs the action itself.
        /// </summary>
        public const int BackDown_LoadLevel_4G_Download = 16000;// 后台加载场景，确认加载。
        public const int BackDown_LoadLevel_4G_Cancel = 17000;	// 后台加载场景，取消加载，不下载。

        // 游戏入口SDk启动阶段.
        public const int SDKInitSuccess = 100000;				// 成功走完了入口SDK的启动流程.
        public const int SDKInitFailure = 100001;				// 入口SDK初始化失败.
        #endregion

        /// <summary>
        /// Private, so every caller shares the object created by Instance.
        /// </summary>
        private UpdateSystem()
        {
        }

        /// <summary>
        /// 在热更流程中，使用热更方案.
        /// </summary>
        public bool UseUpdateFlow { get; set; }

        // APP的版本号.
        public string AppVersion { get; set; }

        // 资源版本号.
        public string ResVersion { get; set; }

        // 需要后台下载的资源列表.
        private List<string> _backDownloadResList = null;
        /// <summary>
        /// Returns the stored list itself. It is null until InitialBackDownload receives a non-null
        /// list, and the first such list is kept for good.
        /// </summary>
        public List<string> BackDownloadResList
        {
            get { return _backDownloadResList; }
        }

        // 首次全局资源下载的Size.
        private long _backDownloadTotalSize = 0;
        // 当前场景资源下载的Size.
        private long _curLevelTotalSize = 0;
        // 当前场景资源已下载的Size.
        private long _curLevelDownloaded = 0;

        // 当前场景的资源下载是否失败.
        public bool CurSceneDownloadFail = false;

        // 当前场景的资源下载是否完成.
        private bool _curSceneDownloadFinish = true;
        /// <summary>
        /// Starts true, meaning no scene download is pending. CheckSceneResExistByResList clears it
        /// when the caller must wait, and the notice form sets it again when the scene download
        /// finishes.
        /// </summary>
        public bool CurSceneDownloadFinish
        {
            get { return _curSceneDownloadFinish; }
            set { _curSceneDownloadFinish = value; }
        }

        // 全局资源下载的Size.
        public long BackDownloadTotalSize
        {
            // Zero until InitialBackDownload reads GetBaseResTotalSize. The notice form casts it
            // to int for its comparison and display.
            get { return _backDownloadTotalSize; }
        }

        // 场景资源下载的Size.
        public long CurLevelTotalSize
        {
            // Snapshot taken once by CheckSceneResExistByResList. The per-second refresh in the
            // notice form calls GetCurSceneTotalResSize itself and does not update these values.
            get { return _curLevelTotalSize; }
        }
        public long CurLevelDownloaded
        {
            get { return _curLevelDownloaded; }
        }

        /// <summary>
        /// Empty until UpdateFinishedEnterGame fills it from the GetAlreadyLoginServer call.
        /// </summary>
        private string _alreadyLoginServer = string.Empty;
        /// <summary>
        /// 已经登录的服务器名字.
        /// </summary>
        public string AlreadyLoginServer
        {
            get { return _alreadyLoginServer; }
        }

        private bool choose4GBackDownload = false;
        /// <summary>
        /// Set by InitialBackDownload when it starts off Wi-Fi; nothing resets it.
        /// </summary>
        public bool Choose4GBackDownload
        {
            get { return choose4GBackDownload; }
        }

        /// <summary>
        /// Null until UpdateFinishedEnterGame fills it through GetMd5InAppBundles.
        /// </summary>
        private Dictionary<string, string> m_allInAppBundlesMd5 = null;
        public Dictionary<string, string> AllInAppBundlesMd5
        {
            get { return m_allInAppBundlesMd5; }
        }

        // 获得MD5码.
        private Dictionary<string, string> GetMd5InAppBundles()
        {
            return (Dictionary<string, string>)Raldania.Start.GameStart.Instance.AssemblyCallFun("GetMd5InAppBundles", null);
        }

        /// <summary>
        /// Null until UpdateFinishedEnterGame fills it from the GetReservedInfo call.
        /// </summary>
        private object[] _reservedInfo = null;
        public object[] ReservedInfo
        {
            get { return _reservedInfo; }
        }


        // 网速.
        public int DownLoadSpeed { get; set; }

        /// <summary>
        /// 已加载过的map配置.
        /// </summary>
        private HashSet<int> alreadyDownloadMap = new HashSet<int>();
        public bool SetAlreadyDownloadMap(int value)
        {
            // HashSet.Add returns false for a duplicate, so true means the id was recorded for the
            // first time.
            return alreadyDownloadMap.Add(value);
        }
        public bool FindAlreadyDownloadMap(int value)
        {
            return alreadyDownloadMap.Contains(value);
        }

        /// <summary>
        /// 打开游戏更新弹出框界面.
        /// </summary>
        /// <param name="msg"> 弹出框信息. </param>
        /// <param name="sureBtnCallback"> 确认按钮回调. </param>
        public void OpenUpdateBoxUI(string msg, Action sureBtnCallback)
        {
            //这个消息框专属于热更了，不会获取文本，不需要刷新，可以背放在streamdir下
            UIMsgBoxForm.Open(msg, Updatelanguage.GetStringByName("sure"), null, () =>
            {
                // The null check lets callers open the box with no action for the button.
                if (sureBtnCallback != null)
                {
                    sureBtnCallback();
                }
            });
        }

        //注册进入游戏界面要执行的函数
        public void RegisterEnterGame(Action callBack)
        {
            // Only one callback is held, in a static field, and each registration replaces the
            // previous one.
            enterGameCallBack = callBack;
        }
        public void UpdateFinishedEnterGame()
        {
            // The entry data is fetched before the callback runs, so the callback can already read
            // AllInAppBundlesMd5, AlreadyLoginServer and ReservedInfo.
            m_allInAppBundlesMd5 = GetMd5InAppBundles();
            _alreadyLoginServer = (string)Raldania.Start.GameStart.Instance.AssemblyCallFun("GetAlreadyLoginServer", null);
            _reservedInfo = (object[])Raldania.Start.GameStart.Instance.AssemblyCallFun("GetReservedInfo", null);
            if(enterGameCallBack != null)
            {
                enterGameCallBack();
            }
        }

        private static UpdateSystem _instance = null;
        public static UpdateSystem Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created on first access; no other constructor call is possible.
                    _instance = new UpdateSystem();
                }
                return _instance;
            }
        }

        private static Action enterGameCallBack = null;

        /// <summary>
        /// 初始化全局资源后台下载.
        /// 从XDTextConfig里获取的自定义后台下载List完成初始化.
        /// </summary>
        /// <param name="resList"> 自定义的后台下载列表, 如果为空则是使用XD未已有的后台下载列表 </param>
        public void InitialBackDownload(List<string> resList = null)
        {
            // Once the download has been triggered, later calls return here and do nothing.
            if (backDownloadState == BackDownloadState.AlreadyTriggerDownload)
            {
                return;
            }
            // Only the first non-null list is kept; lists passed by later calls are ignored.
            if (_backDownloadResList == null && resList != null)
            {
                _backDownloadResList = resList;
            }
            // SetBackDownloadTotalSize is sent only from state None. A call that stopped at the
            // network check leaves the state at InitSuccess, so the next call recomputes the size
            // without sending the list again.
            if (backDownloadState == BackDownloadState.None )
            {
                Raldania.Start.GameStart.Instance.AssemblyCallFun("SetBackDownloadTotalSize", _backDownloadResList);
                backDownloadState = BackDownloadState.InitSuccess;
            }

            // With a size of zero, nothing starts and the state stays at InitSuccess.
            _backDownloadTotalSize = GetBaseResTotalSize();

            if (_backDownloadTotalSize > 0)
            {
                // Starts the bundle download, resumes all tasks and opens the base view with the
                // float icon hidden until ResetDownloadFloatIconPos. The state is marked triggered
                // only after the view is open, and the BI event names the network at that moment.
                Action initBackDownload = () =>
                {
                    Raldania.Start.GameStart.Instance.AssemblyCallFun("BackDownloadTotalData", null);
                    ResumeAll();
                    UIUpdateNoticeForm.Instance.OpenBaseUI();
                    UIUpdateNoticeForm.Instance.SetFloatIconShow(false);
                    backDownloadState = BackDownloadState.AlreadyTriggerDownload;
                    if (NetWorkState.GetCurNetWorkState() == E_NetWorkState.Net_WiFi)
                    {
                        SelrifenSDKInterface.SendLogToBI(BackDown_Start_WithWIFI, string.Empty);
                    }
                    else if (NetWorkState.GetCurNetWorkState() == E_NetWorkState.Net_4G)
                    {
                        SelrifenSDKInterface.SendLogToBI(BackDown_Start_With4G, string.Empty);
                    }
                };

                // With no network the method returns while the state is still InitSuccess, so a
                // later call can start the download.
                if (NetWorkState.GetCurNetWorkState() == E_NetWorkState.No_Enable) { return; }

                // Wi-Fi and every other connected state both run the action. A start off Wi-Fi
                // also sets choose4GBackDownload, which stops NetWorkChangeState from pausing the
                // base download on a later switch to 4G.
                if (NetWorkState.GetCurNetWorkState() == E_NetWorkState.Net_WiFi)
                {
                    initBackDownload();
                }
                else
                {
                    choose4GBackDownload = true;
                    initBackDownload();//允许默认下载
                }
            }
        }

        /// <summary>
        /// 删除所有过期的资源包.
        /// </summary>
        public void DeleteAllObsoleteBundle()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("DeleteAllObsoleteBundle", null);
        }

        /// <summary>
        /// 场景加载时指定场景判断资源下载规则.
        /// </summary>
        /// <returns> true: 返回true，等待当前场景下载结束后再执行逻辑. </returns>
        ///             false: 返回false，场景初始化流程正常执行.
        /// <param name="callback"> 执行函数. </param>
        /// <param name="cancelCallback">场景资源下载取消回调函数</param>
        public bool CheckSceneResExistByResList(List<string> bundleIdList, Action callback = null, Action cancelCallback = null)
        {
            // In the editor without UseUpdateFlow, the callback runs at once, nothing is
            // downloaded and the caller is told not to wait.
            if (UnityEngine.Application.isEditor && !UseUpdateFlow)
            {
                if (callback != null) { callback(); }
                return false;
            }
            if (bundleIdList != null && bundleIdList.Count > 0)
            {
                SelrifenSDKInterface.SendLogToBI(BackDown_LoadLevel_Download, string.Empty);

                PauseCurSceneDownload(); // 暂停当前界面资源下载。以确保同一个bundle不会下两次。避免zlzs和xd下载sdk死锁。
                // 触发当前场景资源下载.
                DownloadCurSceneRes(bundleIdList);
                _curLevelTotalSize = 0;
                _curLevelDownloaded = 0;

                GetCurSceneTotalResSize(out _curLevelTotalSize, out _curLevelDownloaded);
                // needDownload is the amount still missing: 80 MB total with 30 MB present leaves
                // 50 MB. At zero everything is local, so the callback runs and false tells the
                // caller not to wait.
                long needDownload = _curLevelTotalSize - _curLevelDownloaded;
                if (needDownload == 0)
                {
                    _curSceneDownloadFinish = true;
                    if (callback != null) { callback(); }
                    return false;
                }

                // On Wi-Fi, or with the remember box ticked, the download resumes and the callback
                // runs straight away. The form then opens in tracking mode, and true tells the
                // caller to wait for the scene download.
                if (NetWorkState.GetCurNetWorkState() == E_NetWorkState.Net_WiFi || UIUpdateNoticeForm.Instance.ChooseFrameBtn)
                {
                    _curSceneDownloadFinish = false;
                    ResumeCurSceneDownload(); // 恢复当前界面资源下载。
                    if (callback != null) { callback(); }
                    UIUpdateNoticeForm.Instance.OpenCurSceneUI(needDownload, true);
                    return true;
                }
                // 对话框逻辑.
                UIUpdateNoticeForm.Instance.OkAction = () =>
                {
                    SelrifenSDKInterface.SendLogToBI(BackDown_LoadLevel_4G_Download, string.Empty);
                    _curSceneDownloadFinish = false;
                    ResumeCurSceneDownload(); // 恢复当前界面资源下载。
                    if (callback != null) { callback(); }
                };
                UIUpdateNoticeForm.Instance.NoAction = cancelCallback; // 自定义中点击NO。
                UIUpdateNoticeForm.Instance.OpenCurSceneUI(needDownload, false);
                return true;
            }
            else
            {
                // A null or empty list means there is nothing to fetch, so the scene is marked
                // finished and the callback runs.
                _curSceneDownloadFinish = true;

                if (callback != null) { callback(); }
                return false;
            }
        }

        /// <summary>
        /// 下载指定路径的资源，异步.
        /// </summary>
        public bool DownloadRes(string path, Action<string, bool, object> callback, object obj)
        {
            // Returns the bool produced by the named call. The callback takes arguments shaped
            // like OnDownloadCallback: path, result and obj.
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("DownloadResource", path, callback, obj);
        }
        /// <summary>
        /// 下载指定路径的资源，同步，返回资源在磁盘的路径.
        /// </summary>
        public string DownloadResSyn(string path)
        {
            KeyValuePair<bool, string> obj = (KeyValuePair<bool, string>)Raldania.Start.GameStart.Instance.AssemblyCallFun("DownloadResourceSynEx", path);
            if (obj.Key)
            {
                // A false key gives an empty string instead of null, so callers should test for
                // empty.
                return obj.Value;
            }
            return string.Empty;
        }
        private void OnDownloadCallback(string path, bool result, object obj)
        {

        }

        /// <summary>
        /// XD不按照场景来触发下载.
        /// </summary>
        /// <param name="mapID"> 场景ID. </param>
        public void DownloadCurSceneRes(int mapID)
        {
        }

        /// <summary>
        /// 指定资源的Id并按照优先级进行场景加载资源下载.
        /// </summary>
        /// <param name="bundleIdList"></param>
        public void DownloadCurSceneRes(List<string> bundleIdList)
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("BackDownloadSceneDataByResList", bundleIdList, true, false);
        }

        /// <summary>
        /// 暂停资源下载任务.
        /// </summary>
        public void PauseAll()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("PauseAll", null);
        }

        /// <summary>
        /// 继续资源下载任务.
        /// </summary>
        public void ResumeAll()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("ResumeAll", null);
        }

        /// <summary>
        /// 是否暂停.
        /// </summary>
        public bool IsPaused()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("IsPaused", null);
        }

        /// <summary>
        /// 暂停后台资源下载.
        /// </summary>
        public void PauseBaseResDownload()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("PauseBaseDownload", null);
        }

        /// <summary>
        /// 继续后台资源下载.
        /// </summary>
        public void ResumeBaseResDownload()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("ResumeBaseDownload", null);
        }

        /// <summary>
        /// 后台资源下载是否暂停.
        /// </summary>
        /// <returns></returns>
        public bool IsBaseResPaused()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("IsBaseResPaused", null);
        }

        /// <summary>
        /// 暂停当前界面资源下载.
        /// </summary>
        public void PauseCurSceneDownload()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("PauseCurSceneDownload", null);
        }

        /// <summary>
        /// 继续当前场景下载.
        /// </summary>
        public void ResumeCurSceneDownload()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("ResumeCurSceneDownload", null);
        }

        /// <summary>
        /// 当前场景资源下载是否暂停.
        /// </summary>
        /// <returns></returns>
        public bool IsCurScenePaused()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("IsCurScenePaused", null);
        }

        /// <summary>
        /// 检测当前场景下载是否已经完成.
        /// </summary>
        public bool IsCurSceneDownloadFinish()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("IsCurSceneDownloadFinish", null);
        }

        /// <summary>
        /// 检测初始化加载包体下载是否完成.
        /// </summary>
        public bool IsBaseResDownloadFinish()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("IsBaseResDownloadFinish", null);
        }

        /// <summary>
        /// 获取当前场景下载进度.
        /// </summary>
        /// <param name="total"> 总资源数 </param>
        /// <param name="downloaded"> 已下载资源数 </param>
        public void GetCurSceneTotalResSize(out long total, out long downloaded)
        {
            total = 0;
            downloaded = 0;
            // The out values are set to zero first because C# requires them to be assigned before
            // being passed as arguments. The call returns an array holding the total at index 0
            // and the downloaded amount at index 1.
            object[] result = (object[])Raldania.Start.GameStart.Instance.AssemblyCallFun("GetCurSceneTotalResSize", total, downloaded);
            total = (long)result[0];
            downloaded = (long)result[1];
        }

        /// <summary>
        /// 获取初始化加载包体大小.
        /// </summary>
        /// <returns></returns>
        public int GetBaseResTotalSize()
        {
            // The size comes back as an int; InitialBackDownload stores it in a long field.
            return (int)Raldania.Start.GameStart.Instance.AssemblyCallFun("GetTotalBaseResSize", null);
        }

        /// <summary>
        /// 获取当前下载量大小.
        /// </summary>
        public int GetTotalDownloadedSize()
        {
            return (int)Raldania.Start.GameStart.Instance.AssemblyCallFun("GetTotalDownloadedSize", null);
        }
        /// <summary>
        /// 获取下载速度
        /// </summary>
        /// <returns>byte/秒</returns>
        public int GetDownloadSpeed()
        {
            return (int)Raldania.Start.GameStart.Instance.AssemblyCallFun("GetDownloadSpeed", null);
        }
        public void SetPreloadTotal(int total)
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("SetPreloadTotal", total);
        }
        public void SetPreloadedCount(int count)
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("SetPreloadedCount", count);
        }

        //*************************************************************************************************************

        /// <summary>
        /// Update刷新.
        /// </summary>
        public void Update()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("Update", null);
        }

        /// <summary>
        /// 中断流程.
        /// </summary>
        public void AbortUpdate()
        {
            Raldania.Start.GameStart.Instance.AssemblyCallFun("AbortFlows", null);
        }

        /// <summary>
        /// 检查资源是否需要更新
        /// </summary>
        public bool CheckLaunchGameUpdateRes()
        {
            return (bool)Raldania.Start.GameStart.Instance.AssemblyCallFun("CheckLaunchGameUpdateRes", null);
        }

        /// <summary>
        /// 获取当前版本号.
        /// </summary>
        public void GetVersionInfo(out string appVers, out string resVers)
        {
            appVers = string.Empty;
            resVers = string.Empty;
            // Follows the same pattern as GetCurSceneTotalResSize: the placeholders are assigned
            // so they can be passed, and the results are read from a two-element array with the
            // app version first.
            object[] result = (object[])Raldania.Start.GameStart.Instance.AssemblyCallFun("GetVersionInfo", appVers, resVers);
            appVers = (string)result[0];
            resVers = (string)result[1];
        }

        /// <summary>
        /// 允许XD更新界面进度条的显示.
        /// </summary>
        public void SetGameLauncherRealyProgress(float progressValue)
        {
            UIUpdateForm.SetGameLauncherRealyProgress(progressValue);
        }

        /// <summary>
        /// 恢复悬浮图标位置.
        /// </summary>
        public void ResetDownloadFloatIconPos()
        {
            // Shows the float icon that InitialBackDownload hides when it opens the base view;
            // reading Instance builds the form if it does not exist yet.
            UIUpdateNoticeForm.Instance.SetFloatIconShow(true);
        }

        // 根据容量计算合适单位.
        public string GetUnitBySize(int size)
        {
            // Uses 1024-based units with one decimal in the current culture's format: 1048576
            // bytes and above become MB, 1024 and above become kb, and anything smaller stays in
            // bytes. For example, 1572864 gives 1.5MB, 1536 gives 1.5kb and 900 gives 900b.
            // Negative sizes fall into the bytes branch.
            string unit = string.Empty;
            if (size >= 1048576)
            {
                unit = string.Format("{0:F1}MB", size / 1048576.0f);
            }
            else if (size >= 1024)
            {
                unit = string.Format("{0:F1}kb", size / 1024.0f);
            }
            else
            {
                unit = string.Format("{0}b", size);
            }
            return unit;
        }
    }

}
