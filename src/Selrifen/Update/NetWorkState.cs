/*
 * Maps Unity's internet reachability to E_NetWorkState and reports changes. The first listener
 * added records the current state and creates a GameObject carrying this component. Its Update
 * polls every frame and, on a change, calls each listener separately, logging exceptions so that
 * one failing listener does not stop the rest.
 */
using System;
using UnityEngine;

namespace Selrifen.Update
{
    public enum E_NetWorkState
    {
        Net_WiFi,
        Net_4G,
        No_Enable,
        Net_NotNet,
    }

    // The device's network, and a notice when it changes. A hidden object watches for changes
    // once something listens.
    public class NetWorkState : MonoBehaviour
    {
        static Action<E_NetWorkState> s_onChange;
        static NetWorkState s_watcher;
        static E_NetWorkState s_last;

        public static event Action<E_NetWorkState> onNetWorkChange
        {
            add
            {
                // A destroyed watcher compares equal to null under Unity's rules, so the next add
                // builds a new one and records the state again.
                if (s_watcher == null)
                {
                    s_last = GetCurNetWorkState();
                    s_watcher = new GameObject("NetWorkState").AddComponent<NetWorkState>();
                }
                s_onChange += value;
            }
            // Removing the last listener leaves the watcher polling. Update then stops at the null
            // check.
            remove { s_onChange -= value; }
        }

        public static E_NetWorkState GetCurNetWorkState()
        {
            switch (Application.internetReachability)
            {
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    return E_NetWorkState.Net_WiFi;
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    return E_NetWorkState.Net_4G;
                default:
                    // NotReachable gives No_Enable.
                    return E_NetWorkState.No_Enable;
            }
        }

        // Each listener is told on its own; one whose object is gone is skipped.
        void Update()
        {
            var cur = GetCurNetWorkState();
            if (cur == s_last) return;
            s_last = cur;
            if (s_onChange == null) return;
            foreach (Action<E_NetWorkState> listener in s_onChange.GetInvocationList())
            {
                // Target is the handler's instance. A destroyed Unity object compares equal to
                // null, so its handler is skipped. Static handlers have no Target and always run.
                if (listener.Target is UnityEngine.Object owner && owner == null) continue;
                try
                {
                    listener(cur);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
