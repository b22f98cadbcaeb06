/*
 * Gives each test its own temporary persistent-data folder, resets the shared StandInPlayer state
 * before and after each test, and points Application's path properties at per-run folders. Test
 * parallelization is turned off for the whole assembly, so tests never run at the same time over
 * these static paths and player state.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from a fresh scene and player state, with its own persistent folder.
public abstract class PlayerTest : IDisposable
{
    protected readonly string persistent = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));

    protected PlayerTest()
    {
        StandInPlayer.Reset();
        StandInPlayer.logWriter = null;
        Directory.CreateDirectory(persistent);
        Application.persistentDataPath = persistent;
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
    }

    public virtual void Dispose()
    {
        StandInPlayer.Reset();
        // An IOException from the recursive delete is ignored, so a file left behind does not fail
        // the test.
        try { Directory.Delete(persistent, true); } catch (IOException) { }
    }
}
