using System;
using System.IO;
using BetterRowing;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterRowing.Tests;

/// <summary>Plays the host's part as the example does: a fresh world, the plug-in loaded as BepInEx would, and a config folder of the test's own.</summary>
public sealed class Host : IDisposable
{
    public readonly Plugin Plugin;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "betterrowing-tests-" + Guid.NewGuid().ToString("N"));

    public Host(string config = null)
    {
        Engine.Reset(); ZNet.Outbox.Clear(); ZNet.IsSinglePlayer = false;
        BepInEx.Paths.BepInExRootPath = Folder;
        if (config != null) { Directory.CreateDirectory(Path.Combine(Folder, "config")); File.WriteAllText(Path.Combine(Folder, "config", Plugin.Guid + ".cfg"), config); }
        Prefabs.World();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Frame(); Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
