/*
 * Singleton cache of the shaders listed in m_shaders, built once by CheckInit. Every non-null
 * shader the device supports is indexed by name and grouped under a key built from its
 * ShadowCaster tag. Each also gets a props entry that pairs that key with flag bits. Find looks in
 * the cache first and falls back to Shader.Find, so it still answers for shaders outside the list.
 * The static methods go through sharedInstance only while the inherited valid flag is true;
 * otherwise they return false, an empty props pair or the Shader.Find result.
 */
using FGDKit.Base;
using System;
using System.Collections.Generic;
using UnityEngine;
using Common;

// 可供代码缓存和自动无损替换为低端设备的shader
public class ShaderCollection : MonoSingleton<ShaderCollection>
{
    /// <summary>
    /// 渲染特性
    /// </summary>
    public enum ShaderProps
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// 需要法线
        /// </summary>
        NeedNormal = 1 << 0,
    }

    /// <summary>
    /// Name of the shader tag read from each cached shader; its value becomes part of the group
    /// key.
    /// </summary>
    public const string Shader_ReplacementTag = "ShadowCaster";
    public const string Shader_ReplacementTag_Value = "Yes";
    public const string Shader_ReplacementTag_ValueSkinning = "Yes-Skinning";

    // To auto fill Array sShards
    // 需要在EditorProcess/ScenesMaterials/GenShaderCollection.cs中加入相应的shader和tag
    public Shader[] m_shaders;

    /// <summary>
    /// Doubles as the initialization flag: CheckInit does its work only while this is null.
    /// </summary>
    Dictionary<string, Shader> m_shaderLut;
    // ShadowCaster -> Shaders
    Dictionary<string, HashSet<Shader>> m_shaderGroups;
    // ShadowCaster -> ShaderNames
    Dictionary<string, HashSet<string>> m_shaderNameGroups;
    //特效属性
    Dictionary<Shader, KeyValuePair<string, int>> m_shaderProps;

    protected override void OnInitialize()
    {
        ULogFile.sharedInstance.Log("ShaderCollection.OnInitialize");
        CheckInit();
    }

    /// <summary>
    /// Because m_shaders is cleared too, a later CheckInit would build an empty lookup, leaving
    /// _Find to rely on Shader.Find. The group and props tables are left as they are.
    /// </summary>
    protected override void OnUninitialize()
    {
        ULogFile.sharedInstance.Log("ShaderCollection.OnUninitialize");
        m_shaderLut = null;
        m_shaders = null;
    }

    bool CheckShaderNeedNormal(string shaderName, Shader shader)
    {
        // Decides from the name alone: any name containing one of the three markers, such as
        // "rim^", counts as needing normals.
        if(shaderName.Contains("xray^")||shaderName.Contains("rim^")||shaderName.Contains("hero^"))
        {
            return true;
        }
        return false;
    }
    private void CheckInit()
    {
        if (m_shaderLut == null)
        {
            m_shaderProps = new Dictionary<Shader, KeyValuePair<string, int>>();
            m_shaderLut = new Dictionary<string, Shader>(m_shaders != null ? m_shaders.Length : 0);
            if (m_shaders != null)
            {
                ULogFile.sharedInstance.Log("ShaderCollection Count: {0}", m_shaders.Length);

                // A single temporary material is created from the first usable shader, then has
                // its shader swapped for each entry so GetTag can read that shader's tags. The
                // finally block destroys it even if the loop throws.
                Material mtl = null;
                try
                {
                    for (int i = 0; i < m_shaders.Length; i++)
                    {
                        Shader shader = m_shaders[i];
                        // Null or unsupported shaders get no lookup, group or props entry, so Find
                        // resolves them through Shader.Find.
                        if (shader != null && shader.isSupported)
                        {
                            if (mtl == null)
                            {
                                mtl = new Material(shader);
                            }

                            string name = shader.name;
                            // On a duplicate name the first shader keeps the lookup slot; the
                            // later one is still grouped and gets its own props entry.
                            if (!m_shaderLut.ContainsKey(name))
                            {
                                m_shaderLut.Add(name, shader);
                            }
                            else
                            {
                                ULogFile.sharedInstance.LogError("Shader {0} already in cache.", name);
                            }
                            mtl.shader = shader;

                            var sharedBuilder = StringUtils.newStringBuilder;

						    // Passing false reads only the shader's own tags, not those of
						    // fallback shaders. A missing tag gives an empty string, which keeps
						    // the shader out of every group.
						    string replacementTag = mtl.GetTag(Shader_ReplacementTag, false);

                            if (!string.IsNullOrEmpty(replacementTag))
                            {
                                // For a tag value of Yes the key is "ShadowCaster=Yes", which is
                                // used by both group dictionaries and the props string.
                                string rtag = "ShadowCaster=" + replacementTag;
                                sharedBuilder.Append(rtag);

                                // The group dictionaries are created only when some shader carries
                                // the tag, so they can stay null; the group lookups check for
                                // that.
                                m_shaderGroups = m_shaderGroups!=null? m_shaderGroups:
										new Dictionary<string, HashSet<Shader>>();
                                HashSet<Shader> shaders = null;
                                if (!m_shaderGroups.TryGetValue(rtag, out shaders))
                                {
                                    shaders = new HashSet<Shader>();
                                    m_shaderGroups.Add(rtag, shaders);
                                }
                                // The name set is updated only when the shader is new to this
                                // group.
                                if (shaders.Add(shader))
                                {
                                    m_shaderNameGroups= m_shaderNameGroups!=null? m_shaderNameGroups:
                                            new Dictionary<string, HashSet<string>>();
                                    HashSet<string> shaderNames = null;
                                    if (!m_shaderNameGroups.TryGetValue(rtag, out shaderNames))
                                    {
                                        shaderNames = new HashSet<string>();
                                        m_shaderNameGroups.Add(rtag, shaderNames);
                                    }
                                    shaderNames.Add(name);
                                }
                            }
 
                            ShaderProps props = ShaderProps.Unknown;
                            if (CheckShaderNeedNormal(name, shader))
                            {
                                props |= ShaderProps.NeedNormal;
                            }
                            // Pairs the builder text with the flag bits as an int; if the same
                            // shader instance appears twice, the later write wins.
                            m_shaderProps[shader] = new KeyValuePair<string, int>(sharedBuilder.ToString(), (int)props);
                        }
                    }
                }
                finally
                {
                    if (mtl != null)
                    {
                        GameObject.DestroyImmediate(mtl);
                    }
                }
            }

        }
    }

    /// <summary>
    /// Counts the raw array, including null, unsupported and duplicate entries that never reach the
    /// lookup.
    /// </summary>
    public int Count
    {
        get
        {
            return m_shaders != null ? m_shaders.Length : 0;
        }
    }

    private Shader _Find(string name)
    {
        CheckInit();
        Shader shader = null;
        if (m_shaderLut != null)
        {
            m_shaderLut.TryGetValue(name, out shader);
        }
        return shader ?? Shader.Find(name);
    }

    /// <summary>
    /// Unlike _Find, this does not call CheckInit, so it answers false until initialization has
    /// built the groups.
    /// </summary>
    private bool _IsShaderInGroup(string key, Shader shader)
    {
        if (m_shaderGroups != null)
        {
            HashSet<Shader> shaders = null;
            if (m_shaderGroups.TryGetValue(key, out shaders))
            {
                return shaders.Contains(shader);
            }
        }
        return false;
    }

    private bool _IsShaderNameInGroup(string key, string shaderName)
    {
        if (m_shaderNameGroups != null)
        {
            HashSet<string> shaderNames = null;
            if (m_shaderNameGroups.TryGetValue(key, out shaderNames))
            {
                return shaderNames.Contains(shaderName);
            }
        }
        return false;
    }
    //获取shader的特效属性
    private KeyValuePair<string, int> _GetShaderProps(Shader shader)
    {
        KeyValuePair<string,int> ret;
        if (m_shaderProps!=null && m_shaderProps.TryGetValue(shader, out ret))
        {
        	return ret;
        }
        return new KeyValuePair<string, int>(string.Empty,0);
    }

    public static bool IsShaderInGroup(string key, Shader shader)
    {
        if (valid)
        {
            return sharedInstance._IsShaderInGroup(key, shader);
        }
        return false;
    }

    public static bool IsShaderNameInGroup(string key, string shaderName)
    {
        if (valid)
        {
            return sharedInstance._IsShaderNameInGroup(key, shaderName);
        }
        return false;
    }

    public static KeyValuePair<string, int> GetShaderProps(Shader shader)
    {
        if (valid)
        {
            return sharedInstance._GetShaderProps(shader);
        }
        return new KeyValuePair<string, int>(string.Empty,0);
    }
    

    public static Shader Find(string name)
    {
        if (valid)
        {
            return sharedInstance._Find(name);
        }
        return Shader.Find(name);
    }
}
