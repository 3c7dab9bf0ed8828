/*
 * Tests the helmsman's Shift boost and the pure helpers behind it: the RowingMath cost, power,
 * direction, thrust and speed caps, the RowingProgression XP rules, RowingWaterGate, and the
 * owner's handling of heartbeat input RPCs. The integration tests hold a ship at Slow speed for a
 * fixed time, with or without Shift and with or without the plug-in, then compare speed, stamina
 * and raised skill XP. Heartbeats are delivered straight to the ship's ZNetView as input RPCs from
 * the local peer.
 */
using System;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class HelmTests
{
    /// <summary>
    /// Each call builds and disposes its own Host, so boosted and native runs start from identical
    /// worlds; XP reads 0 whenever the plug-in is not loaded.
    /// </summary>
    static (float speed, float stamina, float xp) Paddle(bool shift, string boat = "VikingShip", bool load = true, double seconds = 10)
    {
        using Host host = new Host(load: load);
        var (ship, player) = host.AtHelm(boat, Ship.Speed.Slow);
        if (shift) Input.Press(KeyCode.LeftShift);
        Engine.Run(seconds);
        return (ship.GetSpeed(), player.GetStamina(), load && player.Raised.TryGetValue(Plugin.RowingSkill, out float xp) ? xp : 0);
    }

    [Fact]
    public void HoldingShiftAtTheHelmBoostsSpendsStaminaAndPaysXp()
    {
        var boosted = Paddle(shift: true);
        var native = Paddle(shift: false);
        // The boost must beat native paddling by more than 0.3 yet stay at or under 4.5, the
        // VikingShip limit passed to BoatSpeedLimit further down.
        Assert.True(boosted.speed > native.speed + 0.3f, boosted.speed + " vs " + native.speed);
        Assert.True(boosted.speed <= 4.5f);
        // Ten boosted seconds must spend between 40 and 70 of the 100 stamina.
        Assert.InRange(100 - boosted.stamina, 40, 70);
        Assert.True(boosted.xp > 1 && native.xp == 0);
    }

    [Fact]
    public void NativePaddlingStaysUnderTheRaftCapOnlyWithThePlugin()
    {
        // With the plug-in the Raft stays at or under 2.5, its limit below; without it, native
        // paddling passes 3 within 25 s.
        Assert.True(Paddle(shift: false, "Raft", seconds: 25).speed <= 2.5f);
        Assert.True(Paddle(shift: false, "Raft", load: false, seconds: 25).speed > 3f);
    }

    [Fact]
    public void CaptainCostPowerAndDirection()
    {
        // At argument 1 the cost is 60% of 6.5, that is 3.9, and at -2 it keeps the full 6.5.
        Assert.Equal(3.9f, RowingMath.Cost(6.5f, 1), 4);
        Assert.Equal(6.5f, RowingMath.Cost(6.5f, -2));
        Assert.Equal(1.75f, RowingMath.SkillPower(3));
        // Direction is 1 for the first flag and -1 for the second, and 0 whenever either of the
        // last two flags is false.
        Assert.Equal((1, -1, 0, 0), (RowingMath.CaptainDirection(true, false, true, true), RowingMath.CaptainDirection(false, true, true, true),
            RowingMath.CaptainDirection(true, false, false, true), RowingMath.CaptainDirection(true, false, true, false)));
        Assert.Equal(-0.8f * 1.375f, RowingMath.CaptainThrust(0.8f, 0.5f, -1), 4);
        // An out-of-range direction of 2 yields no thrust.
        Assert.Equal(0f, RowingMath.CaptainThrust(0.8f, 0.5f, 2));
    }

    [Fact]
    public void SpeedTaperAndBoatLimits()
    {
        // Pushing toward 4.7 against a limit of 5 tapers to 0.4 in either direction; pushing
        // against the motion or from rest keeps 1, and going past the limit gives 0.
        Assert.Equal(0.4f, RowingMath.SpeedTaper(1, 4.7f, 5), 4);
        Assert.Equal(0.4f, RowingMath.SpeedTaper(-1, -4.7f, 5), 4);
        Assert.Equal(1f, RowingMath.SpeedTaper(-1, 4.9f, 5));
        Assert.Equal(1f, RowingMath.SpeedTaper(1, 0, 5));
        Assert.Equal(0f, RowingMath.SpeedTaper(1, 6, 5));
        Assert.Equal(0f, RowingMath.NativeRowingTaper(true, 6, 5));
        Assert.Equal(1f, RowingMath.NativeRowingTaper(false, 6, 5));
        // Raft 2.5, Karve 3, VikingShip 4.5 and VikingShip_Ashlands 4.8 map to their own
        // arguments, while an unknown name such as Longboat falls back to the first limit, 6.
        Assert.Equal(new[] { 2.5f, 3f, 4.5f, 4.8f, 6f }, Array.ConvertAll(new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands", "Longboat" }, b => RowingMath.BoatSpeedLimit(b, 6, 2.5f, 3, 4.5f, 4.8f)));
    }

    [Fact]
    public void CaptainProgression()
    {
        Assert.Equal(0.2f * 0.3f, RowingProgression.Captain(5, 2), 5);
        Assert.Equal(0f, RowingProgression.Captain(0.1, 0.15f));
        Assert.Equal(0f, RowingProgression.Captain(double.NaN, 2));
        // With no previous heartbeat (NaN) a beat pays 0.15 s; a 0.1 s gap pays 0.1, a 5 s gap is
        // capped at 0.2, and time running back pays 0.
        Assert.Equal(0.15, RowingProgression.PaidSeconds(5, double.NaN));
        Assert.Equal(0.1, RowingProgression.PaidSeconds(5, 4.9), 9);
        Assert.Equal(0.2, RowingProgression.PaidSeconds(9, 4));
        Assert.Equal(0.0, RowingProgression.PaidSeconds(4, 5));
        // A heartbeat counts only when it is strictly later than the last one; equal times and NaN
        // do not.
        Assert.True(RowingProgression.NewHeartbeat(2, 1));
        Assert.False(RowingProgression.NewHeartbeat(1, 1) || RowingProgression.NewHeartbeat(double.NaN, 0));
        Assert.True(RowingProgression.ValidReward(0.375f));
        Assert.False(RowingProgression.ValidReward(0) || RowingProgression.ValidReward(0.38f) || RowingProgression.ValidReward(float.NaN));
    }

    [Fact]
    public void WaterGateHoldsTheAllowanceOnlyBrieflyAndResetsWhenTimeRunsBack()
    {
        RowingWaterGate gate = new RowingWaterGate();
        // Readings of 30.1 over a level of 30 pass once at time 2 and fail by 2.3; 30.2 fails at
        // once; time running back from 4 to 3.9 fails; and a level of -10000 fails.
        Assert.True(gate.Sample(1, 29.7f, 30, 0, 0));
        Assert.True(gate.Sample(2, 30.1f, 30, 0, 0));
        Assert.False(gate.Sample(2.3, 30.1f, 30, 0, 0));
        Assert.False(gate.Sample(2.4, 30.05f, 30, 0, 0));
        Assert.True(gate.Sample(3, 29.9f, 30, 0, 0));
        Assert.False(gate.Sample(3.5, 30.2f, 30, 0, 0));
        Assert.True(gate.Sample(4, 29.9f, 30, 0, 0));
        Assert.False(gate.Sample(3.9, 30.1f, 30, 0, 0));
        Assert.False(gate.Sample(5, 29f, -10000, 0, 0));
    }

    static void Heartbeat(ZNetView view, int mode, double sent) =>
        view.Deliver(ZNet.LocalPeer, RowingShip.InputRpc, Packet(mode, sent));

    static ZPackage Packet(int mode, double sent)
    {
        ZPackage p = new ZPackage();
        // Player 1, the mode, the send time, seat -1, revision 0 and a NaN stroke time, in the
        // same layout as CrewTests' Stroke.
        p.Write(1L); p.Write(mode); p.Write(sent); p.Write(0f); p.Write(-1); p.Write(false); p.Write(0L); p.Write(double.NaN);
        return p;
    }

    [Fact]
    public void OwnerIgnoresRepeatedOrTooCloseHeartbeatsAndAStopEndsTheBoost()
    {
        using Host host = new Host();
        var (ship, player) = host.AtHelm("VikingShip", Ship.Speed.Slow);
        Rigidbody body = ship.GetComponent<Rigidbody>();
        ZNetView view = ship.GetComponent<ZNetView>();
        Engine.Run(1.5);
        // Sets a known forward speed so that the boost has motion to act on.
        body.velocity = ship.transform.forward * 2f;
        float Paid() => player.Raised.TryGetValue(Plugin.RowingSkill, out float xp) ? xp : 0;

        double now = ZNet.instance.GetTimeSeconds();
        Heartbeat(view, 1, now);
        float first = Paid();
        Assert.True(first > 0);
        // The same time, an earlier time and one only 0.05 s later must all pay no further XP.
        Heartbeat(view, 1, now);
        Heartbeat(view, 1, now - 0.1);
        Heartbeat(view, 1, now + 0.05);
        Assert.Equal(first, Paid());

        // After 0.2 s a fresh heartbeat pays again.
        Engine.Run(0.2);
        Heartbeat(view, 1, ZNet.instance.GetTimeSeconds());
        Assert.True(Paid() > first);
        float boosted = Gain(ship, () => Heartbeat(view, 1, ZNet.instance.GetTimeSeconds()));
        // Mode 0 stops the boost, so the same starting speed gains clearly less.
        float stopped = Gain(ship, () => Heartbeat(view, 0, ZNet.instance.GetTimeSeconds()));
        Assert.True(boosted > stopped + 0.05f, boosted + " vs " + stopped);
    }

    /// <summary>Speed gained over 0.3 s after the action, from the same starting speed.</summary>
    static float Gain(Ship ship, Action action)
    {
        Engine.Run(0.2);
        ship.GetComponent<Rigidbody>().velocity = ship.transform.forward * 2f;
        action();
        Engine.Run(0.3);
        return ship.GetSpeed() - 2f;
    }
}
