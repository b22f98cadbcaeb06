// The example's scene run: builds a small scene from code with each graphics component, ticks
// frames and prints what each computed.
using System;
using System.IO;
using Common.Graphics;
using UnityEngine;

static class SceneDemo
{
    /// <summary>
    /// Creates a named child under parent and adds T to it. With T as Transform it yields a bare
    /// child to hang further objects under.
    /// </summary>
    static T Add<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<T>();
    }

    public static void Run()
    {
        // The camera carries CameraAspectAutoFixer, and its aspect is printed after a tick at each
        // of two screen sizes.
        var cam = new GameObject("Main Camera", typeof(Camera), typeof(CameraAspectAutoFixer)).GetComponent<Camera>();
        Screen.width = 1920; Screen.height = 1080;
        // The tick runs a frame so the components see the current screen size before the aspect is
        // read.
        StandInPlayer.Tick();
        Console.WriteLine("camera aspect at 1920x1080: {0:F3}", cam.aspect);
        Screen.width = 1280; Screen.height = 1024;
        StandInPlayer.Tick();
        Console.WriteLine("camera aspect after resize to 1280x1024: {0:F3}", cam.aspect);

        RenderSettings.fog = true;
        RenderSettings.fogColor = new Color(0.5f, 0.6f, 0.7f);
        // Save captures fog as it is now, on and bluish grey. Fog is then turned off, so each
        // object that wakes afterwards shows whether it restores settings.
        var saved = new GameObject("render settings").AddComponent<RenderSettingsSavedData>();
        saved.Save();
        RenderSettings.fog = false;
        new GameObject("never saved").AddComponent<RenderSettingsSavedData>();
        Console.WriteLine("fog after an unsaved object wakes: {0}", RenderSettings.fog);
        // Cloning the saved object makes a copy with the same data wake, and the print shows fog
        // and its colour after that.
        UnityEngine.Object.Instantiate(saved.gameObject);
        Console.WriteLine("fog after the saved object wakes: {0} {1}", RenderSettings.fog, RenderSettings.fogColor);

        // Three LOD roots are set up, each holding one particle system with the shared additive
        // material.
        var vfx = new GameObject("scene vfx").AddComponent<SceneVFXRoot>();
        vfx.m_particleSystems = new ParticleSystem[3];
        vfx.m_particleSystemsInfo = new SceneVFXRoot.OriPSInfo[3];
        vfx.m_lodRoot = new Transform[3];
        var mat = new Material(Shader.Create("fx/additive"));
        for (int i = 0; i < 3; i++)
        {
            vfx.m_lodRoot[i] = Add<Transform>(vfx.transform, "lod" + (i + 1));
            vfx.m_particleSystems[i] = Add<ParticleSystem>(vfx.m_lodRoot[i], "ps" + i);
            vfx.m_particleSystems[i].GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            // For i = 0, 1, 2 the arguments are (0, 1, 100), (1, 2, 50) and (2, 3, 33), the last
            // from integer division of 100 by 3.
            vfx.m_particleSystemsInfo[i] = new SceneVFXRoot.OriPSInfo(i, i + 1, 100 / (i + 1));
        }
        vfx.InitStat(1);
        Console.WriteLine("vfx max particles {0}, materials {1}", vfx.maxParticle, vfx.materialNum);
        // For each LOD from 1 to 3 the run prints which of the three systems are active and the
        // current particle maximum.
        for (int lod = 1; lod <= 3; lod++)
        {
            vfx.SetLOD(lod);
            Console.WriteLine("vfx lod {0}: active {1}{2}{3}, particles {4}", lod, vfx.m_particleSystems[0].gameObject.activeSelf ? "ps0 " : "",
                vfx.m_particleSystems[1].gameObject.activeSelf ? "ps1 " : "", vfx.m_particleSystems[2].gameObject.activeSelf ? "ps2 " : "", vfx.curMaxParticle);
        }
        // The density is halved while LOD 3 is still set.
        vfx.particleDensity = 0.5f;
        Console.WriteLine("vfx lod 3 at density 0.5: particles {0}", vfx.curMaxParticle);

        // Two shaders share the name "hero/rim^lit". Find's result is compared against this first
        // one.
        var rim = Shader.Create("hero/rim^lit", true, "ShadowCaster=Yes");
        var shaders = new GameObject("shader collection");
        // The object stays inactive while its shader array is filled and is then activated, so the
        // collection wakes with the array already set.
        shaders.SetActive(false);
        shaders.AddComponent<ShaderCollection>().m_shaders = new[] { rim, Shader.Create("scene/plain"),
            Shader.Create("hero/rim^lit", true, "ShadowCaster=Yes-Skinning"), Shader.Create("scene/old", false, "ShadowCaster=Yes") };
        shaders.SetActive(true);
        Console.WriteLine("shader hero/rim^lit found: {0}, in ShadowCaster=Yes: {1}, props: {2}", ShaderCollection.Find("hero/rim^lit") == rim,
            ShaderCollection.IsShaderInGroup("ShadowCaster=Yes", rim), ShaderCollection.GetShaderProps(rim));

        var skinned = new GameObject("body").AddComponent<SkinnedMeshInfoData>();
        // The data is a root bone "hip" and three bone names, and the byte count SerializeToBin
        // returns is printed.
        skinned.SetSimpleInternalData(new SkinnedMeshInfo { rootBone = "hip", bones = new[] { "hip", "spine", "head" } });
        var w = new BinaryWriter(new MemoryStream());
        Console.WriteLine("skinned mesh data: {0} bytes", skinned.SerializeToBin(ref w));

        var fx = new GameObject("fx").AddComponent<VFXffectData>();
        // Under fx are level_2/sparkA with a nested system below it, level_3/trail, and a system
        // without material directly under fx. The printed lod of each part shows how
        // CacheComponents read it from the hierarchy.
        var spark = Add<ParticleSystem>(Add<Transform>(fx.transform, "level_2"), "sparkA");
        spark.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        Add<ParticleSystem>(spark.transform, "nested").GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        Add<TrailRenderer>(Add<Transform>(fx.transform, "level_3"), "trail");
        Add<ParticleSystem>(fx.transform, "no material");
        fx.CacheComponents();
        foreach (var info in fx.m_particleSystemsInfo)
        {
            Console.WriteLine("effect particle system {0} ({1}): lod {2}, max {3}", info.index, fx.m_particleSystems[info.index].name, info.lod, info.maxParticle);
        }
        Console.WriteLine("effect trail lod {0}, duration {1}", fx.m_trailRenderersInfo[0].lod, fx.m_duration);

        // The callback counts the ticks: three ticks registered, then three more after
        // unregistering. The print shows the count and whether the shared proxy is still enabled.
        int ticks = 0;
        Action count = () => ticks++;
        UpdateProxy.Register(count, 1);
        StandInPlayer.Tick(3);
        UpdateProxy.Unregister(count, 1);
        StandInPlayer.Tick(3);
        Console.WriteLine("update proxy ran the callback {0} times, enabled now: {1}", ticks, UpdateProxy.sharedInstance.enabled);

        // There are four runs: ground tilted 0, 20 and 60 degrees about z, and NaN for a run whose
        // ground is inactive, which leaves nothing underneath.
        foreach (float angle in new[] { 0f, 20f, 60f, float.NaN })
        {
            var ground = new GameObject("ground", typeof(BoxCollider));
            ground.layer = LayerMask.NameToLayer("Terrain");
            ground.GetComponent<BoxCollider>().size = new Vector3(100, 1, 100);
            ground.transform.rotation = Quaternion.Euler(0, 0, float.IsNaN(angle) ? 0 : angle);
            ground.SetActive(!float.IsNaN(angle));
            var car = new GameObject("car", typeof(VehicleCaster)).transform;
            // The car starts 10 units up, and after five ticks its position and up vector are
            // printed.
            car.position = new Vector3(0, 10, 0);
            StandInPlayer.Tick(5);
            Console.WriteLine("vehicle on {0}: position {1}, up {2}", float.IsNaN(angle) ? "no ground" : angle + " degree ground", car.position, car.up);
            // Destroy takes effect at the end of the frame, so one more tick clears both objects
            // before the next run.
            UnityEngine.Object.Destroy(ground);
            UnityEngine.Object.Destroy(car.gameObject);
            StandInPlayer.Tick();
        }
    }
}
