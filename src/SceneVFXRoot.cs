using UnityEngine;

public class SceneVFXRoot : MonoBehaviour
{
    //粒子全局配置。与现在1V1设置需求相同，不适用于绝地求生模式。
    public const int GlobalMaxParticles = 100;
    public const int GlobalMinParticles = 1;
    [System.Serializable]
    public struct OriPSInfo
    {
        public int psIndex;
        public int lod;
        public int maxParticle;

        public OriPSInfo(int _psIndex, int _lod, int _maxParticle)
        {
            psIndex = _psIndex;
            lod = _lod;
            maxParticle = _maxParticle;
        }
    }

    public OriPSInfo[] m_particleSystemsInfo;
    //直接管理粒子系统吧 --
    public ParticleSystem[] m_particleSystems;
    //在挂载时就把其下面的多个V粒子LOD都加上。然后可以在运行时配置--
    public Transform[] m_lodRoot;
    public static bool ShowClipper = false;

    //在SceneVFXRoot所有管理的粒子系统中找最大值
    [HideInInspector, SerializeField]
    int m_maxParticle;
    public int maxParticle { get { return m_maxParticle; } }
    [HideInInspector, SerializeField]
    int m_materialNum;
    public int materialNum { get { return m_materialNum; } }
    //运行时真实是该LOD下所有粒子特效的粒子总数
    int m_curMaxParticle;
    public int curMaxParticle { get { return m_curMaxParticle; } }
    int m_curMaterialNum;
    public int curMaterialNum { get { return m_curMaterialNum; } }

    float m_particleDensity = 1f;
    public float particleDensity
    {
        get
        {
            return m_particleDensity;
        }
        set
        {
            float particleDensity = Mathf.Clamp01(value);
            if (particleDensity != m_particleDensity)
            {
                m_particleDensity = particleDensity;
                SetLOD(m_curLod);
            }
        }
    }

    int m_curLod = 2;
    public int curLod { get { return m_curLod; } }

    //特效LOD会影响
    public int FixMaxParticle(float density, int maxParticles, Transform trans)
    {
        if (maxParticles > 1)
        {
            return Mathf.Clamp((int)(density * maxParticles), GlobalMinParticles, maxParticles);
        }
        return maxParticles;
    }

    public bool SetLOD(int lod)
    {
        bool ret = false;
        m_curLod = lod;
        m_curMaxParticle = 0;
        var curMaterials = new System.Collections.Generic.HashSet<Material>();
        if (m_lodRoot != null)
        {
            for (int i = 0; i < m_lodRoot.Length; i++)
            {
                int lodLevel = i + 1;
                if (m_lodRoot[i] != null)
                {
                    m_lodRoot[i].gameObject.SetActive(lod >= lodLevel);
                }
            }
        }
        if (m_particleSystemsInfo != null)
        {
            for (int i = 0; i < m_particleSystemsInfo.Length; i++)
            {
                ParticleSystem ps = m_particleSystems[m_particleSystemsInfo[i].psIndex];
                if (ps != null)
                {
                    if (lod >= m_particleSystemsInfo[i].lod)
                    {
#if UNITY_EDITOR
                        if (ShowClipper)
                            ps.gameObject.SetActive(false);
                        else
                            ps.gameObject.SetActive(true);
#else 
					ps.gameObject.SetActive(true);
#endif
                        var main = ps.main;
                        main.maxParticles = FixMaxParticle(m_particleDensity, m_particleSystemsInfo[i].maxParticle, ps.transform);
                        m_curMaxParticle += main.maxParticles;
                        AddMaterial(curMaterials, ps);
                    }
                    else
                    {
                        ps.gameObject.SetActive(false);
                    }
                }
                else
                {
                }
            }
        }
        m_curMaterialNum = curMaterials.Count;
        return ret;
    }

    // Distinct materials of the systems' renderers.
    static void AddMaterial(System.Collections.Generic.HashSet<Material> materials, ParticleSystem ps)
    {
        var psr = ps.GetComponent<ParticleSystemRenderer>();
        if (psr != null && psr.sharedMaterial != null)
        {
            materials.Add(psr.sharedMaterial);
        }
    }

    //场景初始化时调用
    public void InitStat(int lod = 2)
    {
        m_maxParticle = 0;
        var materials = new System.Collections.Generic.HashSet<Material>();
        if (m_particleSystemsInfo != null)
        {
            for (int i = 0; i < m_particleSystemsInfo.Length; i++)
            {
                ParticleSystem ps = m_particleSystems[m_particleSystemsInfo[i].psIndex];
                if (ps != null)
                {
                    m_maxParticle = Mathf.Max(m_maxParticle, m_particleSystemsInfo[i].maxParticle);
                    AddMaterial(materials, ps);
                }
            }
        }
        m_materialNum = materials.Count;
        SetLOD(lod);
    }

}
