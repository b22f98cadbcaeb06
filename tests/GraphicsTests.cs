using System;
using System.Collections.Generic;
using System.IO;
using Common.Graphics;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class GraphicsTests : PlayerTest
{
    [Fact]
    public void UpdateProxyRunsCallbacksInOrderAndDisablesWhenEmpty()
    {
        var calls = new List<string>();
        Action late = () => calls.Add("late"), early = () => calls.Add("early");
        Assert.True(UpdateProxy.Register(late, 5));
        Assert.True(UpdateProxy.Register(early, 1));
        Assert.Same(UpdateProxy.GetRegs(), Common.UnityUtils.globalUpdateRegister);
        StandInPlayer.Tick();
        // The callback registered with 5 came first, yet the one given 1 runs first: callbacks run
        // in ascending order of that number.
        Assert.Equal(new[] { "early", "late" }, calls);
        Assert.True(UpdateProxy.Unregister(early, 1));
        // Unregister reports whether the pair was registered, so a second removal gives false.
        Assert.False(UpdateProxy.Unregister(early, 1));
        StandInPlayer.Tick();
        Assert.Equal(new[] { "early", "late", "late" }, calls);
        UpdateProxy.Unregister(late, 5);
        // Removing the last callback disables the shared component, and registering again
        // re-enables it.
        Assert.False(UpdateProxy.sharedInstance.enabled);
        UpdateProxy.Register(late, 5);
        Assert.True(UpdateProxy.sharedInstance.enabled);
    }

    [Fact]
    public void CameraAspectFollowsScreen()
    {
        var go = new GameObject("cam", typeof(Camera));
        go.AddComponent<CameraAspectAutoFixer>();
        Screen.width = 1920; Screen.height = 1080;
        StandInPlayer.Tick();
        // The aspect is checked only after a tick, to 4 decimal places of width / height.
        Assert.Equal(1920f / 1080f, go.GetComponent<Camera>().aspect, 4);
        Screen.width = 1080; Screen.height = 1920;
        StandInPlayer.Tick();
        Assert.Equal(1080f / 1920f, go.GetComponent<Camera>().aspect, 4);
    }

    [Fact]
    public void SkinnedMeshInfoDataSerializesItsData()
    {
        var hooked = new List<object>();
        // The hook receives the component during AddComponent. It is cleared right away, so later
        // components are not passed to it.
        SkinnedMeshInfoData.InitHook = b => { hooked.Add(b); return null; };
        var data = new GameObject("body").AddComponent<SkinnedMeshInfoData>();
        SkinnedMeshInfoData.InitHook = null;
        Assert.Same(data, hooked[0]);
        var w = new BinaryWriter(new MemoryStream());
        // With no data set, SerializeToBin returns 0, and the stream stays empty.
        Assert.Equal(0, data.SerializeToBin(ref w));
        // Data of another type is ignored, leaving m_data null; only a SkinnedMeshInfo is kept.
        data.SetSimpleInternalData("not mesh data");
        Assert.Null(data.m_data);
        var info = new SkinnedMeshInfo { rootBone = "hip", bones = new[] { "hip", "spine" } };
        data.SetSimpleInternalData(info);
        // Setting the data writes nothing to the stream. Once it is set, SerializeToBin returns
        // 18.
        Assert.Equal(0, w.BaseStream.Length);
        Assert.Equal(18, data.SerializeToBin(ref w));
        var table = new Common.DataTableEx();
        data.SerializeToTable(ref table);
        // The table holds the very same instance at index 0, not a copy.
        Assert.Same(info, table.Get<SkinnedMeshInfo>(0));
    }

    [Theory]
    [InlineData("fx/level_2/spark", 2)]
    [InlineData("fx/level_7", 3)]
    [InlineData("fx/level_0/a", 1)]
    [InlineData("fx/spark", 1)]
    [InlineData("fx/level_99999999999/level_2", 2)]
    public void ParseLODReadsTheFirstLevelTag(string path, int lod)
    {
        var root = new GameObject("root").transform;
        Transform cur = root;
        // The path becomes a chain of child objects under root, and the leaf is passed in.
        // Expected results: level_0 gives 1 and level_7 gives 3, so the result stays within 1 to
        // 3. A path with no tag gives 1. A number too large for int ahead of level_2 still gives
        // 2.
        foreach (var name in path.Split('/'))
        {
            var child = new GameObject(name).transform;
            child.SetParent(cur);
            cur = child;
        }
        Assert.Equal(lod, VFXffectData.ParseLOD(cur, root));
    }
}
