/*
 * Runs the game's launch sequence: it shows a logo or launch background, shows a permission notice
 * once, and loads the update library. CheckSelrifenUpdateSelf reads the packaged version file
 * through GetUpdateNeedsData and downloads the remote version file, trying backup hosts. It then
 * picks the library URL and MD5 for this device and loads the library from the saved copy, a fresh
 * download or the package, then sets CheckUpdateFinished. AssemblyMemberInfo keeps one instance of
 * the manager class and its public methods by name, so AssemblyCallFun can call them by
 * reflection. A separate coroutine fetches a share image when the server reports a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Common;
using Selrifen.Update;
using Raldania.Common.Hardware;
using Mono.Xml;
using UnityEngine;


namespace Raldania.Start
{
    /// <summary>
    /// Holds the launch state shared by the coroutines below. Most fields are filled by
    /// GetUpdateNeedsData and SetUpdateDllUrlAndMd5 while CheckSelrifenUpdateSelf runs, so the
    /// public properties hold their defaults until that coroutine has parsed the version files.
    /// </summary>
    public class GameStart
    {
        //------------- update dll --------------
        const string ASSEMBLY_CLASSNAME = "Selrifen.Update.Manager.UpdateManager";
        /// <summary>
        /// Simple assembly name searched among already loaded assemblies when AssemblyMemberInfo is
        /// given no assembly.
        /// </summary>
        const string UPDATE_NAME = "SelrifenUpdate";
        string _LocalSelrifenUpdatePath = string.Empty;
        /// <summary>
        /// Writable override for the saved library path. While the override is empty, the getter
        /// returns the default under PersistentPath.persistentDataPath, so assigning an empty
        /// string restores the default.
        /// </summary>
        string m_LocalSelrifenUpdatePath
        {
            get
            {
                if (string.IsNullOrEmpty(_LocalSelrifenUpdatePath))
                {
                    return PersistentPath.persistentDataPath + "/StreamingAssets/SelrifenUpdate/SelrifenUpdate.bytes";
                }
                else
                {
                    return _LocalSelrifenUpdatePath;
                }
            }
            set
            {
                _LocalSelrifenUpdatePath = value;
            }
        }
        string _LocalSelrifenUpdateMdbPath = string.Empty;
        /// <summary>
        /// Debug symbols that the path-based DynamicLoadSelrifenUpdate reads beside the saved
        /// library, only in debug builds and only when the file exists.
        /// </summary>
        string m_LocalSelrifenUpdateMdbPath
        {
            get
            {
                if (string.IsNullOrEmpty(_LocalSelrifenUpdateMdbPath))
                {
                    return PersistentPath.persistentDataPath + "/StreamingAssets/SelrifenUpdate/SelrifenUpdate.dll.mdb";
                }
                else
                {
                    return _LocalSelrifenUpdateMdbPath;
                }
            }
            set
            {
                _LocalSelrifenUpdateMdbPath = value;
            }
        }
        /// <summary>
        /// Packaged version file that CheckSelrifenUpdateSelf reads first. It supplies the remote
        /// version file URL, the feature switches, the version fields and the backup host lists.
        /// </summary>
        string m_LocalXmlPathInPackage = Application.streamingAssetsPath + "/LocalVersion.xml";
        string _RemoteXmlSavePath = string.Empty;
        /// <summary>
        /// Target of the downloaded remote version file. SetUpdateDllUrlAndMd5 parses the file from
        /// this path, not from the downloaded bytes.
        /// </summary>
        string m_RemoteXmlSavePath
        {
            get
            {
                if (string.IsNullOrEmpty(_RemoteXmlSavePath))
                {
                    return PersistentPath.persistentDataPath + "/StreamingAssets/RemoteVersion.xml";
                }
                else
                {
                    return _RemoteXmlSavePath;
                }
            }
            set
            {
                _RemoteXmlSavePath = value;
            }
        }
        // 渠道打包分割downloader downloader为true 外网和内网包都下载资源 false: 外包不下载需要重启 内包下载资源
        const string REMOTE_XML_NODENAME = "local_info/VersionInfoURL";
        /// <summary>
        /// Paths into the packaged version file. ParseXmlNode skips the first segment, so
        /// local_info names the root element and is not matched against it.
        /// </summary>
        const string ENABLE_UPDATESELF = "local_info/enableUpdateSelf";
        const string APPVERSION_NODENAME = "local_info/local_app_version";
        const string RESVERSION_NODENAME = "local_info/local_patch_res_version";
        const string UNCOMPRESSASSETS_NODENAME = "local_info/transSpace";
        const string ENABLEDOWNLOAD_NODENAME = "local_info/enableDownload";
        const string PUBLISH_REGION = "local_info/publish_region";//出版发行区域 Mainland 内陆 Oversea 海外
        const string DEFAULT_LANGUAGE = "local_info/default_language";//默认语言
        const string XML_BACKUP_CDN = "local_info/remoteXmlBackupCdn";//线上影子dll CDN需要 备份CDN路径
        const string ASSETS_BACKUP_CDN = "local_info/assetsBackUpCdn"; //All_res_info.xml 备份CDN路径 和假dll分割,避免外网CDN禁用后断掉
        const string DOWNLOADER_MARK = "local_info/downloader";
        /// <summary>
        /// True only when the downloader node's text is exactly the lowercase string true.
        /// </summary>
        bool _downloaderMark = false;
        public bool DownloaderMark { get { return _downloaderMark; } }
        bool _enableDownload = false;
        /// <summary>
        /// Comma-split host lists that stay null unless the packaged file has a non-empty entry.
        /// Entry 0 of the xml list must be the host already present in the remote URL, because the
        /// retry loop replaces that entry with each entry in turn.
        /// </summary>
        string[] _remoteXmlBackupCdn = null;
        string[] _assetsBackUpCdn = null;
        /// <summary>
        /// Set at the end of CheckSelrifenUpdateSelf. It is also set early when a download timed
        /// out and the saved library was loaded instead.
        /// </summary>
        bool _checkUpdateFinished = false;

        /// <summary>
        /// Paths into the remote version file. The _TEST set replaces the plain set when this
        /// device's IMEI matches one of the legal_client_machine entries.
        /// </summary>
        const string IMEI_NODE_NAME = "ResourceVersion/test_tag/legal_client_machine_list/legal_client_machine";
        const string SELRIFENUPDATE_URL_NODENAME = "ResourceVersion/SelrifenUpdate/DllUrl";
        const string SELRIFENUPDATE_MD5_NODENAME = "ResourceVersion/SelrifenUpdate/DllMd5";
        const string LAST_RESVERSION_NODENAME = "ResourceVersion/ResVersoin_last";
        const string CACHESPACE_NODENAME = "ResourceVersion/CacheSpace";
        const string SELRIFENUPDATE_URL_NODENAME_TEST = "ResourceVersion/test_tag/SelrifenUpdate/DllUrl";
        const string SELRIFENUPDATE_MD5_NODENAME_TEST = "ResourceVersion/test_tag/SelrifenUpdate/DllMd5";
        const string LAST_RESVERSION_NODENAME_TEST = "ResourceVersion/test_tag/ResVersoin_last";
        const string CACHESPACE_NODENAME_TEST = "ResourceVersion/test_tag/CacheSpace";

        /// <summary>
        /// Turns true only when the remote version file was written to m_RemoteXmlSavePath.
        /// </summary>
        public bool AreadyDownloadRemoteXml = false;
        /// <summary>
        /// Set in the finally block of GetUpdateNeedsData, so it turns true whether or not parsing
        /// succeeded.
        /// </summary>
        public bool SetRegionAndLanguageFinished = false;//设置地区和语言 是否完成

        string _inAppClientVersion = string.Empty;
        public string InAppClientVersion { get { return _inAppClientVersion; } }
        string _inAppResouceVersion = string.Empty;
        public string InAppResouceVersion { get { return _inAppResouceVersion; } }
        /// <summary>
        /// The default 400 stays when transSpace cannot be parsed. That parse failure also sends
        /// GetUpdateNeedsData into its catch block.
        /// </summary>
        int _assetUnCompressSize = 400;
        public int AssetUnCompressSize { get { return _assetUnCompressSize; } }
        /// <summary>
        /// The default 310 is replaced from CacheSpace, or from its test variant, in the remote
        /// version file.
        /// </summary>
        int _bundleDiskCacheSize = 310;
        public int BundleDiskCacheSize { get { return _bundleDiskCacheSize; } }
        string _lastResVersion = string.Empty;
        public string LastResVersion { get { return _lastResVersion; } }
        public bool EnableDownload { get { return _enableDownload; } }
        string _localizeRegion = string.Empty;
        public string LocalizeRegion { get { return _localizeRegion; } }
        string _localizeDefultLanguage = string.Empty;
        public string LocalizeDefultLanguage { get { return _localizeDefultLanguage; } }
        public string[] RemoteXmlBackupCdn { get { return _remoteXmlBackupCdn; } }
        public string[] AssetsBackUpCdn { get { return _assetsBackUpCdn; } }
        public bool CheckUpdateFinished { get { return _checkUpdateFinished; } }

        static GameStart _instance = null;
        /// <summary>
        /// Created on first access and kept for the rest of the process. There is no reset, so
        /// state from an earlier update check carries over.
        /// </summary>
        public static GameStart Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GameStart();
                }
                return _instance;
            }
        }
        #region 启动界面背景

        bool m_disableVoiceSDK = false;
        public bool DisableVoiceSDK
        {
            get { return false; }
            set { m_disableVoiceSDK = value; }
        }
        /// <summary>
        /// LoadGameLogo and LoadGameLaunchBg share this one UIBg object, so the second call
        /// replaces the texture set by the first. DestoryBG clears both fields.
        /// </summary>
        UITexture m_UiTexture_BG = null;
        GameObject m_uiTexBgGo = null;
        /// <summary>
        /// Resources paths used when no image can be read from the streaming assets.
        /// </summary>
        const string BG_PATH = "Default/Texture/defaultLoading";
        const string LOGO_PATH = "Default/Texture/logo";
        // On Android the streaming assets sit inside the package, behind a jar: URL that only WWW
        // reads; null when the file cannot be read.
        public static byte[] ReadStreamingAsset(string path)
        {
            if (!path.Contains("://"))
            {
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            WWW www = new WWW(path);
            // Spins on the calling thread until the request ends, so the call blocks the current
            // frame.
            while (!www.isDone) { }
            return string.IsNullOrEmpty(www.error) ? www.bytes : null;
        }
        /// <summary>
        /// Returns null when the file is missing or empty, is not a decodable image, or reading
        /// throws. LoadImage resizes the texture to the image, so width and height only size the
        /// placeholder.
        /// </summary>
        public UnityEngine.Texture CreateTextureFromFileStream(string path, TextureFormat format = TextureFormat.ARGB32, int width = 1, int height = 1)
        {
            UnityEngine.Texture retTexture = null;
            try
            {
                byte[] buffer = ReadStreamingAsset(path);
                if (buffer != null && buffer.Length > 0)
                {
                    Texture2D texture = new Texture2D(width, height, format, false);
                    if (texture.LoadImage(buffer))
                    {
                        retTexture = texture;
                    }
                }
            }
            catch (System.Exception e)
            {
                ULogFile.sharedInstance.Log("CreateTexture:{0}", e.ToString());
            }
            return retTexture;
        }
        /// <summary>
        /// On Android, NotSame/logo.png in the streaming assets is used ahead of the built-in
        /// Resources logo. Other platforms go straight to Resources.
        /// </summary>
        public UITexture LoadGameLogo()
        {
            UnityEngine.Texture bgTex = null;
            if (Application.platform == RuntimePlatform.Android)
            {
                string path = Application.streamingAssetsPath + "/NotSame/logo.png";
                bgTex = CreateTextureFromFileStream(path, TextureFormat.ARGB32, 1, 1);

                if (bgTex == null)
                {
                    bgTex = UnityEngine.Resources.Load<UnityEngine.Texture>(LOGO_PATH);
                }
            }
            else
            {
                bgTex = UnityEngine.Resources.Load<UnityEngine.Texture>(LOGO_PATH);
            }
            // Creates the shared background object on the first call only; later calls reuse it.
            if (m_uiTexBgGo == null)
            {
                m_uiTexBgGo = new GameObject("UIBg");
                m_UiTexture_BG = m_uiTexBgGo.AddComponent<UITexture>();
            }
            if (m_UiTexture_BG)
            {
                // The texture is 10 pixels wider than the screen and three quarters of the screen
                // width tall. For example, a screen width of 1280 gives 1290 by 960.
                m_UiTexture_BG.width = Screen.width + 10;
                m_UiTexture_BG.height = (int)(Screen.width * 0.75f);
                m_UiTexture_BG.mainTexture = bgTex;
                m_UiTexture_BG.color = new Color(1, 1, 1, 1);
            }
            return m_UiTexture_BG;
        }
        public void LoadGameLaunchBg()
        {
            UnityEngine.Texture bgTex = null;
            if (Application.platform == RuntimePlatform.Android)
            {
                // Fallback used when none of the numbered variants can be read.
                string path = string.Format("{0}/{1}", Application.streamingAssetsPath, "NotSame/defaultLoading.png");
                // Each pass picks an index below the current bound and lowers the bound to that
                // index when the file is missing, so the loop ends. For example, with a bound of 6
                // it might pick 4 (missing), then 1 (missing), then 0; if 0 is missing too, the
                // bound becomes 0 and the plain file is used.
                for (int random = 6; random != 0; )
                {
                    int next = UnityEngine.Random.Range(0, random);
                    string temPath = string.Format("{0}/{1}", Application.streamingAssetsPath, "NotSame/" + string.Format("defaultLoading_{0}.png", next));
                    if (ReadStreamingAsset(temPath) != null)
                    {
                        path = temPath;
                        break;
                    }
                    random = next;
                }
                bgTex = CreateTextureFromFileStream(path, TextureFormat.ARGB32, 1, 1);
                // Falls back to the Resources texture when the chosen file cannot be decoded.
                if (bgTex == null)
                {
                    bgTex = UnityEngine.Resources.Load<UnityEngine.Texture>(BG_PATH);
                }
            }
            else
            {
                bgTex = UnityEngine.Resources.Load<UnityEngine.Texture>(BG_PATH);
            }
            if (m_uiTexBgGo == null)
            {
                m_uiTexBgGo = new GameObject("UIBg");
                m_UiTexture_BG = m_uiTexBgGo.AddComponent<UITexture>();
            }
            if (m_UiTexture_BG)
            {
                m_UiTexture_BG.mainTexture = bgTex;
                m_UiTexture_BG.width = Screen.width + 10;
                m_UiTexture_BG.height = (int)(Screen.width * 0.75f);
                m_UiTexture_BG.color = new Color(1, 1, 1, 1);
            }
        }
        /// <summary>
        /// Fixes the root to the screen width and a 4:3 height, matching the background sizes
        /// above. A null root is ignored.
        /// </summary>
        public void SetUIRoot(UIRoot uiroot)
        {
            if (uiroot != null)
            {
                uiroot.scalingStyle = UIRoot.Scaling.ConstrainedOnMobiles;
                uiroot.fitHeight = false;
                uiroot.fitWidth = true;
                uiroot.manualWidth = Screen.width;
                uiroot.manualHeight = (int)(Screen.width * 0.75f);
            }
        }
        /// <summary>
        /// Destroys the component before its GameObject and clears both fields, so a later load
        /// call builds a new UIBg.
        /// </summary>
        public void DestoryBG()
        {
            if (m_UiTexture_BG != null)
            {
                m_UiTexture_BG.mainTexture = null;
                UnityEngine.Object.DestroyImmediate(m_UiTexture_BG);
                m_UiTexture_BG = null;
            }
            if (m_uiTexBgGo != null)
            {
                UnityEngine.Object.DestroyImmediate(m_uiTexBgGo);
                m_uiTexBgGo = null;
            }
        }
        #region 指导授权页面
        const string KShowPermissionNoticePrefsKey = "show_permission_notice";
        /// <summary>
        /// Shows the permission prefab until the player clicks it, and records in PlayerPrefs that
        /// it was shown. The coroutine ends at once when it was shown before or when the prefab
        /// cannot be loaded.
        /// </summary>
        public System.Collections.IEnumerator LoadPermissionsNotice()
        {
            string permissionShow = PlayerPrefs.GetString(KShowPermissionNoticePrefsKey);
            // Any stored non-empty value skips the notice; the click handler below stores True.
            if (!string.IsNullOrEmpty(permissionShow) || permissionShow.Equals("True"))
            {
                yield break;
            }
            GameObject obj = Resources.Load("Default/UI/Permissions") as GameObject;
            if (obj != null)
            {
                UIRoot _uiroot = obj.GetComponent<UIRoot>();
                SetUIRoot(_uiroot);
                // Waits one frame after adjusting the prefab's root before instantiating it, so
                // the copy carries the new scaling.
                yield return 1;
                GameObject permissionObj = GameObject.Instantiate(obj);
                permissionObj.name = "Permissions";
                Transform offsetTrans = NGUITools.FindChild(permissionObj.transform, "Offset");
                UITexture bgTexture = NGUITools.FindChild(offsetTrans, "Texture").GetComponent<UITexture>();
                if (bgTexture != null)
                {
                    bgTexture.mainTexture = Resources.Load("Default/Texture/permission") as UnityEngine.Texture;
                    bgTexture.width = Screen.width - 100;
                    bgTexture.height = (int)(Screen.width * 0.5);
                    bgTexture.color = new Color(1, 1, 1, 1);
                }
                bool authorized = false;
                // A click on the notice's root sets the flag, destroys the notice and records that
                // it was shown.
                UIEventListener.Get(permissionObj).onClick = (GameObject go) =>
                {
                    authorized = true;
                    UnityEngine.Object.Destroy(permissionObj);
                    PlayerPrefs.SetString(KShowPermissionNoticePrefsKey, "True");
                };
                // Polls the flag at the CoroInstructions.WaitForSeconds_01 interval, so the
                // coroutine does not finish until the click arrives.
                while (true)
                {
                    if (authorized)
                    {
                        yield break;
                    }
                    yield return CoroInstructions.WaitForSeconds_01;
                }
            }
        }
        #endregion
        /// <summary>
        /// Decides which update library to load and loads it. The packaged version file gives the
        /// remote URL and switches; the remote file gives the expected MD5. The saved copy is
        /// loaded when its hash matches; otherwise a download is tried with a ten-second limit; the
        /// packaged copy is the final fallback.
        /// </summary>
        public System.Collections.IEnumerator CheckSelrifenUpdateSelf()
        {
            if (!UpdateSystem.Instance.UseUpdateFlow)
            {
            }
            bool loadUpdateDllInApp = false;
            // Read through WWW because the streaming assets path may be a URL rather than a file
            // path.
            WWW www = new WWW(m_LocalXmlPathInPackage);
            yield return www;
            if (www.isDone)
            {
                if (!string.IsNullOrEmpty(www.error) || www.bytes == null || www.bytes.Length == 0)
                {
                    loadUpdateDllInApp = true;
                    ULogFile.sharedInstance.LogError("www load local xml www.bytes is null");
                }
                else
                {
                    // These values are overwritten by GetUpdateNeedsData in both its success and
                    // catch paths. A parse failure yields false for both switches, which leads to
                    // the packaged library.
                    string _enableUpdateSelf = "true";
                    string _enableDownloadHot = "true";
                    string _remoteXmlUrl = string.Empty;
                    // This call also fills the backup host lists and version fields, so it must
                    // run before the retry loop below reads _remoteXmlBackupCdn.
                    GetUpdateNeedsData(www.bytes, out _remoteXmlUrl, out _enableUpdateSelf, out _enableDownloadHot);
                    UDebug.Print("remoteXmlUrl = {0}", _remoteXmlUrl);
                    if (_enableDownloadHot.Equals("true")) _enableDownload = true;

                    // With self-update off, the remote file is not fetched and the library comes
                    // from the package.
                    if (!_enableUpdateSelf.Equals("true"))
                    {
                        loadUpdateDllInApp = true;
                    }
                    else
                    {
                        bool downloadRemoteXmlSuccess = false;
                        WWW wwwRemote = null;
                        if (_remoteXmlBackupCdn != null)
                        {
                            string baseRemoteXmlUrl = _remoteXmlUrl;
                            // The loop stops at the first non-empty response. With two hosts
                            // listed, the first try uses the URL as given (entry 0 replaced by
                            // itself) and the second swaps in entry 1.
                            for (int i = 0; i < _remoteXmlBackupCdn.Length; i++)
                            {
                                _remoteXmlUrl = baseRemoteXmlUrl.Replace(_remoteXmlBackupCdn[0], _remoteXmlBackupCdn[i]);
                                wwwRemote = new WWW(_remoteXmlUrl);
                                yield return wwwRemote;
                                if (wwwRemote.isDone)
                                {
                                    if (!string.IsNullOrEmpty(wwwRemote.error) || wwwRemote.bytes == null || wwwRemote.bytes.Length == 0)
                                    {
                                        ULogFile.sharedInstance.LogError("www remotexml is error or null");
                                    }
                                    else
                                    {
                                        downloadRemoteXmlSuccess = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            wwwRemote = new WWW(_remoteXmlUrl);
                            yield return wwwRemote;
                            if (wwwRemote.isDone)
                            {
                                if (!string.IsNullOrEmpty(wwwRemote.error) || wwwRemote.bytes == null || wwwRemote.bytes.Length == 0)
                                {
                                    ULogFile.sharedInstance.LogError("www remotexml is error or null");
                                }
                                else
                                {
                                    downloadRemoteXmlSuccess = true;
                                }
                            }
                        }

                        // When every host failed, wwwRemote holds only the last failed request,
                        // and the packaged library is used.
                        if (!downloadRemoteXmlSuccess)
                        {
                            loadUpdateDllInApp = true;
                        }
                        else
                        {
                            // Saved to disk because SetUpdateDllUrlAndMd5 reads the file from that
                            // path.
                            if (SaveFile(m_RemoteXmlSavePath, wwwRemote.bytes))
                            {
                                AreadyDownloadRemoteXml = true;
                            }
                            //查看是否下载更新文件
                            string updateUrl = string.Empty;
                            string updateMd5 = string.Empty;
                            string imei = Raldania.Common.Hardware.HardwareManager.DeviceInfo.GetPhoneImei();
                            ULogFile.sharedInstance.Log("imei = {0}", imei);
                            // Picks the test or normal URL and MD5 depending on whether this IMEI
                            // is listed. Both stay empty when parsing fails.
                            SetUpdateDllUrlAndMd5(m_RemoteXmlSavePath, imei, out updateUrl, out updateMd5);

                            // On first run, seeds the persistent copy from the package so the MD5
                            // comparison below has a file to hash.
                            if (!System.IO.File.Exists(m_LocalSelrifenUpdatePath))
                            {
                                string updateDllInApp = Application.streamingAssetsPath + "/SelrifenUpdate/SelrifenUpdate.bytes";
                                WWW wwwLoadUpdateDllInApp = new WWW(updateDllInApp);
                                yield return wwwLoadUpdateDllInApp;
                                if (wwwLoadUpdateDllInApp.isDone && string.IsNullOrEmpty(wwwLoadUpdateDllInApp.error) && SaveFile(m_LocalSelrifenUpdatePath, wwwLoadUpdateDllInApp.bytes))
                                {
                                    UDebug.Print("unzip update dll to sdc");
                                }
                            }
                            // An empty MD5 in the remote file gives no target version, so the
                            // packaged library is loaded.
                            if (!string.IsNullOrEmpty(updateMd5))
                            {
                                //对比md5
                                string _md5 = MD5File(m_LocalSelrifenUpdatePath);
                                // Both hashes come from MD5Bytes as lowercase hex and Equals is
                                // case-sensitive, so the remote value must be lowercase to match.
                                // A missing local file hashes to an empty string, which never
                                // equals a non-empty MD5.
                                if (_md5.Equals(updateMd5))
                                {
                                    //直接加载savefile.update.dll
                                    UDebug.Print("load old update dll");
                                    DynamicLoadSelrifenUpdate(m_LocalSelrifenUpdatePath);
                                }
                                else
                                {
                                    //更新updatedll
                                    UDebug.Print("update self...");
                                    WWW wwwUpdate = new WWW(updateUrl);
                                    DateTime startTime = System.DateTime.Now;
                                    // Checked once per frame. curTime is taken before the yield,
                                    // so the ten-second limit is measured up to the previous
                                    // frame.
                                    while (true)
                                    {
                                        DateTime curTime = System.DateTime.Now;
                                        yield return CoroInstructions.WaitForEndOfFrame_;
                                        if (wwwUpdate.isDone)
                                        {
                                            break;
                                        }
                                        else if ((curTime - startTime).TotalSeconds >= 10)
                                        {
                                            // On timeout the download is abandoned, and the saved
                                            // copy, whose hash did not match, is loaded instead.
                                            UDebug.Print("update self time out, force load local dll ...");
                                            //从本地加载更新包
                                            if (File.Exists(m_LocalSelrifenUpdatePath))
                                            {
                                                UDebug.Print("load new update dll");
                                                DynamicLoadSelrifenUpdate(m_LocalSelrifenUpdatePath);
                                                // Marks the check finished before the method reaches
                                                // its end; the assignment at the end of the method
                                                // sets it again.
                                                _checkUpdateFinished = true;
                                            }
                                            else
                                            {
                                                loadUpdateDllInApp = true;
                                            }
                                            break;
                                        }
                                    }

                                    // Runs only when the download has completed. A timeout break
                                    // with the request still running skips this block.
                                    if (wwwUpdate.isDone)
                                    {
                                        // The downloaded bytes are rejected when the request
                                        // failed, returned nothing, or hash to a value other than
                                        // the expected MD5.
                                        if (!string.IsNullOrEmpty(wwwUpdate.error) || wwwUpdate.bytes == null || wwwUpdate.bytes.Length == 0
                                            || !MD5Bytes(wwwUpdate.bytes).Equals(updateMd5))
                                        {
                                            ULogFile.sharedInstance.LogError("selrifenupdate www.bytes is null, error or of another md5");
                                            loadUpdateDllInApp = true;
                                        }
                                        else
                                        {
                                            // Overwrites the saved copy, so on later launches the
                                            // MD5 matches without a download.
                                            SaveFile(m_LocalSelrifenUpdatePath, wwwUpdate.bytes);
                                            if (File.Exists(m_LocalSelrifenUpdatePath))
                                            {
                                                // Loads from disk like the other branches, which
                                                // also picks up debug symbols stored beside the
                                                // file.
                                                DynamicLoadSelrifenUpdate(m_LocalSelrifenUpdatePath);
                                            }
                                            else
                                            {
                                                loadUpdateDllInApp = true;
                                            }
                                        }

                                    }


                                }
                            }
                            else
                            {
                                loadUpdateDllInApp = true;
                            }
                        }
                    }
                }
            }
            // Also when the saved or downloaded library did not load.
            if (loadUpdateDllInApp || _updateInstance == null)
            {
                // The packaged copy is the last resort. If this read also fails and no library was
                // loaded earlier, there is no manager instance and AssemblyCallFun returns null.
                string updateDllInApp = Application.streamingAssetsPath + "/SelrifenUpdate/SelrifenUpdate.bytes";
                WWW wwwInApp = new WWW(updateDllInApp);
                yield return wwwInApp;
                if (!string.IsNullOrEmpty(wwwInApp.error) || wwwInApp.bytes == null || wwwInApp.bytes.Length == 0)
                {
                    ULogFile.sharedInstance.LogError("www load updateDllInApp is error or null");
                }
                else
                {

                    UDebug.Print("load in apk update dll");
                    byte[] mdbByte = null;
                    // Symbols are fetched only in debug builds, and only when the packaged .mdb
                    // file reads without error.
                    if (UnityEngine.Debug.isDebugBuild)
                    {
                        string mdbPath = Application.streamingAssetsPath + "/SelrifenUpdate/SelrifenUpdate.dll.mdb";
                        WWW wwwMdb = new WWW(mdbPath);
                        yield return wwwMdb;
                        if (string.IsNullOrEmpty(wwwMdb.error) && wwwMdb.bytes != null && wwwMdb.bytes.Length > 0)
                        {
                            mdbByte = wwwMdb.bytes;
                        }
                    }
                    DynamicLoadSelrifenUpdate(wwwInApp.bytes, mdbByte);

                }

            }

            // Set even when no library loaded, so it marks the end of the check, not its success.
            _checkUpdateFinished = true;
            Debug.Log(string.Format("_checkUpdateFinished = {0}", _checkUpdateFinished));
        }
        /// <summary>
        /// Parses the packaged version file into the three out switches and the instance fields.
        /// The out values are strings and the caller compares them to the lowercase string true.
        /// </summary>
        void GetUpdateNeedsData(byte[] bytes, out string remoteXmlUrl, out string enableUpdateSelf, out string enableDownloadHot)
        {
            try
            {
                string readData = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                SecurityParser root = MonoXmlUtils.LoadXmlFromContent(readData);
                // A null root is only logged here; root.ToXml() below then throws and the catch
                // block supplies the defaults.
                if (root == null ||
                    root.ToXml() == null)
                {
                    ULogFile.sharedInstance.LogError("parse local xml is null !");
                }
                SecurityElement temEle = root.ToXml();

                enableUpdateSelf = ParseXmlNode(temEle, ENABLE_UPDATESELF);
                enableDownloadHot = ParseXmlNode(temEle, ENABLEDOWNLOAD_NODENAME);
                remoteXmlUrl = ParseXmlNode(temEle, REMOTE_XML_NODENAME);
                _inAppClientVersion = ParseXmlNode(temEle, APPVERSION_NODENAME);
                _inAppResouceVersion = ParseXmlNode(temEle, RESVERSION_NODENAME);
                // int.Parse throws on a missing or non-numeric transSpace. That skips the region,
                // language, downloader and CDN reads below and goes to the catch block.
                _assetUnCompressSize = int.Parse(ParseXmlNode(temEle, UNCOMPRESSASSETS_NODENAME));
                _localizeRegion = ParseXmlNode(temEle, PUBLISH_REGION);
                _localizeDefultLanguage = ParseXmlNode(temEle, DEFAULT_LANGUAGE);

                string _downloaderMarkStr = ParseXmlNode(temEle, DOWNLOADER_MARK);
                _downloaderMark = _downloaderMarkStr.Equals("true");
                
                string _remoteXmlBackupCdnStr = ParseXmlNode(temEle, XML_BACKUP_CDN);
                if (!string.IsNullOrEmpty(_remoteXmlBackupCdnStr))
                {
                    // Split keeps entries exactly as written, so spaces or empty items between
                    // commas become hosts of their own; for example, a,,b yields three entries.
                    _remoteXmlBackupCdn = _remoteXmlBackupCdnStr.Split(',');
                }
                string _assetsBackUpCdnStr = ParseXmlNode(temEle, ASSETS_BACKUP_CDN);
                if (!string.IsNullOrEmpty(_assetsBackUpCdnStr))
                {
                    _assetsBackUpCdn = _assetsBackUpCdnStr.Split(',');
                }

                return;
            }
            catch
            {
                ULogFile.sharedInstance.LogError("parse local xml url is error!");
                // Both switches become false, so the caller loads the packaged library and leaves
                // hot download off. Version fields read before the failure keep their values.
                enableUpdateSelf = "false";
                enableDownloadHot = "false";
                remoteXmlUrl = string.Empty;
                _localizeRegion = string.Empty;
                _localizeDefultLanguage = string.Empty;
                return;
            }
            finally
            {
                SetRegionAndLanguageFinished = true;
            }
        }

        /// <summary>
        /// Parses the saved remote version file for the library URL, MD5, last resource version and
        /// cache size. The device list decides whether the test or the normal nodes are read.
        /// </summary>
        void SetUpdateDllUrlAndMd5(string path, string imei, out string updateUrl, out string updateMd5)
        {
            updateUrl = string.Empty;
            updateMd5 = string.Empty;
            try
            {
                SecurityParser root = MonoXmlUtils.LoadXml(path);
                if (root == null ||
                   root.ToXml() == null)
                {
                    ULogFile.sharedInstance.LogError("parse local xml is null !");
                }
                SecurityElement temEle = root.ToXml();
                bool isdevicelist = false;
                // Null when the list node or its entries are absent, so the loop below is skipped
                // and the normal nodes are read.
                SecurityElement[] deviceList = ParseNodes(temEle, IMEI_NODE_NAME);
                for (int i = 0; deviceList != null && i < deviceList.Length; i++)
                {
                    if (deviceList[i] == null) continue;
                    // An empty IMEI never matches, so such a device reads the normal nodes.
                    if (!string.IsNullOrEmpty(imei) && imei.Equals(deviceList[i].Text))
                    {
                        //存在在清单列表里边
                        isdevicelist = true;
                        break;
                    }
                }

                if (!isdevicelist)
                {
                    updateUrl = ParseXmlNode(temEle, SELRIFENUPDATE_URL_NODENAME);
                    updateMd5 = ParseXmlNode(temEle, SELRIFENUPDATE_MD5_NODENAME);
                    _lastResVersion = ParseXmlNode(temEle, LAST_RESVERSION_NODENAME);
                    // URL and MD5 are assigned before this parse, so a bad CacheSpace still
                    // returns them while the cache size keeps its previous value.
                    _bundleDiskCacheSize = int.Parse(ParseXmlNode(temEle, CACHESPACE_NODENAME));
                }
                else
                {
                    updateUrl = ParseXmlNode(temEle, SELRIFENUPDATE_URL_NODENAME_TEST);
                    updateMd5 = ParseXmlNode(temEle, SELRIFENUPDATE_MD5_NODENAME_TEST);
                    _lastResVersion = ParseXmlNode(temEle, LAST_RESVERSION_NODENAME_TEST);
                    _bundleDiskCacheSize = int.Parse(ParseXmlNode(temEle, CACHESPACE_NODENAME_TEST));
                }

            }
            catch
            {
                ULogFile.sharedInstance.LogError("parse local xml url is error!");
            }
        }
        /// <summary>
        /// Reads the whole file before the try block, so an open or read error escapes to the
        /// coroutine instead of being logged.
        /// </summary>
        void DynamicLoadSelrifenUpdate(string updatebytesPath)
        {
            FileStream updateDllFile = new FileStream(updatebytesPath, FileMode.Open);
            long updateDllFileLen = updateDllFile.Length;
            byte[] updateFile = new byte[updateDllFileLen];
            updateDllFile.Read(updateFile, 0, updateFile.Length);
            updateDllFile.Close();
            byte[] updateMdb = null;
            if (UnityEngine.Debug.isDebugBuild && File.Exists(m_LocalSelrifenUpdateMdbPath))
            {
                FileStream updateMdbFile = new FileStream(m_LocalSelrifenUpdateMdbPath, FileMode.Open);
                long updateMdbFileLen = updateMdbFile.Length;
                updateMdb = new byte[updateMdbFileLen];
                updateMdbFile.Read(updateMdb, 0, updateMdb.Length);
                updateMdbFile.Close();
            }
            try
            {
                System.Reflection.Assembly assembly = null;
                if (updateMdb != null)
                {
                    // This overload of Assembly.Load attaches the symbol bytes to the loaded
                    // assembly.
                    assembly = Assembly.Load(updateFile, updateMdb);
                }
                else
                {
                    assembly = Assembly.Load(updateFile);
                }
                AssemblyMemberInfo(assembly);

            }
            catch (SystemException e)
            {
                ULogFile.sharedInstance.LogError(e.ToString());
            }
        }
        /// <summary>
        /// Loads the library from bytes already in memory. Load errors are logged and leave the
        /// manager instance unset.
        /// </summary>
        void DynamicLoadSelrifenUpdate(byte[] bytes, byte[] mdbBytes)
        {
            try
            {
                Assembly assembly = null;
                if (mdbBytes != null)
                {
                    assembly = Assembly.Load(bytes, mdbBytes);
                }
                else
                {
                    assembly = Assembly.Load(bytes);
                }
                AssemblyMemberInfo(assembly);
            }
            catch (SystemException e)
            {
                ULogFile.sharedInstance.LogError(e.ToString());
            }
        }
        /// <summary>
        /// The path must contain a slash, because the directory part is cut at the last slash. That
        /// cut and the directory creation run outside the try, so their errors escape; write errors
        /// are logged and return false. File.Create truncates any existing file.
        /// </summary>
        bool SaveFile(string fileFullName, byte[] fileData)
        {
            bool bStatus = true;
            string desDir = fileFullName.Substring(0, fileFullName.LastIndexOf("/"));
            if (!Directory.Exists(desDir))
            {
                Directory.CreateDirectory(desDir);
            }
            try
            {
                using (System.IO.FileStream fs = System.IO.File.Create(fileFullName))
                {
                    fs.Write(fileData, 0, fileData.Length);
                    fs.Flush();
                    fs.Close();
                }

            }
            catch (Exception ex)
            {
                UDebug.Print(string.Format("write file faild: name = {0}, error info = {1}", fileFullName, ex.ToString()));
                bStatus = false;
            }
            return bStatus;
        }

        /// <summary>
        /// Walks one child per path segment after the first and returns the final element's text.
        /// For example, local_info/enableDownload reads the enableDownload child of the root. The
        /// result is an empty string when any step is missing.
        /// </summary>
        string ParseXmlNode(SecurityElement dom, string domPath) //xml ignore the name space worked well
        {
            if (dom == null || string.IsNullOrEmpty(domPath)) return string.Empty;
            SecurityElement temEle = dom;
            char[] charSeparator = new char[] { '/' };
            string[] xpath = domPath.Split(charSeparator);
            // row from 1, because 'dom' is the parent.
            for (int i = 1; temEle != null && i < xpath.Length; i++)
            {
                string childName = xpath[i];
                temEle = temEle.SearchForChildByTag(childName);
            }

            // Returns the text of the first child with each tag; later siblings with the same tag
            // are not searched.
            return temEle != null ? temEle.Text : string.Empty;
        }
        /// <summary>
        /// Walks to the parent of the last segment and returns every child carrying the last tag,
        /// or null when there are none. A path with a single segment returns null.
        /// </summary>
        public SecurityElement[] ParseNodes(SecurityElement dom, string domPath)//xml ignore the name space worked well
        {
            if (dom == null || string.IsNullOrEmpty(domPath)) return null;
            SecurityElement temEle = dom;
            List<SecurityElement> ret = null;
            char[] charSeparator = new char[] { '/' };
            string[] xpath = domPath.Split(charSeparator);
            // row from 1, because 'dom' is the parent.
            for (int i = 1; temEle != null && i < xpath.Length; i++)
            {
                string childName = xpath[i];
                // For the device list path, the first two steps descend to test_tag and
                // legal_client_machine_list, and the third step collects every
                // legal_client_machine child.
                if (i + 1 >= xpath.Length && temEle != null && temEle.Children != null)
                {
                    foreach (SecurityElement one in temEle.Children)
                    {
                        if (one == null) continue;
                        if (one.Tag == childName)
                        {
                            if (ret == null) ret = new List<SecurityElement>();
                            ret.Add(one);
                        }
                    }
                    break;
                }
                temEle = temEle.SearchForChildByTag(childName);
            }
            return ret != null ? ret.ToArray() : null;
        }
        /// <summary>
        /// Returns an empty string for a missing or unreadable file, so callers see a hash that
        /// matches no non-empty MD5.
        /// </summary>
        string MD5File(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return string.Empty;
            }
            try
            {
                return MD5Bytes(File.ReadAllBytes(filePath));
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
        /// <summary>
        /// Formats the 16-byte hash as 32 lowercase hex characters, two per byte; for example, byte
        /// 0x0A becomes 0a.
        /// </summary>
        string MD5Bytes(byte[] bytes)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Maps method names to MethodInfo for the manager class. Keys are names only, so of
        /// overloaded methods only the first that GetMethods returns is kept. Public inherited
        /// methods such as ToString are included.
        /// </summary>
        Dictionary<string, MethodInfo> _assemblyMembers = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Resolves the manager type, creates its single instance and records its public methods. A
        /// null assembly falls back to an already loaded assembly with the expected name.
        /// </summary>
        void AssemblyMemberInfo(System.Reflection.Assembly updateAssembly)
        {
            if (updateAssembly == null)
            {
                System.Reflection.Assembly[] ats = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < ats.Length; i++)
                {
                    if (ats[i].GetName().Name == UPDATE_NAME)
                    {
                        updateAssembly = ats[i];
                        break;
                    }
                }
            }
            if (updateAssembly != null)
            {
                // The type and instance are resolved once. A library loaded later does not replace
                // them, and the method scan repeats over the same cached type.
                if (_classType == null)
                {
                    _classType = updateAssembly.GetType(ASSEMBLY_CLASSNAME);
                }
                if (_classType != null)
                {

                    if (_updateInstance == null)
                        _updateInstance = Activator.CreateInstance(_classType);
                    System.Reflection.MethodInfo[] infos = _classType.GetMethods();
                    foreach (MethodInfo mi in infos)
                    {
                        if (!_assemblyMembers.ContainsKey(mi.Name))
                        {
                            _assemblyMembers.Add(mi.Name, mi);
                        }
                    }
                }
            }
            else
            {
                ULogFile.sharedInstance.LogError("all path not found updatedll !!!");
            }
        }
        System.Type _classType = null;
        System.Object _updateInstance = null;
        /// <summary>
        /// Calls a method of the manager by name and returns its result. It returns null when no
        /// instance exists, the name is unknown, or the call throws.
        /// </summary>
        public object AssemblyCallFun(string funcName, params object[] parameters)
        {
            object ret = null;
            if (_updateInstance != null)
            {
                MethodInfo info = null;
                if (this._assemblyMembers.TryGetValue(funcName, out info))
                {
                    if (info != null)
                    {
                        try
                        {
                            // Exceptions thrown inside the called method arrive wrapped in
                            // TargetInvocationException; they are logged and null is returned.
                            ret = info.Invoke(_updateInstance, parameters);
                        }
                        catch (Exception ex)
                        {
                            ULogFile.sharedInstance.LogError("{0}:{1}", funcName, ex.ToString());
                        }
                    }
                    else
                    {
                        ULogFile.sharedInstance.LogError("{0} funcName not found", funcName);
                    }
                }
            }
            return ret;
        }


        #endregion

        #region 获取 sharedimg.png
        string _shareImgDownloadUrl = string.Empty;
        const string _ShareImgPrefsKey = "ShareImgKey_USA";
        /// <summary>
        /// Configuration file expected to contain shareImg_info/info, used as a version marker, and
        /// shareImg_info/url.
        /// </summary>
        string _shareImgConfigXmlUrl = "http://share-cdn.example/share/shareImg.xml";
        //本地化路径
        string _shareImgLocalePath = string.Format("{0}/shareimage.png", Application.persistentDataPath);
        public string ShareImgLocalePath
        {
            get
            {
                return _shareImgLocalePath;
            }
        }
        public string ShareImgUrl
        {
            get
            {
                return _shareImgDownloadUrl;
            }
        }
        /// <summary>
        /// Downloads the share image only when the local file is missing or the server's marker
        /// differs from the one stored in PlayerPrefs. The file is overwritten on success; on
        /// failure the old image stays on disk.
        /// </summary>
        public System.Collections.IEnumerator DownloadShareImgToLocal()
        {
            WWW xmlwww = new WWW(_shareImgConfigXmlUrl);
            yield return xmlwww;
            if (xmlwww.isDone && string.IsNullOrEmpty(xmlwww.error))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver set, the document does not load external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(new MemoryStream(xmlwww.bytes));
                XmlNode infoNode = doc.SelectSingleNode("shareImg_info/info");//服务器获取信息
                // A new download is needed when the file is missing, no marker is stored, or the
                // stored marker differs from the server's.
                if (!File.Exists(_shareImgLocalePath) || string.IsNullOrEmpty(PlayerPrefs.GetString(_ShareImgPrefsKey))
                    || PlayerPrefs.GetString(_ShareImgPrefsKey) != infoNode.InnerText)
                {
                    _shareImgDownloadUrl = doc.SelectSingleNode("shareImg_info/url").InnerText;
                    // The marker is stored before the image arrives; this is why the failure path
                    // below deletes it.
                    PlayerPrefs.SetString(_ShareImgPrefsKey, infoNode.InnerText);
                    PlayerPrefs.Save();
                }
            }
            // An empty URL means the config gave nothing new, so nothing is downloaded.
            if (!string.IsNullOrEmpty(_shareImgDownloadUrl))
            {
                WWW wwwShareImg = new WWW(_shareImgDownloadUrl);
                yield return wwwShareImg;
                try
                {
                    if (wwwShareImg.isDone && string.IsNullOrEmpty(wwwShareImg.error))
                    {
                        if (File.Exists(_shareImgLocalePath))
                        {
                            File.Delete(_shareImgLocalePath);
                        }
                        Texture2D shareImg = wwwShareImg.texture;
                        // Re-encodes the decoded texture, so the saved file is a PNG whatever
                        // format was served.
                        byte[] bytes = shareImg.EncodeToPNG();
                        File.WriteAllBytes(_shareImgLocalePath, bytes);
                    }
                    else
                    {
                        //下载失败 保留旧图 下次启动重新获取
                        PlayerPrefs.DeleteKey(_ShareImgPrefsKey);
                        // Deleting the key makes the next launch's check request the image again.
                        PlayerPrefs.Save();
                    }
                }
                catch (IOException ex)
                {
                    // Only IOException is caught here, and the marker has already been stored by
                    // this point.
                    ULogFile.sharedInstance.LogError(ex.Message);
                }
            }
        }
        #endregion
    };


}
