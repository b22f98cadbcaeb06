/*
 * Builds scene GameObject hierarchies in code, advances the engine with StandInPlayer.Tick, and
 * checks the results. The areas covered are render settings saved and then re-applied on
 * instantiation, particle budgets per LOD and density, shader lookup and grouping by tag, effect
 * component caching and duration, and a vehicle settling onto ground colliders. The helpers
 * VFXScene, Add, Vehicle and Ground build the fixtures the tests share. Each test relies on the
 * base class having reset the player state first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The scene graphics components, driven by the engine's frames.
public class SceneTests : PlayerTest
{
    [Fact]
    public void RenderSettingsAreSavedAndRestoredOnAwake()
    {
        RenderSettings.fog = true;
        RenderSettings.fogColor = new Color(0.2f, 0.3f, 0.4f);
        RenderSettings.fogMode = FogMode.Exponential;
        var probe = new SphericalHarmonicsL2();
        probe[1, 4] = 0.7f;
        RenderSettings.ambientProbe = probe;
        var saved = new GameObject("saved").AddComponent<RenderSettingsSavedData>();
        // Save captures the current fog settings and ambient probe into the component. The values
        // are then changed, so only a restore can bring them back.
        saved.Save();

        RenderSettings.fog = false;
        RenderSettings.fogColor = Color.black;
        RenderSettings.ambientProbe = new SphericalHarmonicsL2();
        // Adding a component with no saved data leaves fog off. That shows the restore comes from
        // saved values and not from the component merely being added.
        var never = new GameObject("never").AddComponent<RenderSettingsSavedData>();
        Assert.False(RenderSettings.fog);
        // The copy carries the saved values, and waking it is expected to write them back into
        // RenderSettings.
        Object.Instantiate(saved.gameObject);
        Assert.True(RenderSettings.fog);
        Assert.Equal(new Color(0.2f, 0.3f, 0.4f), RenderSettings.fogColor);
        Assert.Equal(FogMode.Exponential, RenderSettings.fogMode);
        Assert.Equal(0.7f, RenderSettings.ambientProbe[1, 4]);
        // The probe coefficient at [1, 4] is also readable on the saved component as shg4.
        Assert.Equal(0.7f, saved.ambientProbe.shg4);
    }

    /// <summary>
    /// Puts three LOD roots, lod1 to lod3, under one root, each holding one particle system with
    /// the matching material. OriPSInfo is built from i, i + 1 and a budget of 100, 50 or 20, so
    /// the three arrays on the root line up by index.
    /// </summary>
    static SceneVFXRoot VFXScene(params Material[] materials)
    {
        var root = new GameObject("vfx").AddComponent<SceneVFXRoot>();
        var systems = new List<ParticleSystem>();
        var infos = new List<SceneVFXRoot.OriPSInfo>();
        var lodRoots = new List<Transform>();
        int[] max = { 100, 50, 20 };
        for (int i = 0; i < 3; i++)
        {
            var lodRoot = new GameObject("lod" + (i + 1)).transform;
            lodRoot.SetParent(root.transform);
            var ps = new GameObject("ps" + i).AddComponent<ParticleSystem>();
            ps.transform.SetParent(lodRoot);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = materials[i];
            systems.Add(ps);
            infos.Add(new SceneVFXRoot.OriPSInfo(i, i + 1, max[i]));
            lodRoots.Add(lodRoot);
        }
        root.m_particleSystems = systems.ToArray();
        root.m_particleSystemsInfo = infos.ToArray();
        root.m_lodRoot = lodRoots.ToArray();
        return root;
    }

    [Fact]
    public void SceneVFXRootBudgetsParticlesByLodAndDensity()
    {
        var a = new Material(Shader.Create("fx/a"));
        var vfx = VFXScene(a, a, new Material(Shader.Create("fx/b")));
        // After InitStat(1) the asserts expect 2 distinct materials over all systems, since two
        // share material a. Only LOD 1 counts as current, with 100 particles and 1 material, and
        // the second system and its LOD root are deactivated.
        vfx.InitStat(1);
        Assert.Equal(100, vfx.maxParticle);
        Assert.Equal(2, vfx.materialNum);
        Assert.Equal(100, vfx.curMaxParticle);
        Assert.Equal(1, vfx.curMaterialNum);
        Assert.False(vfx.m_particleSystems[1].gameObject.activeSelf);
        Assert.False(vfx.m_lodRoot[1].gameObject.activeSelf);
        // Each LOD step adds that level's budget. LOD 2 gives 100 + 50 = 150, LOD 3 gives 150 + 20
        // = 170, and material b brings the current material count to 2.
        vfx.SetLOD(2);
        Assert.Equal(150, vfx.curMaxParticle);
        vfx.SetLOD(3);
        Assert.Equal(170, vfx.curMaxParticle);
        Assert.Equal(2, vfx.curMaterialNum);
        // Density scales each system's budget, so 0.5 gives 50, 25 and 10. The third system's
        // main.maxParticles is written as 10 too.
        vfx.particleDensity = 0.5f;
        Assert.Equal(50 + 25 + 10, vfx.curMaxParticle);
        Assert.Equal(10, vfx.m_particleSystems[2].main.maxParticles);
    }

    [Fact]
    public void ParticleDensityIsClampedAndKeepsOneParticle()
    {
        var m = new Material(Shader.Create("fx/a"));
        var vfx = VFXScene(m, m, m);
        vfx.InitStat(3);
        // A density above 1 is clamped to 1, which restores the full 170. Below 0 it is clamped to
        // 0, yet each of the three systems keeps one particle, so the total is 3.
        vfx.particleDensity = 5f;
        Assert.Equal(1f, vfx.particleDensity);
        Assert.Equal(170, vfx.curMaxParticle);
        vfx.particleDensity = -1f;
        Assert.Equal(0f, vfx.particleDensity);
        Assert.Equal(3, vfx.curMaxParticle);
    }

    [Fact]
    public void ShaderCollectionGroupsShadersByTag()
    {
        var rim = Shader.Create("hero/rim^lit", true, "ShadowCaster=Yes");
        var plain = Shader.Create("scene/plain", true);
        var twin = Shader.Create("hero/rim^lit", true, "ShadowCaster=Yes-Skinning");
        var off = Shader.Create("scene/unsupported", false, "ShadowCaster=Yes");
        var errors = new List<string>();
        // Errors logged while the component activates are collected, so the duplicate-name report
        // can be checked.
        Application.LogCallback onLog = (msg, stack, type) => { if (type == LogType.Error) errors.Add(msg); };
        Application.logMessageReceived += onLog;
        // Before any collection is active, the shader is not in the group.
        Assert.False(ShaderCollection.IsShaderInGroup("ShadowCaster=Yes", rim));

        var go = new GameObject("shaders");
        // The shader list is assigned while the object is inactive, and the later lookups are
        // expected to work only after activation.
        go.SetActive(false);
        go.AddComponent<ShaderCollection>().m_shaders = new[] { rim, plain, twin, off };
        go.SetActive(true);
        Application.logMessageReceived -= onLog;

        // twin has the same name as rim. The first one stays cached, since Find returns rim, and
        // the repeat is logged as an error.
        Assert.Contains("Shader hero/rim^lit already in cache.", errors);
        Assert.Same(rim, ShaderCollection.Find("hero/rim^lit"));
        // A shader marked unsupported can still be found by name but is left out of its
        // ShadowCaster=Yes group.
        Assert.Same(off, ShaderCollection.Find("scene/unsupported"));
        Assert.Null(ShaderCollection.Find("missing"));
        Assert.True(ShaderCollection.IsShaderInGroup("ShadowCaster=Yes", rim));
        Assert.False(ShaderCollection.IsShaderInGroup("ShadowCaster=Yes", off));
        // Group membership needs the full tag text; a part of it does not match.
        Assert.False(ShaderCollection.IsShaderInGroup("Yes", rim));
        // Although the name resolves to rim, the Yes-Skinning group is expected to hold that name,
        // so the duplicate's tag still registers under the shared name.
        Assert.True(ShaderCollection.IsShaderNameInGroup("ShadowCaster=Yes-Skinning", "hero/rim^lit"));
        // GetShaderProps returns the tag and 1 for a grouped shader. It returns an empty string
        // and 0 for a shader with no tag or one never cached.
        Assert.Equal(new KeyValuePair<string, int>("ShadowCaster=Yes", 1), ShaderCollection.GetShaderProps(rim));
        Assert.Equal(new KeyValuePair<string, int>("ShadowCaster=Yes-Skinning", 1), ShaderCollection.GetShaderProps(twin));
        Assert.Equal(new KeyValuePair<string, int>(string.Empty, 0), ShaderCollection.GetShaderProps(plain));
        Assert.Equal(new KeyValuePair<string, int>(string.Empty, 0), ShaderCollection.GetShaderProps(Shader.Create("scene/uncached", true)));
    }

    /// <summary>
    /// Creates a named child under parent and adds T to it, so nested hierarchies can be built in
    /// one expression.
    /// </summary>
    static T Add<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<T>();
    }

    [Fact]
    public void VFXffectDataCachesTheEffectsParts()
    {
        var fx = new GameObject("fx").AddComponent<VFXffectData>();
        var mat = new Material(Shader.Create("fx/add"));
        // The system sits under level_2, and its cached info is expected to carry LOD 2.
        var spark = Add<ParticleSystem>(Add<Transform>(fx.transform, "level_2"), "sparkA");
        spark.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        spark.GetComponent<ParticleSystemRenderer>().maxParticleSize = 3f;
        var main = spark.main;
        main.maxParticles = 40;
        main.duration = 2f;
        main.startDelay = new ParticleSystem.MinMaxCurve(0f, 0.5f);
        // The lifetime curve has multiplier 1 over keys 1 to 3, so its largest value is 3.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 3)));
        var nested = Add<ParticleSystem>(spark.transform, "nested");
        nested.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        var nestedMain = nested.main;
        nestedMain.duration = 1f;
        nestedMain.startLifetime = 1f;
        var trail = Add<TrailRenderer>(Add<Transform>(fx.transform, "level_3"), "trail");
        var bare = Add<ParticleSystem>(fx.transform, "nomat");
        var anim = Add<Animation>(fx.transform, "anim");
        anim.AddClip(new AnimationClip { length = 4f }, "idle");
        anim.clip = anim.GetClip("idle");
        // An Animation with no clip and an Animator with no controller are added. The asserts
        // expect only anim to be listed and m_animators to hold a single entry.
        Add<Animation>(fx.transform, "noclip");
        Add<Animator>(fx.transform, "animator").runtimeAnimatorController = new RuntimeAnimatorController();
        Add<Animator>(fx.transform, "nocontroller");

        fx.CacheComponents();

        // Particle systems with a material are kept in hierarchy order, spark then nested. bare
        // has no material, so its renderer is disabled, and spark's maxParticleSize of 3 is
        // expected to read 1 afterwards.
        Assert.Equal(new[] { spark, nested }, fx.m_particleSystems);
        Assert.False(bare.GetComponent<ParticleSystemRenderer>().enabled);
        Assert.Equal(1f, spark.GetComponent<ParticleSystemRenderer>().maxParticleSize);
        Assert.Equal(2, fx.m_particleSystemsInfo[0].lod);
        Assert.Equal(40, fx.m_particleSystemsInfo[0].maxParticle);
        Assert.Equal(1, fx.m_particleSystemsInfo[1].index);
        Assert.Equal(2, fx.m_particleSystemsInfo[1].lod);
        Assert.Equal(new[] { trail }, fx.m_trailRenderers);
        Assert.Equal(3, fx.m_trailRenderersInfo[0].lod);
        Assert.Equal(new[] { anim }, fx.m_animations);
        Assert.Single(fx.m_animators);
        // 5.5 equals spark's maximum delay 0.5, plus its duration 2, plus its peak lifetime 3.
        // That is longer than the 4-second clip and longer than nested's 1 + 1.
        Assert.Equal(5.5f, fx.m_duration, 4);
        Assert.False(fx.m_isPlaceholder);
        // Doubling the lifetime multiplier makes the peak 6. GetDuration reads the changed system
        // and gives 0.5 + 2 + 6 = 8.5.
        main.startLifetime = new ParticleSystem.MinMaxCurve(2f, new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 3)));
        Assert.Equal(8.5f, fx.GetDuration(), 4);
    }

    /// <summary>
    /// A car carrying VehicleCaster, placed 10 units above the origin.
    /// </summary>
    static Transform Vehicle()
    {
        var car = new GameObject("car");
        car.AddComponent<VehicleCaster>();
        car.transform.position = new Vector3(0, 10, 0);
        return car.transform;
    }

    /// <summary>
    /// A 100 × 1 × 100 box collider on the named layer, rolled by the given angle in degrees about
    /// Z. When flat, its top face is 0.5 above the origin.
    /// </summary>
    static void Ground(float angle, string layer = "Terrain")
    {
        var box = new GameObject("ground", typeof(BoxCollider));
        box.layer = LayerMask.NameToLayer(layer);
        box.GetComponent<BoxCollider>().size = new Vector3(100, 1, 100);
        box.transform.rotation = Quaternion.Euler(0, 0, angle);
    }

    [Fact]
    public void VehicleSitsOnFlatGround()
    {
        Ground(0);
        var car = Vehicle();
        StandInPlayer.Tick();
        // On flat ground the top face at 0.5 plus a 0.02 offset puts the car at 0.52, with its up
        // direction unchanged.
        Assert.Equal(0.52f, car.position.y, 3);
        Assert.Equal(Vector3.up, car.up);
    }

    [Fact]
    public void VehicleTiltsTowardARampAndKeepsStillOnSteepOnes()
    {
        Ground(20);
        var car = Vehicle();
        StandInPlayer.Tick();
        // On a 20° slope the surface under the origin is at 0.5 / cos 20° ≈ 0.532, and adding 0.02
        // gives about 0.552.
        Assert.Equal(0.5f / Mathf.Cos(20 * Mathf.Deg2Rad) + 0.02f, car.position.y, 3);
        float tilt = Vector3.Angle(Vector3.up, car.up);
        // The car turns only part of the way each frame, 3 to 5° after one tick, and reaches about
        // 20° after 30 more ticks.
        Assert.InRange(tilt, 3f, 5f);
        StandInPlayer.Tick(30);
        Assert.InRange(Vector3.Angle(Vector3.up, car.up), 19f, 20.5f);

        // On a 60° slope the car is left where it was, at height 10 and upright.
        StandInPlayer.Reset();
        Ground(60);
        car = Vehicle();
        StandInPlayer.Tick();
        Assert.Equal(10f, car.position.y);
        Assert.Equal(Vector3.up, car.up);
    }

    [Fact]
    public void VehicleWithNoGroundUnderItDoesNotMove()
    {
        // Ground on the Water layer is not hit, so the car stays at 10.
        Ground(0, "Water");
        var car = Vehicle();
        StandInPlayer.Tick();
        Assert.Equal(10f, car.position.y);
    }
}
