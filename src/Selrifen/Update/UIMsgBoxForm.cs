using System;
using UnityEngine;

namespace Selrifen.Update
{
    // The update's message box: a text and up to two buttons. It lives under "UIRoot", built once
    // from its prefab; a click hides it and runs that button's action.
    public class UIMsgBoxForm : MonoBehaviour
    {
        const string PREFAB_PATH = "Launcher/AppUpdater/UIRoot/UIMsgBoxForm";

        public enum GodActionMode
        {
            Disable,
            // Set before a box whose answer may let the game in even if the update later fails.
            Enable,
            // Such a box has been shown.
            AlreadyEnable,
        }

        public static GodActionMode GodAction = GodActionMode.Disable;
        static UIMsgBoxForm s_instance;

        Action m_okAction;
        Action m_cancelAction;

        // An empty or null button text hides that button.
        public static void Open(string msg, string ok, string cancel, Action okAction, Action cancelAction = null)
        {
            if (GodAction == GodActionMode.Enable)
            {
                GodAction = GodActionMode.AlreadyEnable;
            }
            if (s_instance == null)
            {
                var go = UpdateCenter.LoadPrefabFromResources(PREFAB_PATH, "UIMsgBoxForm");
                UpdateCenter.AddChild(GameObject.Find("UIRoot"), go);
                s_instance = go.GetComponent<UIMsgBoxForm>();
                UIEventListener.Get(go.transform.Find("OkBtn").gameObject).onClick = s_instance.OnClickOk;
                UIEventListener.Get(go.transform.Find("CancelBtn").gameObject).onClick = s_instance.OnClickCancel;
            }
            s_instance.Show(msg, ok, cancel, okAction, cancelAction);
        }

        void Show(string msg, string ok, string cancel, Action okAction, Action cancelAction)
        {
            m_okAction = okAction;
            m_cancelAction = cancelAction;
            transform.Find("Msg").GetComponent<UILabel>().text = msg;
            SetButton("OkBtn", ok);
            SetButton("CancelBtn", cancel);
            gameObject.SetActive(true);
        }

        void SetButton(string name, string text)
        {
            var button = transform.Find(name);
            button.gameObject.SetActive(!string.IsNullOrEmpty(text));
            button.Find("Label").GetComponent<UILabel>().text = text;
        }

        void OnClickOk(GameObject go)
        {
            Click(m_okAction);
        }

        void OnClickCancel(GameObject go)
        {
            Click(m_cancelAction);
        }

        void Click(Action action)
        {
            gameObject.SetActive(false);
            if (action != null)
            {
                action();
            }
        }
    }
}
