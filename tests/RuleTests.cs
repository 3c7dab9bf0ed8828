/*
 * Unit tests for the pure rules behind the shared rhythm, crew strokes, the crew and visual wire
 * formats, seat support and beat math, each driven with hand-picked numbers. Most cases use the
 * Rhythm fixture, whose beats fall at 10 + 2n. The rhythm, crew and visual state classes are
 * checked for the same gate: a message is taken only from the observed owner and only when its
 * revision is above the last accepted one, and that holds even after the owner changes.
 */
using System;
using System.Linq;
using Xunit;

namespace BetterRowing.Tests;

/// <summary>The rules the crew strokes and the shared state rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Owner 1, revision 3, epoch 10, period 2, hit window 0.22, perfect window 0.08: beat n is at
    /// 10 + 2n, so beat 2 is at 14.
    /// </summary>
    static readonly RowingRhythm Rhythm = new RowingRhythm { Owner = 1, Revision = 3, Epoch = 10, Period = 2, Window = 0.22f, Perfect = 0.08f };

    [Fact]
    public void RhythmBoundsWireAndTiming()
    {
        Assert.True(Rhythm.Valid);
        // Valid refuses a perfect window wider than the hit window, a period of 0.79 and owner 0.
        RowingRhythm bad = Rhythm; bad.Perfect = 0.3f; Assert.False(bad.Valid);
        bad = Rhythm; bad.Period = 0.79f; Assert.False(bad.Valid);
        bad = Rhythm; bad.Owner = 0; Assert.False(bad.Valid);
        byte[] bytes = Rhythm.Encode();
        Assert.True(RowingRhythm.TryDecode(bytes, out RowingRhythm back));
        Assert.Equal(Rhythm, back);
        // A byte short, or a leading byte changed to 2, must make TryDecode fail rather than yield
        // a partial rhythm.
        Assert.False(RowingRhythm.TryDecode(bytes.Take(39).ToArray(), out _));
        byte[] version = (byte[])bytes.Clone(); version[0] = 2;
        Assert.False(RowingRhythm.TryDecode(version, out _));
        Assert.Throws<ArgumentException>(() => bad.Encode());
        // 14.9 is 0.45 of a period past beat 2 at 14, so it still counts as beat 2.
        Assert.Equal(2, Rhythm.Beat(14.9));
        // 14.05 is 0.05 from beat 2, inside the 0.08 perfect window; 14.3 is 0.3 away, beyond the
        // 0.22 hit window; 9 lies before the epoch.
        Assert.Equal(1f, Rhythm.Quality(14.05));
        Assert.Equal(0f, Rhythm.Quality(14.3));
        Assert.Equal(0f, Rhythm.Quality(9));
        // Submitting may start one hit window (0.22) before the epoch: 9.8 is after 9.78, 9.7 is
        // before it.
        Assert.True(Rhythm.CanSubmit(9.8) && !Rhythm.CanSubmit(9.7));
        // Fresh accepts a second time 0.6 below or 0.1 above the first, but not 0.7 below or 0.2
        // above.
        Assert.True(Rhythm.Fresh(5, 4.4) && Rhythm.Fresh(5, 5.1));
        Assert.False(Rhythm.Fresh(5, 4.3) || Rhythm.Fresh(5, 5.2));
    }

    [Fact]
    public void RhythmStateTakesOnlyTheOwnersRisingRevisions()
    {
        RowingRhythmState state = new RowingRhythmState();
        state.ObserveOwner(1);
        // Only owner 1 may set the rhythm, and the same revision is refused a second time.
        Assert.False(state.Accept(Rhythm, 2));
        Assert.True(state.Accept(Rhythm, 1));
        Assert.False(state.Accept(Rhythm, 1));
        state.ObserveOwner(2);
        // Observing a new owner clears Current, yet revision 3 from owner 2 is still refused;
        // revision 4 is needed.
        Assert.False(state.Current.Valid);
        RowingRhythm next = Rhythm; next.Owner = 2;
        Assert.False(state.Accept(next, 2));
        next.Revision = 4;
        Assert.True(state.Accept(next, 2));
    }

    [Fact]
    public void StrokeRules()
    {
        Assert.True(RowingStrokeRules.Active(false, true, false, true, true));
        Assert.False(RowingStrokeRules.Active(false, true, true, true, true));
        Assert.True(RowingStrokeRules.Active(false, false, true, true, true, false, true));
        Assert.False(RowingStrokeRules.Active(false, true, false, true, true, true));
        Assert.False(RowingStrokeRules.Active(false, true, false, false, true) || RowingStrokeRules.Active(false, true, false, true, false));
        // Direction takes the first argument's sign, counting 0 as positive, and the bool flips
        // it: 0 gives 1, -1 gives -1, and true reverses both.
        Assert.Equal((1, -1, -1, 1), (RowingStrokeRules.Direction(0, false), RowingStrokeRules.Direction(1, true), RowingStrokeRules.Direction(-1, false), RowingStrokeRules.Direction(-1, true)));

        // Wraps TryAttempt with the fixture rhythm; the last two inputs are the rhythm revision
        // and beat already scored.
        bool Try(long revision, double sent, double now, int mode, long lastRhythm, long lastBeat, out long beat, out float quality) =>
            RowingStrokeRules.TryAttempt(Rhythm, revision, sent, now, mode, lastRhythm, lastBeat, out beat, out quality);
        Assert.True(Try(3, 14.1, 14.2, 2, 0, -1, out long b, out float q));
        // A tap at 14.1 is 0.1 from beat 2, 0.02 past the perfect edge; the expected 0.93 fits
        // quality falling linearly from 1 at 0.08 to 0.5 at 0.22 (1 - 0.5 × 0.02 / 0.14).
        Assert.Equal((2L, 0.93f), (b, MathF.Round(q, 2)));
        // Refused: a stale revision 2, a stroke sent at 14.1 but handled at 15, and beat 2 already
        // scored under revision 3; beat 2 under revision 2 is still allowed.
        Assert.False(Try(2, 14.1, 14.2, 2, 0, -1, out _, out _));
        Assert.False(Try(3, 14.1, 15, 2, 0, -1, out _, out _));
        Assert.False(Try(3, 14.1, 14.2, 2, 3, 2, out _, out _));
        Assert.True(Try(3, 14.1, 14.2, 2, 2, 2, out _, out _));
        // Under mode 3 the in-window tap at 14.1 is refused while 14.5, outside the window, is
        // taken with quality 0; mode 1 refuses the tap that mode 2 takes.
        Assert.False(Try(3, 14.1, 14.2, 3, 0, -1, out _, out _));
        Assert.True(Try(3, 14.5, 14.6, 3, 0, -1, out _, out q) && q == 0);
        Assert.False(Try(3, 14.1, 14.2, 1, 0, -1, out _, out _));

        // The expected power is written as its chain of factors so a change to any one of them
        // shows in the test.
        Assert.Equal(0.65f * 1.75f * 1f * 2f * 4f / 3f * 1.1f, RowingStrokeRules.Power(0.65f, 1, 1, 2, 2, 1), 4);
        Assert.True(RowingStrokeRules.Power(0.65f, 0, 1, 1, 1, -1) < 0);
        // Yaw has the opposite sign of the first argument, scaled to 0.18, and is zero for 0.
        Assert.Equal((-0.18f, 0.18f, 0f), (RowingStrokeRules.Yaw(1, 1, 0.18f), RowingStrokeRules.Yaw(-1, 1, 0.18f), RowingStrokeRules.Yaw(0, 1, 0.18f)));
    }

    [Fact]
    public void PerfectComboGrowsResetsRefusesDuplicatesAndExpires()
    {
        RowingPerfectCombo combo = new RowingPerfectCombo();
        // Eight perfect beats in a row leave Count at 6, which Multiplier turns into 1.5.
        for (long beat = 0; beat < 8; beat++) Assert.True(combo.Attempt(3, 1, beat, 1));
        Assert.Equal(6, combo.Count);
        Assert.Equal(1.5f, RowingPerfectCombo.Multiplier(combo.Count));
        // A repeated beat and a lower first argument are refused.
        Assert.False(combo.Attempt(3, 1, 7, 1));
        Assert.False(combo.Attempt(2, 1, 9, 1));
        // Beat 8 was skipped, so beat 9 starts the chain again at 1.
        Assert.True(combo.Attempt(3, 1, 9, 1));
        Assert.Equal(1, combo.Count);
        // Quality 0.9 is not perfect and drops the chain to 0.
        Assert.True(combo.Attempt(3, 1, 10, 0.9f));
        Assert.Equal(0, combo.Count);
        // Changing the second argument between beats 11 and 12 restarts the chain at 1.
        Assert.True(combo.Attempt(3, 1, 11, 1) && combo.Attempt(3, 2, 12, 1));
        Assert.Equal(1, combo.Count);
        // With beat 12 last scored, the chain survives 0.8 past beat 13 and expires by 0.9 past
        // it.
        Assert.False(combo.Expire(Rhythm, Rhythm.At(13) + 0.8));
        Assert.True(combo.Expire(Rhythm, Rhythm.At(13) + 0.9));
        Assert.Equal(0, combo.Count);
    }

    [Fact]
    public void CrewProgression()
    {
        // The base 0.25 is scaled by 1.5 at quality 1 and only by the quality at 0.9, though the
        // last argument is 6 in both; a second argument of 0.15 or a true third argument gives
        // nothing.
        Assert.Equal(0.25f * 1.5f, RowingProgression.Crew(1, 2, false, 6), 5);
        Assert.Equal(0.25f * 0.9f, RowingProgression.Crew(0.9f, 2, false, 6), 5);
        Assert.Equal(0f, RowingProgression.Crew(1, 0.15f));
        Assert.Equal(0f, RowingProgression.Crew(1, 2, true, 6));
    }

    /// <summary>
    /// Frame from owner 1, revision 4, rhythm 3, sent at 20; every Row scores beat 4 at quality 1
    /// with a chain of 2.
    /// </summary>
    static RowingCrewFrame Frame(params RowingCrewRow[] rows) => new RowingCrewFrame { Owner = 1, Revision = 4, Rhythm = 3, Sent = 20, Active = true, Rows = rows };
    static RowingCrewRow Row(long player, int seat, string name = "Rower") => new RowingCrewRow { Player = player, Seat = seat, Name = name, Beat = 4, Quality = 1, Offset = 0.01f, Direction = 1, PerfectChain = 2 };

    [Fact]
    public void CrewWireValidatesRoundTripsAndRefusesBadBytes()
    {
        RowingCrewFrame frame = Frame(Row(1, 0), Row(2, 1, "Ásgeir"));
        byte[] bytes = RowingCrewWire.Encode(frame);
        Assert.True(RowingCrewWire.TryDecode(bytes, out RowingCrewFrame back));
        // The non-ASCII name "Ásgeir" must survive the round trip unchanged.
        Assert.Equal(frame.Rows.Select(r => (r.Player, r.Name, r.PerfectChain)), back.Rows.Select(r => (r.Player, r.Name, r.PerfectChain)));
        // A missing or extra trailing byte makes decoding fail.
        Assert.False(RowingCrewWire.TryDecode(bytes.Take(bytes.Length - 1).ToArray(), out _));
        Assert.False(RowingCrewWire.TryDecode(bytes.Concat(new byte[1]).ToArray(), out _));
        // Valid refuses 33 rows, a newline in a name, the same player twice and an unscored beat
        // of -1; Encode throws on an empty name.
        Assert.False(RowingCrewWire.Valid(Frame(Enumerable.Range(1, 33).Select(i => Row(i, i)).ToArray())));
        Assert.False(RowingCrewWire.Valid(Frame(Row(1, 0, "bad\nname"))));
        Assert.False(RowingCrewWire.Valid(Frame(Row(1, 0), Row(1, 1))));
        RowingCrewRow unscored = Row(1, 0); unscored.Beat = -1;
        Assert.False(RowingCrewWire.Valid(Frame(unscored)));
        Assert.Throws<ArgumentException>(() => RowingCrewWire.Encode(Frame(Row(1, 0, ""))));
    }

    [Fact]
    public void CrewStateAndRules()
    {
        RowingCrewState state = new RowingCrewState();
        state.ObserveOwner(1);
        // The crew frame state keeps the same owner and revision gate as the rhythm state.
        Assert.False(state.Accept(Frame(), 2));
        Assert.True(state.Accept(Frame(), 1));
        Assert.False(state.Accept(Frame(), 1));

        RowingRhythm rhythm = Rhythm;
        // Sent at 20, the frame counts as fresh at 22.4 and stale at 22.6.
        Assert.True(RowingCrewRules.Fresh(Frame(), rhythm, 22.4) && !RowingCrewRules.Fresh(Frame(), rhythm, 22.6));
        Assert.True(RowingCrewRules.HearBeat(false, 1, null, rhythm, 20));
        // With a frame present, a frame that already lists local player 1 silences the beat, while
        // one listing only player 2 does not.
        Assert.False(RowingCrewRules.HearBeat(true, 1, Frame(Row(1, 0)), rhythm, 20));
        Assert.True(RowingCrewRules.HearBeat(true, 1, Frame(Row(2, 0)), rhythm, 20));
        Assert.True(RowingCrewRules.Coordinates(4, 3, 1, 4, 3, 1, 0.8f, 0.1, 1));
        // Flipping one direction or dropping the 0.8 to 0.7 breaks coordination.
        Assert.False(RowingCrewRules.Coordinates(4, 3, 1, 4, 3, -1, 0.8f, 0.1, 1) || RowingCrewRules.Coordinates(4, 3, 1, 4, 3, 1, 0.7f, 0.1, 1));
        // BonusPercent gives 0 for one rower, 10 for two and stops at 30.
        Assert.Equal((0, 10, 30), (RowingCrewRules.BonusPercent(1), RowingCrewRules.BonusPercent(2), RowingCrewRules.BonusPercent(9)));
        // SafeName strips control characters, falls back to "Rower" when nothing is left, and cuts
        // names to 32 characters.
        Assert.Equal(("Rower", "abc"), (RowingCrewRules.SafeName("\n"), RowingCrewRules.SafeName("a\tbc")));
        Assert.Equal(32, RowingCrewRules.SafeName(new string('x', 40)).Length);
        // The chained row earns the XP note on its own beat 4 but shows plain "Perfect" at beat 6.
        Assert.Equal("Perfect 1.1× XP", RowingCrewRules.GradeLabel(Row(1, 0), rhythm, rhythm.At(4)));
        Assert.Equal("Perfect", RowingCrewRules.GradeLabel(Row(1, 0), rhythm, rhythm.At(6)));
    }

    /// <summary>
    /// Started is 0.15 after Issued, which Valid accepts; the seat is a path under "interactive/".
    /// </summary>
    static RowingVisualMessage Visual(long revision, long owner = 1) => new RowingVisualMessage
    { Owner = owner, Revision = revision, Player = 5, Seat = "interactive/sit_box (1)/attachpoint", Side = -1, Direction = 1, Issued = 10, Started = 10.15, Duration = 1.2f };

    [Fact]
    public void VisualWireTimelineAndClock()
    {
        byte[] bytes = RowingVisualWire.Encode(Visual(2));
        Assert.True(RowingVisualWire.TryDecode(bytes, out RowingVisualMessage back));
        Assert.Equal(Visual(2).Seat, back.Seat);
        Assert.False(RowingVisualWire.TryDecode(bytes.Concat(new byte[1]).ToArray(), out _));
        RowingVisualMessage early = Visual(2); early.Started = 10.1;
        // Valid refuses a start only 0.1 after issue, and a seat path containing "..".
        Assert.False(RowingVisualWire.Valid(early));
        RowingVisualMessage escape = Visual(2); escape.Seat = "interactive/../x";
        Assert.False(RowingVisualWire.Valid(escape));

        RowingVisualTimeline timeline = new RowingVisualTimeline(Visual(1).Seat);
        // Accept takes the message only for the matching owner, and only once per revision.
        Assert.False(timeline.Accept(Visual(2), 2, 1));
        Assert.True(timeline.Accept(Visual(2), 1, 1));
        Assert.False(timeline.Accept(Visual(2), 1, 1));
        // 10.1 is before the start at 10.15; 10.75 is 0.6 in, half of the 1.2 duration.
        Assert.False(timeline.Sample(10.1, out _));
        Assert.True(timeline.Sample(10.75, out float phase) && Math.Abs(phase - 0.5f) < 0.001f);
        // Sampling an earlier time after 10.75 still reports 0.5, so the phase never moves
        // backwards.
        Assert.True(timeline.Sample(10.5, out phase) && Math.Abs(phase - 0.5f) < 0.001f);
        // 11.4 is past the end at 11.35.
        Assert.False(timeline.Sample(11.4, out _));
        Assert.False(timeline.Accept(Visual(2, 2), 2, 2));
        Assert.True(timeline.Accept(Visual(3, 2), 2, 2));

        RowingVisualClock clock = new RowingVisualClock();
        clock.SetOwner(1, true);
        // When the local peer owns the clock, owner time is local time; for a remote owner it is
        // NaN until a reply arrives.
        Assert.Equal(5.0, clock.Now(5));
        clock.SetOwner(2, false);
        Assert.True(double.IsNaN(clock.Now(5)));
        long nonce = clock.Request(10);
        // Replies with the wrong nonce or from a peer other than owner 2 are ignored.
        Assert.False(clock.Reply(2, nonce + 1, 100, 10.2));
        Assert.False(clock.Reply(3, nonce, 100, 10.2));
        Assert.True(clock.Reply(2, nonce, 100, 10.2));
        // The request left at 10 and the reply came at 10.2, so owner time 100 is mapped to the
        // midpoint 10.1.
        Assert.Equal(100.0, clock.Now(10.1), 6);
        nonce = clock.Request(20);
        // A 2.5-second round trip is refused.
        Assert.False(clock.Reply(2, nonce, 200, 22.5));
    }

    [Fact]
    public void SeatSupportAndBeatMath()
    {
        // VikingShip refuses seat 4 and allows seat 5, the Ashlands ship allows seat 8 but not 9,
        // and the Karve allows seat 4.
        Assert.False(RowingSeatSupport.CrewSeatAllowed("VikingShip", "interactive/sit_box (4)/attachpoint"));
        Assert.True(RowingSeatSupport.CrewSeatAllowed("VikingShip", "interactive/sit_box (5)/attachpoint"));
        Assert.True(RowingSeatSupport.CrewSeatAllowed("VikingShip_Ashlands", "interactive/sit_box (8)/attachpoint"));
        Assert.False(RowingSeatSupport.CrewSeatAllowed("VikingShip_Ashlands", "interactive/sit_box (9)/attachpoint"));
        Assert.True(RowingSeatSupport.CrewSeatAllowed("Karve", "interactive/sit_box (4)/attachpoint"));

        // Beat rounds to the nearest beat: 3.1/2 = 1.55 gives 2, 2.9/2 = 1.45 gives 1, -1.1/2 =
        // -0.55 gives -1.
        Assert.Equal((2L, 1L, -1L), (RowingMath.Beat(3.1, 2), RowingMath.Beat(2.9, 2), RowingMath.Beat(-1.1, 2)));
        // 4.2 is 0.2 from beat 4, halfway between the perfect edge 0.1 and the hit edge 0.3,
        // giving 0.75.
        Assert.Equal(0.75f, RowingMath.Quality(4.2, 2, 0.3f, 0.1f), 4);
        Assert.Equal((1f, 0f), (RowingMath.Quality(3.95, 2, 0.3f, 0.1f), RowingMath.Quality(4.31, 2, 0.3f, 0.1f)));
        // TeamBonus is 1 for none or one, 1.2 for three and stops at 1.3.
        Assert.Equal((1f, 1f, 1.2f, 1.3f), (RowingMath.TeamBonus(0), RowingMath.TeamBonus(1), RowingMath.TeamBonus(3), RowingMath.TeamBonus(8)));
        Assert.Equal((0, -1, 1), (RowingMath.Side(0.2f), RowingMath.Side(-0.3f), RowingMath.Side(1)));
        // Pulse falls linearly from 2 at time 0 to 0 at the second argument and is 0 before the
        // start.
        Assert.Equal((2f, 1f, 0f, 0f), (RowingMath.Pulse(0, 1), RowingMath.Pulse(0.5, 1), RowingMath.Pulse(1, 1), RowingMath.Pulse(-0.1, 1)));
    }
}
