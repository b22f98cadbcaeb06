/*
 * Serialized per-scene graphics data with public accessors: a list of typed object references, fog
 * offsets, a default fog position, and a directional light direction that defaults to straight
 * down.
 */
using UnityEngine;
using System.Collections.Generic;

//场景GFX信息
public class SceneGFXInfo : MonoBehaviour
{
    const string DLitName = "Directional light";
    public enum GFXType
    {
        Unknown,
        Collider,
        T4MMaterial,
    }

    [System.Serializable]
    public class GFXInfo
    {
        [SerializeField]
        public GFXType type;
        [SerializeField]
        public Object obj;
    }
    [SerializeField]
    List<GFXInfo> m_gfxInfoList;

    /// <summary>
    /// The Range attributes only bound the inspector sliders (0 to 15 here, 0 to 0.05 below); the
    /// property setters store any value unchanged.
    /// </summary>
    [SerializeField,Range(0,15)]
    float m_fogOffsetY;
    [SerializeField, Range(0, 0.05f)]
    float m_fogOffsetXZ = 0.02f;

    [SerializeField]
    Vector3 m_defaultFogPos = Vector3.zero;

    [SerializeField]
    Vector3 m_dLightDirection = Vector3.down;

    public float fogOffsetY
    {
        get
        {
            return m_fogOffsetY;
        }
        set
        {
            m_fogOffsetY = value;
        }
    }

    public float fogOffsetXZ
    {
        get
        {
            return m_fogOffsetXZ;
        }

        set
        {
            m_fogOffsetXZ = value;
        }
    }

    public Vector3 defaultFogPos
    {
        get
        {
            return m_defaultFogPos;
        }

        set
        {
            m_defaultFogPos = value;
        }
    }


    public Vector3 dLightDirection
    {
        get
        {
            return m_dLightDirection;
        }

        set
        {
            m_dLightDirection = value;
        }
    }

    /// <summary>
    /// Returns the serialized list itself, so changes made through it alter the component's data.
    /// </summary>
    public List<GFXInfo> gfxInfoList
    {
        get
        {
            return m_gfxInfoList;
        }
    }
}
