/*
 * Covers the crew HUD and the rowing drum: drawing and hiding of the panel, its layout maths, drum
 * cue strength around beats, beat planning and RowingBeatAudio scheduling, and the synthesized
 * drum buffers. The integration tests record GUI calls, or AudioSources with a scheduled start
 * after every frame; the rest call static helpers with a fixed rhythm whose beats fall every 2 s
 * from time 10. One test swaps a private static sample array by reflection and restores it in a
 * finally block.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class HudDrumTests
{
    [Fact]
    public void CrewPanelDrawsRowersAndGradesAndHidesUnderTheLargeMap()
    {
        using Host host = new Host();
        var (ship, _) = host.Seated("VikingShip", 0);
        Engine.Frame();
        RowingRhythm rhythm = Host.Rhythm(ship);
        // A tap on beat 0, then 0.3 s more, gives the panel a Perfect grade to draw.
        Host.Tap(rhythm.At(0));
        Host.RunUntil(rhythm.At(0) + 0.3);
        List<GUIRecord> labels = GUI.Records.Where(r => r.Text != null).ToList();
        Assert.Contains(labels, l => l.Text == "Crew rhythm");
        Assert.Contains(labels, l => l.Text == "1 rower");
        Assert.Contains(labels, l => l.Text == "You");
        Assert.Contains(labels, l => l.Text.StartsWith("Perfect") && l.Color.Equals(RowingCrewHud.PerfectColor));
        // Opening the large map must leave the next frame with no GUI records at all.
        Minimap.instance.m_mode = Minimap.MapMode.Large;
        Engine.Frame();
        Assert.Empty(GUI.Records);
    }

    /// <summary>
    /// Collects each distinct clip and scheduled start pair once, so a source seen over many frames
    /// counts as one hit.
    /// </summary>
    static List<(string clip, double start)> Hits(Host host, bool helm, double seconds)
    {
        var hits = new List<(string, double)>();
        if (helm) host.AtHelm("VikingShip", Ship.Speed.Slow); else host.Seated("VikingShip", 0);
        Engine.FrameEnded += () =>
        {
            foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (!double.IsNaN(source.ScheduledStart) && !hits.Contains((source.clip.name, source.ScheduledStart))) hits.Add((source.clip.name, source.ScheduledStart));
        };
        Engine.Run(seconds);
        return hits;
    }

    [Fact]
    public void OneAlternatingDrumHitIsScheduledPerBeatButNotForAHelmsmanAlone()
    {
        using (Host host = new Host())
        {
            var hits = Hits(host, false, 4.2);
            // A seated rower hears beats at 1.0, 2.2 and 3.4, 1.2 s apart, on clips that alternate
            // 0, 1, 0; a helmsman alone hears none.
            Assert.Equal(new[] { 1.0, 2.2, 3.4 }, hits.Select(h => System.Math.Round(h.start, 3)));
            Assert.Equal(new[] { "Better Rowing acoustic drum 0", "Better Rowing acoustic drum 1", "Better Rowing acoustic drum 0" }, hits.Select(h => h.clip));
        }
        using (Host host = new Host())
            Assert.Empty(Hits(host, true, 4.5));
    }

    [Fact]
    public void PanelLayout()
    {
        // The panel sits below the map: x = 1650 + 6, y = 20 + 280 + 10 = 310, width 244, and
        // height 80 plus 24 per row, counting at least one row and at most eight. A 400-high
        // screen clips the height to 400 - 310 - 12 = 78, a 300-high screen leaves 0, and a narrow
        // 200-wide screen gives x 12 and width 176.
        Rect map = new Rect(1650, 20, 250, 280);
        Assert.Equal(new Rect(1656, 310, 244, 80 + 3 * 24), RowingCrewHud.Layout(map, 1920, 1080, 3));
        Assert.Equal(80 + 24, RowingCrewHud.Layout(map, 1920, 1080, 0).height);
        Assert.Equal(80 + 8 * 24, RowingCrewHud.Layout(map, 1920, 1080, 12).height);
        Assert.Equal(400 - 310 - 12, RowingCrewHud.Layout(map, 1920, 400, 8).height);
        Assert.Equal(0, RowingCrewHud.Layout(map, 1920, 300, 8).height);
        Rect narrow = RowingCrewHud.Layout(new Rect(0, 0, 100, 100), 200, 1080, 1);
        Assert.Equal((12f, 176f), (narrow.x, narrow.width));
    }

    static readonly RowingRhythm Rhythm = new RowingRhythm { Owner = 1, Revision = 3, Epoch = 10, Period = 2, Window = 0.22f, Perfect = 0.08f };

    [Fact]
    public void DrumCueStrikeAndLift()
    {
        // Strike is 1 on the beat at 12, 0.5 at 0.11 s after it, 0 by 0.3 s after and 0.1 s
        // before, and 0 before the epoch.
        Assert.Equal((1f, 0.5f, 0f, 0f), (RowingDrumCue.Strike(Rhythm, 12), RowingDrumCue.Strike(Rhythm, 12.11), RowingDrumCue.Strike(Rhythm, 12.3), RowingDrumCue.Strike(Rhythm, 11.9)));
        Assert.Equal(0f, RowingDrumCue.Strike(Rhythm, 9.9));
        // Lift rises before the beat: 0.35 at 0.8 s before, 1 at 0.16 s before, 0.5 at 0.08 s
        // before, 0 on the beat, and back to 0.35 at 0.18 s after.
        Assert.Equal((0.35f, 1f, 0.5f, 0f), (RowingDrumCue.Lift(Rhythm, 11.2), RowingDrumCue.Lift(Rhythm, 11.84), RowingDrumCue.Lift(Rhythm, 11.92), RowingDrumCue.Lift(Rhythm, 12)));
        Assert.Equal(0.35f, RowingDrumCue.Lift(Rhythm, 12.18), 4);
    }

    [Fact]
    public void BeatPlannerLeadLookAheadAndRevisions()
    {
        RowingBeatPlanner planner = new RowingBeatPlanner();
        // At 11.6 beat 1 (time 12) is not yet planned; at 11.7 it is, on the DSP clock at 100 +
        // (12 - 11.7) = 100.3.
        Assert.False(planner.Next(Rhythm, 11.6, 100, out _, out _));
        Assert.True(planner.Next(Rhythm, 11.7, 100, out long beat, out double target));
        Assert.Equal((1L, 100.3), (beat, System.Math.Round(target, 6)));
        // A beat already planned is not planned again, but a new revision plans it again; a fresh
        // planner at 11.95 is too close to the beat.
        Assert.False(planner.Next(Rhythm, 11.75, 100, out _, out _));
        RowingRhythm next = Rhythm; next.Revision = 4;
        Assert.True(planner.Next(next, 11.7, 100, out beat, out _));
        Assert.Equal(1L, beat);
        Assert.False(new RowingBeatPlanner().Next(Rhythm, 11.95, 100, out _, out _));
    }

    [Fact]
    public void DrumPatternCutsFadesAndTimesPickups()
    {
        float[] hit = RowingDrumPattern.Hit(0.8f);
        // The hit runs floor((0.8 - 0.38) × 48000) × 2 samples, ends on a zero pair, is capped at
        // 48000, and throws above a period of 3.
        Assert.Equal((int)System.Math.Floor((0.8 - 0.38) * 48000) * 2, hit.Length);
        Assert.Equal((0f, 0f), (hit[^2], hit[^1]));
        Assert.Equal(48000, RowingDrumPattern.Hit(3f).Length);
        // Pickups start at a period of 1.6; at 2 they span 24000 × 2 plus 0.25 s × 48000 × 2
        // samples and lead by 1.0 s.
        Assert.False(RowingDrumPattern.HasPickups(1.5f));
        Assert.True(RowingDrumPattern.HasPickups(1.6f) && RowingDrumPattern.HasPickups(3f));
        Assert.Empty(RowingDrumPattern.Pickups(1.2f));
        Assert.Equal(24000 * 2 + (int)System.Math.Round(0.25 * 48000) * 2, RowingDrumPattern.Pickups(2f).Length);
        Assert.Equal(1.0, RowingDrumPattern.PickupLead(2f, 0.22f), 9);
        Assert.Equal(0.0, RowingDrumPattern.PickupLead(1.2f, 0.22f));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => RowingDrumPattern.Hit(3.1f));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => RowingDrumPattern.Pickups(2f, 0.4f));
        // Pickup files of different lengths: the second, 24000 samples in, is neither overrun nor cut.
        var quiet = (System.Lazy<float[][]>)typeof(RowingDrumPattern)
            .GetField("Quiet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        float[] saved = quiet.Value[1];
        try
        {
            quiet.Value[1] = Enumerable.Repeat(0.5f, 10000).ToArray();
            // A 10000-sample second file keeps the length at 48000; a 60000-sample one, starting
            // 24000 samples in, extends it to 84000 and ends on its own last sample.
            Assert.Equal(48000, RowingDrumPattern.Pickups(2f, 0.22f, 0, false).Length);
            quiet.Value[1] = Enumerable.Repeat(0.5f, 60000).ToArray();
            float[] longer = RowingDrumPattern.Pickups(2f, 0.22f, 0, false);
            Assert.Equal((84000, 0.5f), (longer.Length, longer[^1]));
        }
        finally { quiet.Value[1] = saved; }
    }

    [Fact]
    public void BeatAudioCancelsOnNewRevisionOrClockGoingBackAndReschedulesOnDrift()
    {
        // There is no Host here, so the engine is reset directly.
        Engine.Reset();
        using RowingBeatAudio audio = new RowingBeatAudio();
        audio.Tick(Rhythm, 11.7, 100, true, 1);
        Assert.Equal((1, 100.3), (audio.ScheduledCount, System.Math.Round(audio.ScheduledDsp, 6)));
        // The clock drifts by 0.1 s, so the beat is moved to 100.1 + (12 - 11.75) = 100.35.
        audio.Tick(Rhythm, 11.75, 100.1, true, 1);
        Assert.Equal(100.35, audio.ScheduledDsp, 6);
        RowingRhythm next = Rhythm; next.Revision = 4;
        // A new revision cancels the pending hit, a DSP clock running back from 100.2 to 100.1
        // cancels another, and passing false leaves nothing pending.
        audio.Tick(next, 11.8, 100.2, true, 1);
        Assert.Equal(1, audio.CancelledCount);
        audio.Tick(next, 11.8, 100.1, true, 1);
        Assert.Equal(2, audio.CancelledCount);
        audio.Tick(next, 11.8, 100.1, false, 1);
        Assert.False(audio.Pending);
    }
}
