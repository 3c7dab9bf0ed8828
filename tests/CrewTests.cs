/*
 * Drives crew rowing through a simulated host: a seated local rower tapping Shift against the
 * ship's rhythm, stroke RPCs from other peers, a client taking its clock, rhythm and crew data
 * from the ship's owner, and the controls of a seated player. Each test builds a fresh Host, seats
 * a player, steps Engine frames, then reads the outcome from the ship's RowingShip component, its
 * ZDO or the ZNet outbox.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class CrewTests
{
    /// <summary>
    /// Builds an input RPC payload for player, seat and stroke time, with mode 2 in the slot where
    /// HelmTests' Packet writes its mode; the write order must match what the RPC reads.
    /// </summary>
    static ZPackage Stroke(long player, int seat, RowingRhythm rhythm, double time)
    {
        ZPackage p = new ZPackage();
        p.Write(player); p.Write(2); p.Write(ZNet.instance.GetTimeSeconds()); p.Write(0f); p.Write(seat); p.Write(false); p.Write(rhythm.Revision); p.Write(time);
        return p;
    }

    [Fact]
    public void SeatedRowerIsGradedChargedAndPushesTheBoat()
    {
        using Host host = new Host();
        var (ship, player) = host.Seated("VikingShip", 0);
        Engine.Frame();
        RowingShip rowing = ship.GetComponent<RowingShip>();
        RowingRhythm rhythm = Host.Rhythm(ship);
        string[] grades = new string[3]; float[] spent = new float[3];
        // Taps exactly on the beat, 0.15 s late and 0.4 s late, which the asserts below expect to
        // grade as PERFECT, GOOD and MISS.
        double[] offsets = { 0, 0.15, 0.4 };
        for (int beat = 0; beat < 3; beat++)
        {
            // Stops one frame short of the tap, so Tap's own RunUntil does nothing and the stamina
            // read around it covers only the frame with the key down.
            Host.RunUntil(rhythm.At(beat) + offsets[beat] - Host.Step);
            float before = player.GetStamina();
            Host.Tap(rhythm.At(beat) + offsets[beat]);
            spent[beat] = before - player.GetStamina();
            // Runs 0.2 s more so that the grade shows up in the crew frame before it is read.
            Host.RunUntil(Engine.Clock + 0.2);
            grades[beat] = RowingCrewRules.Grade(rowing.CrewFrame.Rows.Single(r => r.Player == 1));
            if (beat == 0) Assert.True(ship.GetSpeed() > 0.1f);
        }
        Assert.Equal(new[] { "PERFECT", "GOOD", "MISS" }, grades);
        // Rounded to one decimal, both graded strokes cost 6.5 stamina and the miss costs 1.6.
        Assert.Equal(new[] { 6.5f, 6.5f, 1.6f }, spent.Select(s => MathF.Round(s, 1)));
        // A single rower on seat 0 leaves the hull turning with positive yaw.
        Assert.True(ship.GetComponent<Rigidbody>().angularVelocity.y > 0);
    }

    [Fact]
    public void RemoteStrokeCountsOnlyFromThePeerOwningThatPlayer()
    {
        using Host host = new Host();
        var (ship, _) = host.Seated("VikingShip", 0);
        Player remote = Prefabs.Player(3, "Remote", 3, Vector3.zero);
        remote.Sit(ship.GetComponentsInChildren<Chair>(true)[1]);
        ZNetView view = ship.GetComponent<ZNetView>();
        Engine.Frame();
        RowingRhythm rhythm = Host.Rhythm(ship);
        Host.RunUntil(rhythm.At(1));
        // The per-player key defaults to -1, which means no beat has been recorded for player 3.
        long Last() => view.GetZDO().GetLong("betterrowing_lastBeat_3", -1);
        // Peer 99 does not own player 3, so the stroke must leave the key unchanged.
        view.Deliver(99, RowingShip.InputRpc, Stroke(3, 1, rhythm, Engine.Clock));
        Assert.Equal(-1, Last());
        view.Deliver(3, RowingShip.InputRpc, Stroke(3, 1, rhythm, Engine.Clock));
        Assert.Equal(1, Last());
        // The owning peer gets a result RPC back, with 2 as its second argument.
        Assert.Contains(ZNet.Outbox, c => c.Target == 3 && c.Method == "BetterRowing_Result_v1" && (int)c.Args[1] == 2);
    }

    [Fact]
    public void ClientSyncsItsClockAndTakesRhythmAndCrewOnlyFromTheOwner()
    {
        using Host host = new Host();
        var (ship, _) = host.Seated("VikingShip", 0);
        ZNetView view = ship.GetComponent<ZNetView>();
        RowingShip rowing = ship.GetComponent<RowingShip>();
        // Handing ownership to peer 9 turns this instance into a client of that owner.
        view.GetZDO().SetOwner(9);
        Host.RunUntil(0.5);
        ZRpcCall request = ZNet.Outbox.Last(c => c.Method == "BetterRowing_ClockRequest_v2");
        Assert.Equal(9, request.Target);
        RowingRhythm rhythm = new RowingRhythm { Owner = 9, Revision = 5, Epoch = 3, Period = 1.2f, Window = 0.22f, Perfect = 0.08f };
        RowingCrewFrame frame = new RowingCrewFrame { Owner = 9, Revision = 7, Rhythm = 5, Sent = Engine.Clock, Active = true };
        // Peer 8 goes first so that its messages are checked for rejection before the owner's are
        // accepted; in the reverse order the peer 8 asserts would see state already set by peer 9.
        foreach (long peer in new long[] { 8, 9 })
        {
            // Answers the request by echoing its first argument, with 100.0 as the owner's time.
            view.Deliver(peer, "BetterRowing_ClockReply_v2", request.Args[0], 100.0);
            view.Deliver(peer, "BetterRowing_Rhythm_v1", new ZPackage(rhythm.Encode()));
            view.Deliver(peer, "BetterRowing_Crew_v2", new ZPackage(RowingCrewWire.Encode(frame)));
            Assert.Equal(peer == 9, rowing.RhythmReady);
            Assert.Equal(peer == 9, rowing.CrewFrame?.Revision == 7);
        }
        Assert.InRange(rowing.RhythmTime, 99.5, 100.5);
    }

    [Fact]
    public void SeatedControlsRefuseCrouchAndDodgeOnlyWhileShiftIsHeld()
    {
        using Host host = new Host();
        var (_, player) = host.Seated("VikingShip", 0);
        Engine.Frame();
        // Sends the same input each time; standing, the player keeps both crouch and dodge, while
        // seated it loses crouch, and it loses dodge too once Shift is held.
        void Controls() => player.SetControls(Vector3.zero, false, false, false, false, false, true, false, false, true);
        Controls();
        Assert.Equal((false, true), (player.LastCrouch, player.LastDodge));
        Input.Press(KeyCode.LeftShift);
        Controls();
        Assert.Equal((false, false), (player.LastCrouch, player.LastDodge));
        player.Stand();
        Controls();
        Assert.Equal((true, true), (player.LastCrouch, player.LastDodge));
    }
}
