/*
 * Singleton that runs registered Action callbacks from one Update through an UpdateCallbackGroup,
 * and publishes its Register and Unregister functions to UnityUtils on initialization. The
 * component keeps itself enabled only while callbacks exist, so Unity does not call Update while
 * the group is empty.
 */
using FGDKit.Base;
using UnityEngine;
using System;
using Common;
using Launcher;

[ExecuteInEditMode]
public class UpdateProxy : MonoSingleton<UpdateProxy>
{
    /// <summary>
    /// Holds Register at index 0 and Unregister at index 1; GetRegs hands out this same array.
    /// </summary>
    readonly static Func<Action, int, bool>[] _RegFunc;
    static UpdateProxy()
    {
        _RegFunc = new Func<Action, int, bool>[]
        {
            Register,Unregister
        };
    }

    UpdateCallbackGroup m_group = new UpdateCallbackGroup();

    public static Func<Action,int,bool>[] GetRegs()
    {
        return _RegFunc;
    }

    public static bool Register(Action func, int orderId = int.MaxValue)
    {
        UpdateProxy self = sharedInstance;
        if (self != null && self.m_group != null)
        {
            self.m_group.Register(func, orderId);
			// Re-enables the component on the first registration after the group was empty.
			if (self.m_group.Count == 1) {
				self.enabled = true;
			}
            return true;
        }
        return false;
    }

    public static bool Unregister(Action func, int orderId = int.MaxValue)
    {
        UpdateProxy self = sharedInstance;
        if (self != null && self.m_group != null)
        {
            var ret = self.m_group.Unregister(func, orderId);
			if (self.m_group.Count == 0) {
				self.enabled = false;
			}
            return ret;
        }
        return false;
    }

    void Update()
    {
        if (m_group.Update() == 0)
        {
            enabled = false;
        }
    }

    protected override void OnInitialize()
    {
        ULogFile.sharedInstance.Log("UpdateProxy.OnInitialize");

        UnityUtils.SetGlobalUpdateRegister(GetRegs());
        // Starts disabled, and stays so until the first Register.
        enabled = false;
    }

    protected override void OnUninitialize()
    {
        ULogFile.sharedInstance.Log("UpdateProxy.OnUninitialize");

        // With the group gone, Register and Unregister return false.
        m_group = null;
        UnityUtils.SetGlobalUpdateRegister(null);
    }


}
