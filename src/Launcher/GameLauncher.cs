/*
 * Launch runs as a coroutine from Start and waits for each launch stage in turn. It then registers
 * OnEnterGame with the update system and attaches the update form under the "UIRoot" object. When
 * the update system calls back, OnEnterGame removes the background and the form and sets
 * enteredGame, which the host polls.
 */
using System.Collections;
using Raldania.Start;
using Selrifen.Update;
using UnityEngine;

namespace Launcher
{
    // The game's start: the logo and launch background, the permission notice, the update
    // library's self-update check and the share image, then the update screen under "UIRoot".
    public class GameLauncher : MonoBehaviour
    {
        const string UPDATE_FORM_PATH = "Launcher/AppUpdater/UIRoot/UIUpdateForm";

        GameObject m_updateForm;
        public bool enteredGame { get; private set; }

        void Start()
        {
            StartCoroutine(Launch());
        }

        IEnumerator Launch()
        {
            GameStart gameStart = GameStart.Instance;
            gameStart.LoadGameLogo();
            yield return CoroInstructions.WaitForSeconds_1;
            gameStart.LoadGameLaunchBg();
            // Each of these stages is waited on before the next begins: first the permission
            // notice, then the self-update check.
            yield return gameStart.LoadPermissionsNotice();
            yield return gameStart.CheckSelrifenUpdateSelf();
            // The share image download runs alongside the rest and isn't waited on.
            StartCoroutine(gameStart.DownloadShareImgToLocal());

            // The callback is registered before the update form is loaded and attached.
            UpdateSystem.Instance.RegisterEnterGame(OnEnterGame);
            m_updateForm = UpdateCenter.LoadPrefabFromResources(UPDATE_FORM_PATH, "UIUpdateForm");
            // "UIRoot" must already exist, since it is looked up by name.
            UpdateCenter.AddChild(GameObject.Find("UIRoot"), m_updateForm);
        }

        void OnEnterGame()
        {
            GameStart.Instance.DestoryBG();
            Destroy(m_updateForm);
            // enteredGame is set only after the background and the form have been removed.
            enteredGame = true;
            Common.ULogFile.sharedInstance.Log("entered game");
        }
    }
}
