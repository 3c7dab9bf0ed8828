/*
 * Integration tests that start the plugin inside a Host and check what it binds, registers,
 * patches and publishes. The first test feeds a config with one out-of-range value and one
 * unparsable value, checks what the plugin keeps for each, then destroys the manager object and
 * expects the components, the patches and the static instance to be gone. The second test spawns a
 * valid and an invalid ship, reads what the owner writes to the valid ship's ZDO and sends to
 * everybody, and checks that a config change is republished under a higher revision.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class PluginTests
{
    /// <summary>
    /// Counts only methods whose Harmony patch info lists this plugin's Guid among its owners, so
    /// patches from any other owner never change the result.
    /// </summary>
    static int PatchCount() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    [Fact]
    public void LoadsBindsRegistersAndPatchesThenUnloadsCleanly()
    {
        using Host host = new Host("[Rowing]\nBeatInterval = 9\nHitWindow = nonsense\n");
        Assert.Equal(26, host.Plugin.Config.Entries.Count);
        // The config gave BeatInterval 9 and HitWindow "nonsense"; the plugin must end with 3 and
        // 0.22 and write the 3 back to the file.
        Assert.Equal(3f, host.Plugin.Period.Value);
        Assert.Equal(0.22f, host.Plugin.Window.Value);
        Assert.Contains("BeatInterval = 3", File.ReadAllText(host.Plugin.Config.ConfigFilePath));
        var skill = SkillManager.Instance.Registered[Plugin.RowingSkill];
        Assert.Equal(("Rowing", 4f, 64), (skill.Name, skill.IncreaseStep, skill.Icon.texture.width));
        Assert.Equal(3, PatchCount());
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Better Rowing 0.3.27 loaded. Rowing skill: " + Plugin.RowingSkill + "."));
        GameObject manager = host.Plugin.gameObject;
        Assert.True(manager.GetComponent<RowingInput>() && manager.GetComponent<RowingSoloPreview>() && manager.GetComponent<RowingSoloTest>());

        // Unity carries out Object.Destroy at the end of the frame, so one Engine.Frame is needed
        // before the components, the Harmony patches and Plugin.Instance can be expected gone.
        Object.Destroy(manager);
        Engine.Frame();
        Assert.False(manager.GetComponent<RowingInput>() || manager.GetComponent<RowingSoloPreview>() || manager.GetComponent<RowingSoloTest>());
        Assert.Equal(0, PatchCount());
        Assert.Null(Plugin.Instance);
    }

    [Fact]
    public void OwnerPublishesSettingsAndRhythmOnValidShipsAndRepublishesOnChange()
    {
        using Host host = new Host("[Rowing]\nHitWindow = 0.1\nPerfectWindow = 0.15\n");
        Ship ship = Prefabs.Ship("VikingShip", Vector3.zero);
        // validView false makes this Karve a ship that must get neither RowingShip nor OarPorts.
        Ship invalid = Prefabs.Ship("Karve", new Vector3(50, 0, 0), validView: false);
        // Gives the plugin time to attach its components and publish before the ZDO is read.
        Engine.Run(0.2);
        Assert.True(ship.GetComponent<RowingShip>());
        Assert.False(invalid.GetComponent<RowingShip>() || invalid.GetComponent<OarPorts>());
        ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
        // The config asks for PerfectWindow 0.15, which is wider than HitWindow 0.1, yet 0.1 is
        // published, so the perfect window never ends wider than the hit window.
        Assert.Equal((0.1f, 2), (zdo.GetFloat("betterrowing_perfect"), zdo.GetInt("betterrowing_protocol")));
        Assert.True(RowingRhythm.TryDecode(zdo.GetByteArray("betterrowing_rhythm"), out RowingRhythm rhythm));
        Assert.Equal((ZNet.LocalPeer, 1L, 1.2f, 0.1f, 0.1f), (rhythm.Owner, rhythm.Revision, rhythm.Period, rhythm.Window, rhythm.Perfect));
        Assert.Contains(ZNet.Outbox, c => c.Target == ZNetView.Everybody && c.Method == "BetterRowing_Rhythm_v1");

        // Changing Period to 2 must, within 2.1 seconds, update the ZDO period and republish the
        // rhythm with revision 2.
        host.Plugin.Period.Value = 2f;
        Engine.Run(2.1);
        Assert.Equal(2f, zdo.GetFloat("betterrowing_period"));
        Assert.True(RowingRhythm.TryDecode(zdo.GetByteArray("betterrowing_rhythm"), out rhythm));
        Assert.Equal((2L, 2f), (rhythm.Revision, rhythm.Period));
    }
}
