/*
 * Tests for the development preview (F8) and solo rowing test (F9) modes and for the pure rules
 * that gate them. Both integration tests run in single-player with a player seated on a
 * VikingShip, press the key and check the player's last message. Preview must show the oars
 * without moving the boat or spending stamina, while the solo test must move the boat and spend
 * stamina on a perfect tap; both leave player.Raised empty.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class SoloTests
{
    /// <summary>
    /// Config text that turns both development modes on.
    /// </summary>
    const string Enabled = "[Development]\nEnableSoloPreview = true\nEnableSoloRowingTest = true\n";

    /// <summary>
    /// Holds the key for exactly one frame of Host.Step so it registers as a single press.
    /// </summary>
    static void Key(KeyCode key) { Input.Press(key); Engine.Frame(Host.Step); Input.Release(key); }

    [Fact]
    public void PreviewPlaysStrokeVisualsWithoutThrustOrStamina()
    {
        using Host host = new Host(Enabled);
        ZNet.IsSinglePlayer = true;
        var (ship, player) = host.Seated("VikingShip", 0);
        Engine.Run(0.5);
        Key(KeyCode.F8);
        Engine.Run(1.5);
        Assert.StartsWith("Rowing preview on", player.Messages.Last().text);
        // The original oar mesh must be present while the preview runs.
        Assert.Contains(ship.GetComponentsInChildren<MeshFilter>(), f => f.name == "BetterRowing_OriginalOar");
        Assert.Equal(0f, ship.GetSpeed(), 3);
        Assert.Equal(player.m_maxStamina, player.GetStamina());
        Assert.Empty(player.Raised);
    }

    [Fact]
    public void SoloTestStrokeMovesTheBoatAndSpendsStaminaWithoutXp()
    {
        using Host host = new Host(Enabled);
        ZNet.IsSinglePlayer = true;
        var (ship, player) = host.Seated("VikingShip", 0);
        Engine.Run(0.5);
        Key(KeyCode.F9);
        Assert.StartsWith("Solo rowing test ON", player.Messages.Last().text);
        RowingRhythm rhythm = Host.Rhythm(ship);
        // Taps on the next beat after the current clock, which must grade as Perfect.
        Host.Tap(rhythm.At(rhythm.Beat(Engine.Clock) + 1));
        Assert.Equal("<color=#FFD166>Perfect</color>", player.Messages.Last().text);
        Engine.Run(0.5);
        Assert.True(ship.GetSpeed() > 0.1f);
        // A perfect stroke must cost more than 5 stamina and give the boat speed above 0.1.
        Assert.True(player.GetStamina() < player.m_maxStamina - 5);
        Assert.Empty(player.Raised);
    }

    [Fact]
    public void PreviewAndSoloTestRules()
    {
        // Allowed needs the first five flags true and the sixth false; flipping any one refuses.
        Assert.True(RowingPreviewRules.Allowed(true, true, true, true, true, false));
        Assert.False(RowingPreviewRules.Allowed(false, true, true, true, true, false) || RowingPreviewRules.Allowed(true, false, true, true, true, false)
            || RowingPreviewRules.Allowed(true, true, false, true, true, false) || RowingPreviewRules.Allowed(true, true, true, false, true, false)
            || RowingPreviewRules.Allowed(true, true, true, true, false, false) || RowingPreviewRules.Allowed(true, true, true, true, true, true));
        RowingRhythm rhythm = new RowingRhythm { Owner = 1, Revision = 1, Epoch = 10, Period = 2, Window = 0.22f, Perfect = 0.08f };
        // With epoch 10 the preview begins at 10.15: before it there is no sample, at it beat 0
        // with phase 0.
        Assert.False(RowingPreviewRules.Sample(rhythm, 10.1, out _, out _));
        Assert.True(RowingPreviewRules.Sample(rhythm, 10.15, out long beat, out float phase));
        Assert.Equal(0L, beat);
        Assert.Equal(0f, phase, 4);
        // 13.15 is 3 after the start, so with period 2 it is beat 1 at phase 0.5.
        Assert.True(RowingPreviewRules.Sample(rhythm, 13.15, out beat, out phase));
        Assert.Equal(1L, beat);
        Assert.Equal(0.5f, phase, 4);
        // A default rhythm is refused.
        Assert.False(RowingPreviewRules.Sample(default, 13, out _, out _));

        Assert.True(RowingSoloTestRules.Allowed(true, true, true, true, true, false, true, true, true));
        // Flips each of the nine flags in turn; every single flip must refuse, so each flag is
        // needed with the value shown.
        for (int i = 0; i < 9; i++)
        {
            bool[] a = { true, true, true, true, true, false, true, true, true };
            a[i] = !a[i];
            Assert.False(RowingSoloTestRules.Allowed(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8]));
        }
    }
}
