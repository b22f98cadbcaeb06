/*
 * Binder component that holds one SkinnedMeshInfo and writes it out, either into slot 0 of a data
 * table or to a binary stream. Its init hook is whatever outside code assigns to the static
 * InitHook field.
 */
using UnityEngine;
using System;
using FGDKit.Base;
//Editor环境直接提供，WorkerThread升级读后提供
[ExecuteInEditMode]
public class SkinnedMeshInfoData : MonoBehaviourBinder
{
    public static Func<BaseMonoBehaviourBinder, MonoBehaviour> InitHook = null;
    protected override Func<BaseMonoBehaviourBinder, MonoBehaviour> GetInitHook()
    {
        return InitHook;
    }

    public Common.Graphics.SkinnedMeshInfo m_data;

    public override void SetSimpleInternalData(object obj)
    {
        // The as cast leaves m_data null when obj is of another type.
        m_data = obj as Common.Graphics.SkinnedMeshInfo;
    }
    public override void SerializeToTable(ref Common.DataTableEx table)
    {
        table.Set<Common.Graphics.SkinnedMeshInfo>(0, m_data);
    }

    public override int SerializeToBin(ref System.IO.BinaryWriter w)
    {
        if (m_data != null)
        {
            try
            {
                // The result is the byte count, measured from the stream position before and after
                // Save. On an exception the error is logged and 0 is returned, and 0 is also
                // returned when there is no data.
                long startPos = w.BaseStream.Position;
                m_data.Save(w);
                return (int)(w.BaseStream.Position - startPos);
            }
            catch (System.Exception e)
            {
                Common.ULogFile.sharedInstance.LogException(e);
            }
        }
        return 0;
    }

    public override bool IsPrefabRootScript()
    {
        return false;
    }
}
