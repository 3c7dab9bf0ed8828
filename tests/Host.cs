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

    public Host(string config = null, bool load = true)
    {
        Engine.Reset(); ZNet.Outbox.Clear(); ZNet.IsSinglePlayer = false;
        BepInEx.Paths.BepInExRootPath = Folder;
        if (config != null) { Directory.CreateDirectory(Path.Combine(Folder, "config")); File.WriteAllText(Path.Combine(Folder, "config", Plugin.Guid + ".cfg"), config); }
        Prefabs.World();
        if (load) Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>A boat afloat with one local player at its helm, the speed set as given.</summary>
    public (Ship ship, Player player) AtHelm(string boat, Ship.Speed speed)
    {
        Ship ship = Prefabs.Ship(boat, Vector3.zero);
        Player player = Player.m_localPlayer = Prefabs.Player(1, "Captain", ZNet.LocalPeer, Vector3.zero);
        player.TakeHelm(ship);
        ship.SetSpeedSetting(speed);
        return (ship, player);
    }

    /// <summary>A boat afloat with the sails raised and the local player on a crew seat.</summary>
    public (Ship ship, Player player) Seated(string boat, int seat)
    {
        Ship ship = Prefabs.Ship(boat, Vector3.zero);
        Player player = Player.m_localPlayer = Prefabs.Player(1, "Rower", ZNet.LocalPeer, Vector3.zero);
        player.Sit(ship.GetComponentsInChildren<Chair>(true)[seat]);
        return (ship, player);
    }

    public static RowingRhythm Rhythm(Ship ship)
    {
        RowingRhythm.TryDecode(ship.GetComponent<ZNetView>().GetZDO().GetByteArray("betterrowing_rhythm"), out RowingRhythm rhythm);
        return rhythm;
    }

    public static void RunUntil(double time) { while (Engine.Clock + Step <= time + 1e-6) Engine.Frame(Step); }

    public const float Step = 1f / 60f;

    /// <summary>Taps the key so that it is down in the frame at the given time.</summary>
    public static void Tap(double time, KeyCode key = KeyCode.LeftShift)
    {
        RunUntil(time - Step);
        Input.Press(key); Engine.Frame(Step); Input.Release(key);
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Frame(); Engine.Reset();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
