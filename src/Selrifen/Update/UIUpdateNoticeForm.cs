/*
 * Drives the download notice overlay: a spinning float icon with a percentage, a description panel
 * with a pause/play button, and a prompt shown before a scene download starts off Wi-Fi. The
 * Instance getter builds the overlay under the UIRoot object on first use, binds its child widgets
 * in OnInit and then hides it. UpdateSystem opens it through OpenBaseUI for the background base
 * download or OpenCurSceneUI for a scene download, and both set m_progressType. Update calls
 * RefreshProgress every frame, which refreshes the text, bar and percentage once a second for
 * whichever download m_progressType names. Scene progress takes priority: CheckOpenBaseUI waits
 * until no scene download is tracked, and a finished scene download hands back to base progress if
 * the base download is still running.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// 热更新的通知界面.
/// </summary>
namespace Selrifen.Update
{
    public class UIUpdateNoticeForm : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second the float icon turns. During base progress it is replaced each second
        /// by the download speed divided by 5000, so 100000 bytes/s gives 20 degrees/s. The
        /// division is on ints, so any speed below 5000 bytes/s gives 0 and the icon stops.
        /// </summary>
        private float m_rotateSpeed = 30f;
        /// <summary>
        /// None turns off progress refresh and icon rotation, BaseProgress tracks the background
        /// base download, and CurProgress tracks a scene download; only OnClickOkBtn enters
        /// CurProgress.
        /// </summary>
        private enum ProgressType { None, BaseProgress, CurProgress }
        private ProgressType m_progressType = ProgressType.None;
        // 凸显图标.
        private Transform m_floatTrans = null;
        private GameObject m_floatIconBtn = null;
        private Transform m_floatIcon = null;
        private UILabel m_floatLabel = null;
        // 提示面板和显示面板.
        private Transform m_centerTrans = null;
        private Transform m_descPanelTrans = null;
        private UILabel m_downloadProgressInfo = null;
        private UISprite m_downloadProgressBar = null;
        private GameObject m_playOrPauseBtn = null;
        private UISprite m_pauseSprite = null;
        /// <summary>
        /// Cleared by each accepted pause/play click and set again by UpdatePlayAndStopBtnClickable
        /// once 2 seconds of frame time have passed, so clicks that come quicker than that are
        /// ignored.
        /// </summary>
        private bool m_clickEnable = true; // 暂停按钮是否可点.
        // 局部标识.
        private float m_timeDelta = 0f;
        private float m_rotateDeltaZ = 0f;
        private float m_clickEnableTimeDown = 0f; // 间隔2秒.

        /// <summary>
        /// Int copy of BackDownloadTotalSize taken when CheckOpenBaseUI switches to base progress;
        /// it feeds the size in the base description text.
        /// </summary>
        private int m_baseTotalSize = 0;
        /// <summary>
        /// Bytes still missing for the scene, as handed in by OpenCurSceneUI; it is cast to int
        /// only for display through GetUnitBySize.
        /// </summary>
        private long m_curNeedDownloadSize = 0;
        private bool m_init = false;
        /// <summary>
        /// Set once RefreshProgress sees the base download finish. It decides whether a finished
        /// scene download hands back to base progress and whether a return to Wi-Fi resumes
        /// downloading.
        /// </summary>
        private bool m_isBaseDownloadFinished = false;
        private static UIUpdateNoticeForm m_instance = null;

        /// <summary>
        /// Local copy of the downloader's base paused flag, refreshed when the panel opens and on
        /// every pause/play click. OpenCurSceneUI also reads it to decide whether the no-Wi-Fi
        /// prompt is needed.
        /// </summary>
        private bool m_pauseState = false;
        /// <summary>
        /// 是否选择记住流量提示.
        /// </summary>
        public bool ChooseFrameBtn = false;

        /// <summary>
        /// 4G网络点击OK/Cancel按钮的回调.
        /// </summary>
        public Action OkAction = null;
        public Action NoAction = null;

        // 实例对象.
        public static UIUpdateNoticeForm Instance
        {
            get
            {
                if (m_instance == null)
                {
                    var root = GameObject.Find("UIRoot");
                    var prefab = UpdateCenter.LoadPrefabFromResources( "Launcher/AppUpdater/UIRoot/UIUpdateNoticeForm", "UIUpdateNoticeForm");
                    UpdateCenter.AddChild(root, prefab);
                    // The prefab may not carry this component, so it is added when missing and the
                    // getter works either way.
                    m_instance = prefab.GetComponent<UIUpdateNoticeForm>();
                    if (m_instance == null)
                    {
                        m_instance = prefab.AddComponent<UIUpdateNoticeForm>();
                    }
                    // OnInit has to run before any other use, because every widget field is filled
                    // there and Update does nothing until m_init is set.
                    m_instance.OnInit();

                    // 最后一步才隐藏
                    m_instance.Close();
                }
                return m_instance;
            }
        }

        // 初始化.
        private void OnInit()
        {
            m_floatTrans = NGUITools.FindChild(this.transform, "FloatIcon");
            m_floatIconBtn = m_floatTrans.gameObject;
            m_floatIcon = NGUITools.FindChild(m_floatTrans, "icon");
            m_floatLabel = NGUITools.FindChild(m_floatTrans, "Label").GetComponent<UILabel>();

            m_centerTrans = NGUITools.FindChild(this.transform, "Center");
            m_descPanelTrans = NGUITools.FindChild(this.transform, "DescPanel");
            m_downloadProgressInfo = NGUITools.FindChild(m_descPanelTrans, "ValueBG/Label").GetComponent<UILabel>();
            m_downloadProgressBar = NGUITools.FindChild(m_descPanelTrans, "ValueBG/ProgressBar").GetComponent<UISprite>();
            m_playOrPauseBtn = NGUITools.FindChild(m_descPanelTrans, "PauseBtn").gameObject;
            m_pauseSprite = m_playOrPauseBtn.GetComponent<UISprite>();

            // Clicking the float icon reopens the description panel at any time, including after
            // it was dismissed.
            UIEventListener.Get(m_floatIconBtn).onClick = (floatIconBtn) => { ShowDownloadInfoPanel(true); };
            // Network changes pause or resume the base download through NetWorkChangeState for as
            // long as this component exists.
            NetWorkState.onNetWorkChange += NetWorkChangeState;

            m_init = true;
        }

        /// <summary>
        /// Polls once per wait while a scene download is on screen, so the base view never replaces
        /// it. After that it shows base progress only when the total is larger than what has
        /// arrived; otherwise it hides the overlay. Example: with a 50 MB total and 50 MB
        /// downloaded, the else branch runs.
        /// </summary>
        private IEnumerator CheckOpenBaseUI()
        {
            while (true)
            {
                if (m_progressType != ProgressType.CurProgress) { break; }
                yield return CoroInstructions.WaitForSeconds_1;
            }

            m_baseTotalSize = (int)UpdateSystem.Instance.BackDownloadTotalSize;
            int downloaded = UpdateSystem.Instance.GetTotalDownloadedSize();
            if (m_baseTotalSize > downloaded)
            {
                m_progressType = ProgressType.BaseProgress;
                m_floatTrans.gameObject.SetActive(true);
                m_floatLabel.color = new Color(0f, 1f, 0f);
                m_isBaseDownloadFinished = false;
                // Base progress never needs the Wi-Fi confirmation, so the prompt panel is closed.
                ShowNoWiFiTip(false);
            }
            else
            {
                this.gameObject.SetActive(false);
            }
        }

        // 打开全局资源下载界面.
        public void OpenBaseUI()
        {
            // The object is activated before StartCoroutine, because Unity cannot start a
            // coroutine on an inactive GameObject.
            this.gameObject.SetActive(true);
            StartCoroutine(CheckOpenBaseUI());
        }

        // 打开当前场景资源下载界面.
        public void OpenCurSceneUI(long needDownloadSize, bool isWiFi)
        {
            this.gameObject.SetActive(true);
            m_curNeedDownloadSize = needDownloadSize;
            m_floatTrans.gameObject.SetActive(true);
            // A blue label marks a scene download. The green label set by CheckOpenBaseUI and by a
            // finished scene download marks the base one.
            m_floatLabel.color = new Color(0f, 0f, 1f);

            // No prompt appears when the network is Wi-Fi, when the remember box is ticked, or
            // when the base download was not last seen paused. In those cases OnClickOkBtn starts
            // tracking at once and runs OkAction. Example: isWiFi false, ChooseFrameBtn false and
            // m_pauseState true shows the prompt.
            if (isWiFi || ChooseFrameBtn || (!m_pauseState))
            {
                OnClickOkBtn();
                ShowDownloadInfoPanel(true);
            }
            else
            {
                ShowNoWiFiTip(true);
            }
        }

        public void SetFloatIconShow(bool show)
        {
            // Only the float icon is shown or hidden here; the progress type and the panels keep
            // their state.
            if (m_floatIconBtn != null)
            {
                m_floatIconBtn.SetActive(show);
            }
        }

        /// <summary>
        /// Widgets are looked up and click handlers are assigned again on every show, so each
        /// opening replaces the previous handlers instead of adding to them. In scene mode the
        /// pause button is hidden, which leaves the base download as the only one that can be
        /// paused from this panel.
        /// </summary>
        private void ShowDownloadInfoPanel(bool show)
        {
            m_descPanelTrans.gameObject.SetActive(show);
            if (show)
            {
                var mask = NGUITools.FindChild(m_descPanelTrans, "Mask").gameObject;
                var descLabel = NGUITools.FindChild(m_descPanelTrans, "Desc").GetComponent<UILabel>();
                var iknowBtn = NGUITools.FindChild(m_descPanelTrans, "Button").gameObject;
                var iknowLabel = NGUITools.FindChild(m_descPanelTrans, "Button/Label").GetComponent<UILabel>();
                iknowLabel.text = Updatelanguage.GetStringByName("ikown");
                //暂时隐藏描述panel
                UIEventListener.Get(iknowBtn).onClick = (_iknowBtn) => { m_descPanelTrans.gameObject.SetActive(false); };
                if (m_progressType == ProgressType.BaseProgress)
                {
                    descLabel.text = string.Format(Updatelanguage.GetStringByName("base_download_desc"), UpdateSystem.Instance.GetUnitBySize(m_baseTotalSize));
                    m_playOrPauseBtn.SetActive(true);
                    m_pauseState = UpdateSystem.Instance.IsBaseResPaused();
                    if (m_pauseState)
                    {
                        m_pauseSprite.spriteName = "photo_play";
                    }
                    else
                    {
                        m_pauseSprite.spriteName = "stop";
                    }
                    // The paused flag is read again at click time, because NetWorkChangeState can
                    // pause the download without updating m_pauseState. Resuming goes through
                    // ResumeAll in OnClickResumeBtn, while pausing targets only the base download.
                    UIEventListener.Get(m_playOrPauseBtn).onClick = (_playOrPauseBtn) =>
                    {
                        if (m_clickEnable)
                        {
                            m_pauseState = UpdateSystem.Instance.IsBaseResPaused();
                            if (m_pauseState)
                            {
                                OnClickResumeBtn();
                                m_pauseState = false;
                            }
                            else
                            {
                                UpdateSystem.Instance.PauseBaseResDownload();
                                m_pauseSprite.spriteName = "photo_play";
                                m_pauseState = true;
                            }
                            m_clickEnable = false;
                        }
                    };
                }
                else
                {
                    m_playOrPauseBtn.SetActive(false);
                    descLabel.text = string.Format(Updatelanguage.GetStringByName("curscene_download_desc"), UpdateSystem.Instance.GetUnitBySize((int)m_curNeedDownloadSize));
                }
                // Tapping the mask closes the panel unless a scene download is tracked. In that
                // case only the button or the end of the scene download closes it.
                UIEventListener.Get(mask).onClick = (_descPanelMask) =>
                {
                    if (m_progressType != ProgressType.CurProgress)
                    {
                        m_descPanelTrans.gameObject.SetActive(false);
                    }
                };
            }
        }

        /// <summary>
        /// Called every frame, but it reads new figures only when m_timeDelta reaches one second;
        /// the icon rotation below advances every frame. Resetting m_timeDelta to zero drops any
        /// time past the second.
        /// </summary>
        private void RefreshProgress()
        {
            if (m_progressType == ProgressType.None) { return; }

            m_timeDelta += Time.deltaTime;
            if (m_timeDelta >= 1f)
            {
                // 刷新进度信息.
                m_timeDelta = 0f;

                long total = 0;
                long downloaded = 0;
                // Speed is sampled once per refresh and stored on UpdateSystem, so the rotation
                // speed and the displayed rate use the same value.
                UpdateSystem.Instance.DownLoadSpeed = UpdateSystem.Instance.GetDownloadSpeed();
                if (m_progressType == ProgressType.BaseProgress)
                {
                    total = UpdateSystem.Instance.BackDownloadTotalSize;
                    downloaded = UpdateSystem.Instance.GetTotalDownloadedSize();
                    m_rotateSpeed = UpdateSystem.Instance.DownLoadSpeed / 5000;

                    // Completion moves the state to None, so this block runs once per base
                    // download. It hides the icon and panel and sends one BI event: success when
                    // downloaded equals total, otherwise a failure carrying a string such as
                    // 40/50.
                    if (UpdateSystem.Instance.IsBaseResDownloadFinish())
                    {
                        m_progressType = ProgressType.None;
                        m_isBaseDownloadFinished = true;
                        m_floatTrans.gameObject.SetActive(false);
                        ShowDownloadInfoPanel(false);										
                        total = (int)UpdateSystem.Instance.BackDownloadTotalSize;
                        if (downloaded == total)
                           SelrifenSDKInterface.SendLogToBI(UpdateSystem.BackDown_Finished_Success, string.Empty);
                        else
                        {
                            string param = string.Format("{0}/{1}", downloaded, total);
                           SelrifenSDKInterface.SendLogToBI(UpdateSystem.BackDown_Finished_HasFail, param);
                        }
                        SelrifenSDKInterface.KoreaStatistics_CompelteDownloadingResource();
                        Common.UDebug.Print("back download finished");
                    }
                }
                else if (m_progressType == ProgressType.CurProgress)
                {
                    UpdateSystem.Instance.GetCurSceneTotalResSize(out total, out downloaded);
                    if(UpdateSystem.Instance.IsCurSceneDownloadFinish())
                    {
                        // If the base download was started and is still running, tracking switches
                        // back to it and the icon stays visible. Otherwise the icon is hidden and
                        // tracking stops.
                        if (UpdateSystem.BackDownloadState.AlreadyTriggerDownload == UpdateSystem.Instance.backDownloadState)
                        {
                            if (m_isBaseDownloadFinished)
                            {
                                m_progressType = ProgressType.None;
                                m_floatTrans.gameObject.SetActive(false);
                                ShowDownloadInfoPanel(false);
                            }
                            else
                            {
                                m_progressType = ProgressType.BaseProgress;
                                ShowDownloadInfoPanel(false);
                            }
                        }
                        else
                        {
                            m_progressType = ProgressType.None;
                            m_floatTrans.gameObject.SetActive(false);
                            ShowDownloadInfoPanel(false);
                        }
                        m_floatLabel.color = new Color(0f, 1f, 0f);
                        // The sizes are read again after the finish check. A mismatch marks the
                        // scene download as failed, and CurSceneDownloadFinish is set in both
                        // cases.
                        UpdateSystem.Instance.GetCurSceneTotalResSize(out total, out downloaded);																			
                        if (downloaded != total)
                        {
                            UpdateSystem.Instance.CurSceneDownloadFail = true;
                        }
                        else
                        {
                            UpdateSystem.Instance.CurSceneDownloadFail = false;
                        }
                        
                        UpdateSystem.Instance.CurSceneDownloadFinish = true;		
						
                    }
                }
                // Sizes are cast to int for GetUnitBySize. The bar fills to downloaded/total, and
                // a zero total gives 0. The label shows the truncated percentage: 30 MB of 40 MB
                // gives a fill of 0.75 and the text 75.
                m_downloadProgressInfo.text = string.Format("{0}/{1} ({2}/s)", UpdateSystem.Instance.GetUnitBySize((int)downloaded), UpdateSystem.Instance.GetUnitBySize((int)total), UpdateSystem.Instance.GetUnitBySize(UpdateSystem.Instance.DownLoadSpeed));
                m_downloadProgressBar.fillAmount = total > 0 ? (downloaded * 1.0f / total) : 0f;
                m_floatLabel.text = ((int)(m_downloadProgressBar.fillAmount * 100)).ToString();
            }

            // 刷新图标旋转.
            m_rotateDeltaZ += m_rotateSpeed * Time.deltaTime;
            // Subtracting 360 keeps the angle between 0 and 360 instead of letting it grow without
            // bound.
            if (m_rotateDeltaZ >= 360f) { m_rotateDeltaZ -= 360f; }
            m_floatIcon.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, -m_rotateDeltaZ));//逆时针
        }

        /// <summary>
        /// Fills the prompt with the size still to download and binds its buttons again. The
        /// remember box starts ticked on every show, so ChooseFrameBtn becomes true unless the user
        /// unticks it. While it stays true, later scene downloads skip this prompt both in
        /// OpenCurSceneUI and in CheckSceneResExistByResList.
        /// </summary>
        private void ShowNoWiFiTip(bool show)
        {
            m_centerTrans.gameObject.SetActive(show);
            if (show)
            {
                string descformat = Updatelanguage.GetStringByName("next_scence_download_tip");
                string descContent = string.Format(descformat, UpdateSystem.Instance.GetUnitBySize((int)m_curNeedDownloadSize));
                var msgLabel = NGUITools.FindChild(m_centerTrans, "MsgLabel").GetComponent<UILabel>();
                var warningLabel = NGUITools.FindChild(m_centerTrans, "WarningLabel").GetComponent<UILabel>();
                var goLabel = NGUITools.FindChild(m_centerTrans, "goLabel").GetComponent<UILabel>();
                var okBtn = NGUITools.FindChild(m_centerTrans, "OkBtn").gameObject;
                var noBtn = NGUITools.FindChild(m_centerTrans, "NoBtn").gameObject;
                var frameBtn = NGUITools.FindChild(m_centerTrans, "Frame").gameObject;
                var frameTick = NGUITools.FindChild(m_centerTrans, "Frame/Get").gameObject;
                msgLabel.text = descContent;
                warningLabel.text = Updatelanguage.GetStringByName("notice_notwifi");
                goLabel.text = Updatelanguage.GetStringByName("not_callme_download");
                ChooseFrameBtn = true;
                frameTick.SetActive(ChooseFrameBtn);
                UIEventListener.Get(frameBtn).onClick = (_frameBtn) =>
                {
                    ChooseFrameBtn = !ChooseFrameBtn;
                    frameTick.SetActive(ChooseFrameBtn);
                };
                UIEventListener.Get(okBtn).onClick = (_okBtn) => { OnClickOkBtn(); };
                UIEventListener.Get(noBtn).onClick = (_noBtn) => { OnClickNoBtn(); };
            }
        }

        private void OnClickResumeBtn()
        {
            UpdateSystem.Instance.ResumeAll();
            m_pauseSprite.spriteName = "stop";
        }

        /// <summary>
        /// Entering CurProgress makes RefreshProgress track the scene download and makes
        /// CheckOpenBaseUI keep waiting. The OkAction set by CheckSceneResExistByResList resumes
        /// the scene download and runs its callback.
        /// </summary>
        private void OnClickOkBtn()
        {
            m_progressType = ProgressType.CurProgress;
            m_centerTrans.gameObject.SetActive(false);
            if (OkAction != null)
            {
                OkAction();
            }
        }
        /// <summary>
        /// Closes the prompt without entering scene progress. NoAction is null when
        /// CheckSceneResExistByResList received no cancel callback.
        /// </summary>
        private void OnClickNoBtn()
        {
            m_centerTrans.gameObject.SetActive(false);
            if (NoAction != null)
            {
                NoAction();
            }
        }

        /// <summary>
        /// Android网络状态切换<-->暂停开启下载<-->IOS无需实现此回调. 
        /// </summary>
        private void NetWorkChangeState(E_NetWorkState workState)
        {
            // On Wi-Fi, all downloads resume only if the base download was triggered and has not
            // finished. On 4G, the base download pauses only if it was triggered and
            // Choose4GBackDownload is unset. With no network, it pauses unconditionally. Only the
            // button sprite changes here; m_pauseState is left as it was.
            switch (workState)
            {
                case E_NetWorkState.Net_WiFi:
                    if (UpdateSystem.Instance.backDownloadState == UpdateSystem.BackDownloadState.AlreadyTriggerDownload && !m_isBaseDownloadFinished)
                    {
                        m_floatTrans.gameObject.SetActive(true);
                        UpdateSystem.Instance.ResumeAll();
                        m_pauseSprite.spriteName = "stop";
                    }
                    break;

                case E_NetWorkState.Net_4G:
                    if (UpdateSystem.Instance.backDownloadState == UpdateSystem.BackDownloadState.AlreadyTriggerDownload && !UpdateSystem.Instance.Choose4GBackDownload)
                    {
                        UpdateSystem.Instance.PauseBaseResDownload();
                        m_pauseSprite.spriteName = "photo_play";
                    }
                    break;

                case E_NetWorkState.No_Enable:
                    UpdateSystem.Instance.PauseBaseResDownload();
                    m_pauseSprite.spriteName = "photo_play";
                    break;
            }
        }

        /// <summary>
        /// 更新暂停按钮可点击状态.
        /// </summary>
        private void UpdatePlayAndStopBtnClickable()
        {
            // Time accumulates only while the button is disabled. At 60 frames per second, about
            // 120 frames pass before clicks are accepted again.
            if (!m_clickEnable)
            {
                m_clickEnableTimeDown += Time.deltaTime;
                if (m_clickEnableTimeDown >= 2f)
                {
                    m_clickEnable = true;
                    m_clickEnableTimeDown = 0f;
                }
            }
        }

        void Update()
        {
            // RefreshProgress and the debounce both depend on the widgets bound in OnInit.
            if (!m_init) { return; }

            RefreshProgress();
            UpdatePlayAndStopBtnClickable();
        }

        void OnDestroy()
        {

        }

        private void Close()
        {
            // Only deactivates the object; the fields, the handlers and the network subscription
            // made in OnInit stay in place for the next open.
            this.gameObject.SetActive(false);
        }

    }

}
