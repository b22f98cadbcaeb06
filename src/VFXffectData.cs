/*
 * Binder component for an effect prefab root. CacheComponents gathers the animations, animators,
 * particle systems and trail renderers below the object, and drops entries with nothing to play or
 * draw. It then builds one VFXInfo with a LOD level per particle system and trail, and stores the
 * effect's estimated duration. LOD levels come from level_N segments in hierarchy names, clamped
 * to 1..3. CheckLOD then raises a component's level to that of any listed component above it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using FGDKit.Base;
using System.Text.RegularExpressions;
using System.Linq;
[ExcludeComponentsAttribute(new Type[] { typeof(ModelInfoData) })]
[ExecuteInEditMode]
public class VFXffectData : MonoBehaviourBinder
{
    public const string PlaceHolderPrefix = "PlaceHolder_";
    public Animator[] m_animators;
    public Animation[] m_animations;
    public ParticleSystem[] m_particleSystems;
    public TrailRenderer[] m_trailRenderers;
    public Common.Graphics.VFXInfo_PS[] m_particleSystemsInfo;
    public Common.Graphics.VFXInfo_TR[] m_trailRenderersInfo;

    public Transform m_transform;
    public float m_duration;
    public bool m_isPlaceholder;
    public AxisMask m_rotateMask;

    public const string LODTagRegx = @"level_(\d+)";
    public static Func<BaseMonoBehaviourBinder, MonoBehaviour> InitHook = null;

    protected override Func<BaseMonoBehaviourBinder, MonoBehaviour> GetInitHook()
    {
        return InitHook;
    }

    // Scans the '/'-separated path segments in order and takes the number from the first segment
    // matching level_N; the match need not cover the whole name. A path such as fx/level_2/spark
    // returns 2, level_7 gives 3 after clamping, and no match gives 1. A number too large for int
    // fails TryParse, which sets lod to 0 and keeps scanning, ending as 1 if nothing later
    // matches.
    public static int ParseLOD(Transform cur, Transform root)
    {
        int lod = 1;

        var path = Common.UnityUtils.GetHierarchyPathFrom(cur, root);
        var hps = path.Split('/');
        for (int j = 0; j < hps.Length; j++)
        {
            var ob = hps[j].Trim();
            var match = Regex.Match(ob, LODTagRegx);
            if (match.Success && match.Groups.Count == 2)
            {
                if (int.TryParse(match.Groups[1].Value, out lod))
                {
                    break;
                }
            }
        }
        lod = Mathf.Clamp(lod, 1, 3);
        return lod;
    }

    // Expects infos and components to be parallel arrays without null entries. For each component
    // it finds the first other listed component whose transform is the component's own or one of
    // its ancestors below root. If that container's LOD is higher, it is copied down, so a child
    // at level 1 under a container at level 3 becomes 3. The pass runs once in index order, so
    // each container is read at whatever level it has at that moment.
    static void CheckLOD<C, T>(Transform root, C[] components, T[] infos)
        where C : Component
        where T : Common.Graphics.VFXInfo
    {
        for (int i = 0; i < infos.Length; i++)
        {
            C compHost = components[i];
            int contained = -1;
            for (int j = 0; j < components.Length && contained == -1; j++)
            {
                if (compHost == components[j]) continue;

                Transform parent = components[j].transform;
                for (Transform p = compHost.transform; p != root; p = p.parent)
                {
                    if (p == parent)
                    {
                        contained = j;
                        break;
                    }
                }
            }
            if (contained != -1)
            {
                int lodValue = infos[contained].GetLOD();
                if (infos[i].GetLOD() < lodValue)
                {
                    infos[i].SetLOD(lodValue);
                }
            }
        }
    }

    void PS_InitOriInfo()
    {
        if (m_particleSystems != null && m_particleSystems.Length > 0)
        {
            Transform root = transform;
            m_particleSystemsInfo = new Common.Graphics.VFXInfo_PS[m_particleSystems.Length];
            var infos = m_particleSystemsInfo;
            int lod = 3;
            for (int i = 0; i < m_particleSystems.Length; i++)
            {
                ParticleSystem ps = m_particleSystems[i];
                if (ps != null)
                {
                    var psr = ps.GetComponent<ParticleSystemRenderer>();
                    if(psr!=null)
                    {
                        // Particle size limits above 1 are cut to 1 on the renderer itself; for
                        // example, 1.5 becomes 1.
                        psr.maxParticleSize = Mathf.Clamp01(psr.maxParticleSize);
                    }

                    infos[i] = new Common.Graphics.VFXInfo_PS();
                    infos[i].Init(i, ps, root);

                    if (infos[i].lod < lod)
                    {
                        lod = infos[i].lod;
                    }
                }
            }
            // Runs after every info exists, because CheckLOD also reads the info of the containing
            // system.
            CheckLOD(root, m_particleSystems, infos);
        }
    }

    void TR_InitOriInfo()
    {
        if (m_trailRenderers != null)
        {
            int N = m_trailRenderers.Length;
            Transform root = this.transform;
            m_trailRenderersInfo = new Common.Graphics.VFXInfo_TR[N];
            var infos = m_trailRenderersInfo;
            int lod = 3;
            for (int i = 0; i < N; i++)
            {
                TrailRenderer one = m_trailRenderers[i];
                if (one != null)
                {
                    infos[i] = new Common.Graphics.VFXInfo_TR();
                    infos[i].Init(i, one, root);
                    if (infos[i].lod < lod)
                    {
                        lod = infos[i].lod;
                    }
                }
            }
            CheckLOD(root, m_trailRenderers, infos);
        }
    }

    static float GetMaxValueOfCurve(AnimationCurve curve)
    {
        // Only key values are checked, and the result starts at 0, so a null curve or one whose
        // keys are all negative yields 0.
        float value = 0f;
        if (curve != null)
        {
            for (int i = 0; i < curve.length; i++)
            {
                var one = curve.keys[i];
                if (one.value > value)
                {
                    value = one.value;
                }
            }
        }
        return value;
    }

    // Gives the largest value the curve can take in its mode. For Curve mode, keys peaking at 0.5
    // with a multiplier of 4 give 2; modes not listed give 0.
    static float GetUpperBoundValueOfMinMaxCurve(ParticleSystem.MinMaxCurve minMaxCurve)
    {
        var mode = minMaxCurve.mode;
        switch(mode)
        {
            case ParticleSystemCurveMode.Constant:
                return minMaxCurve.constant;
            case ParticleSystemCurveMode.TwoConstants:
                return minMaxCurve.constantMax;
            case ParticleSystemCurveMode.Curve:
                return GetMaxValueOfCurve(minMaxCurve.curve) * minMaxCurve.curveMultiplier;
            case ParticleSystemCurveMode.TwoCurves:
                return Math.Max(GetMaxValueOfCurve(minMaxCurve.curveMin), GetMaxValueOfCurve(minMaxCurve.curveMax)) * minMaxCurve.curveMultiplier;
        }
        return 0;
    }

    // Takes the longest of each animation's default clip length and, for each particle system, its
    // main duration plus the upper bounds of start delay and start lifetime. For example, duration
    // 2, a constant delay of 0.5 and a lifetime between 1 and 3 give 5.5. Animators do not
    // contribute.
    public float GetDuration()
    {
        float duration = 0;
        if (m_animations != null)
        {
            for (int i = 0; i < m_animations.Length; i++)
            {
                var clip = m_animations[i].clip;
                if (clip != null && duration < clip.length)
                {
                    duration = clip.length;
                }
            }
        }

        if (m_particleSystems != null)
        {
            for (int i = 0; i < m_particleSystems.Length; i++)
            {
                var ps = m_particleSystems[i];
                if (ps != null)
                {
                    var main = ps.main;
                    float subDur = main.duration;
                    subDur += GetUpperBoundValueOfMinMaxCurve(main.startDelay);
                    subDur += GetUpperBoundValueOfMinMaxCurve(main.startLifetime);
                    if (duration < subDur)
                    {
                        duration = subDur;
                    }
                }
            }
        }
        return duration;
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public static void FixParticleSystemRendererMesh(string assetPath, ParticleSystemRenderer psr)
    {
    }

    void FilterPSList(ref List<ParticleSystem> pss)
    {
        if (pss != null && pss.Count > 0)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited. Systems with
            // no ParticleSystemRenderer or no material are dropped, and a renderer without a
            // material is also disabled.
            for (int i = pss.Count - 1; i >= 0; i--)
            {
                var psr = pss[i].GetComponent<Renderer>() as ParticleSystemRenderer;
                if (psr == null || psr.sharedMaterial == null)
                {
                    if (psr != null)
                    {
                        psr.enabled = false;
                        psr.sharedMaterial = null;
                    }
                    pss.RemoveAt(i);
                }
            }
        }
    }

    public void CacheComponents()
    {
        // The transform and placeholder flag are set only the first time. The flag is true when
        // the trimmed name starts with PlaceHolder_, compared ordinally.
        if (m_transform == null)
        {
            m_transform = GetComponent<Transform>();
            var name = m_transform.name.Trim();
            m_isPlaceholder = name.StartsWith(PlaceHolderPrefix, StringComparison.Ordinal);
        }

        // All cached arrays are cleared first so nothing from an earlier call survives when a
        // category is now empty.
        m_animations = null;
        m_animators = null;
        m_particleSystems = null;
        m_trailRenderers = null;
        m_particleSystemsInfo = null;
        m_trailRenderersInfo = null;

        if (m_transform != null)
        {
            var anims = Common.UnityUtils.GetComponentsInChildren<Animation>(m_transform, int.MaxValue);
            if (anims != null && anims.Length > 0)
            {
                m_animations = anims.Where(a => a.GetClipCount() > 0).ToArray();
            }

            var animators = Common.UnityUtils.GetComponentsInChildren<Animator>(m_transform, int.MaxValue);
            if (animators != null && animators.Length > 0)
            {
                m_animators = animators.Where(a => a.runtimeAnimatorController != null).ToArray();
            }

            var pss = Common.UnityUtils.GetComponentsInChildren<ParticleSystem>(m_transform, int.MaxValue);
            if (pss.Length > 0)
            {
                var list = new List<ParticleSystem>(pss);
                FilterPSList(ref list);
                m_particleSystems = list.ToArray();
            }

            var tlrs = Common.UnityUtils.GetComponentsInChildren<TrailRenderer>(m_transform, int.MaxValue);
            if (tlrs != null && tlrs.Length > 0)
            {
                m_trailRenderers = tlrs;
            }
        }
  
        // The info arrays are built after the component arrays they index, and the duration last.
        PS_InitOriInfo();
        TR_InitOriInfo();
        m_duration = GetDuration();
    }

    public override bool IsPrefabRootScript()
    {
        return true;
    }
}
