/*
 * Stateless helpers for rowing rules: matching stroke times to a beat period, grading timing, and
 * scaling stamina cost, thrust and the approach to a speed limit. They also map a seat's x
 * position to a side, give per-boat seat and sample settings, and turn a stroke phase into an oar
 * sweep, lift and lean pose. Times are in seconds except the tick count in StopCanCancel.
 */
using System;

namespace BetterRowing
{
  internal static class RowingMath
  {
    public const float CrewStaminaPerStroke = 6.5f;
    public const float CaptainStaminaPerSecond = 6.5f;
    public const float PortSleeveDepth = 0.12f;
    public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
    public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    public static bool Fresh(double now, double sent) { return Finite(now) && Finite(sent) && Math.Abs(now - sent) <= RowingRhythm.MaximumInputAge; }
  /// <summary>
  /// latestStrokeTicks counts 100 ns ticks (10,000,000 per second), so this is true for a stop
  /// stamped at or after the latest stroke.
  /// </summary>
  public static bool StopCanCancel(double sent, long latestStrokeTicks) {
    return Finite(sent) && sent >= latestStrokeTicks / 10000000.0;
  }
  /// <summary>
  /// Rounds to the nearest beat, so beat n spans n−½ to n+½ periods. With period 2, time 2.9 gives
  /// beat 1 and time 3.0 gives beat 2.
  /// </summary>
  public static long Beat(double time, float period) { return (long)Math.Floor(time / period + 0.5); }
    public static bool NewBeat(double time, double previousStrokeTime, float period) { return Beat(time, period) > Beat(previousStrokeTime, period); }
    /// <summary>
    /// Result lies in [−period/2, period/2).
    /// </summary>
    public static double Offset(double time, float period) { return time - Beat(time, period) * (double)period; }
    /// <summary>
    /// Gives 1 within ±perfect, falls linearly to 0.5 at ±window, and gives 0 beyond. For example,
    /// window 0.3, perfect 0.1 and error 0.2 give 0.75. The 0.001 floor avoids dividing by zero
    /// when window equals perfect.
    /// </summary>
    public static float Quality(double time, float period, float window, float perfect) {
      double error = Math.Abs(Offset(time, period));
      if (error > window) return 0;
      if (error <= perfect) return 1;
      return 1 - 0.5f * (float)((error - perfect) / Math.Max(0.001f, window - perfect));
    }
    /// <summary>
    /// Ranges from 1 at skill 0 to 1.75 at skill 1.
    /// </summary>
    public static float SkillPower(float skill) { return 1 + 0.75f * Clamp(skill, 0, 1); }
  /// <summary>
  /// Forward wins if both paddles are held; the result is 0 unless the player is captain and
  /// upright.
  /// </summary>
  public static int CaptainDirection(bool forwardPaddle, bool reversePaddle, bool captain, bool upright) { return captain && upright ? (forwardPaddle ? 1 : (reversePaddle ? -1 : 0)) : 0; }
  public static float CaptainThrust(float power, float skill, int direction) { return direction == 1 || direction == -1 ? direction * power * SkillPower(skill) : 0; }
  /// <summary>
  /// Full skill cuts the cost by 40%, e.g. 6.5 becomes 3.9.
  /// </summary>
  public static float Cost(float baseline, float skill) { return baseline * (1.0f - 0.4f * Clamp(skill, 0f, 1f)); }
    public static float Pulse(double age, float duration) { return age < 0 || age >= duration ? 0 : 2f * (1f - (float)age / duration); }
    public static int Side(float localX) { return Math.Abs(localX) < 0.25f ? 0 : (localX < 0 ? -1 : 1); }
    /// <summary>
    /// One rower gives 1.0, two give 1.1, and four or more cap at 1.3.
    /// </summary>
    public static float TeamBonus(int coordinated) { return 1.0f + Math.Min(0.30f, Math.Max(0, coordinated - 1) * 0.10f); }
    public static float BoatSpeedLimit(string prefab, float fallback, float raft, float karve, float longship, float drakkar) { return prefab == "Raft" ? raft : (prefab == "Karve" ? karve : (prefab == "VikingShip" ? longship : (prefab == "VikingShip_Ashlands" ? drakkar : fallback))); }
    /// <summary>
    /// Tapers only when thrust and speed share a sign: full power until within 0.75 of the limit,
    /// then linear down to 0 at it. For example, limit 5 and speed 4.7 give 0.4. Zero or NaN inputs
    /// give 1.
    /// </summary>
    public static float SpeedTaper(float thrust, float speed, float limit) {
      if (!(thrust * speed > 0)) return 1;
      return Clamp((limit - Math.Abs(speed)) / 0.75f, 0f, 1f);
    }
    public static float NativeRowingTaper(bool forwardRowing, float speed, float limit) { return forwardRowing ? SpeedTaper(1, speed, limit) : 1f; }
  }

  public static class RowingSeatSupport
  {
    public static readonly string[] VisualBoats = new []{"Karve", "VikingShip", "VikingShip_Ashlands"};
    public const int ProfileCount = 30;
    public const int PortCount = 16;
    public static int PoseSamples(string boat) { return boat == "VikingShip_Ashlands" ? 97 : 49; }
    public static float PullDepth(string boat) { return boat == "VikingShip_Ashlands" ? 0.31f : 0.27f; }
    public static float ReturnClearance(string boat) { return boat == "VikingShip_Ashlands" ? 0.32f : 0.28f; }
    /// <summary>
    /// Ashlands allows only sit_box (1)–(8); VikingShip allows any path but sit_box (4); other
    /// boats allow any path.
    /// </summary>
    public static bool CrewSeatAllowed(string boat, string path) {
      if (boat == "VikingShip_Ashlands") {
        for (int index = 1; index <= 8; index += 1) {
          if (path == "interactive/sit_box (" + index + ")/attachpoint") return true;
        }
        return false;
      }
      return boat != "VikingShip" || path != "interactive/sit_box (4)/attachpoint";
    }
  }

  /// <summary>
  /// One sampled oar pose: sweep, lift and lean values produced by RowingMotion.Sample.
  /// </summary>
  internal readonly struct RowingPose
  {
    public readonly float Sweep;
    public readonly float Lift;
    public readonly float Lean;
    public RowingPose(float sweep, float lift, float lean) { Sweep = sweep; Lift = lift; Lean = lean; }
  }

  internal static class RowingMotion
  {
    static float Smooth(float x) { return x * x * (3 - 2 * x); }
    /// <summary>
    /// Over phase 0–1, lift rises during 0–0.08 and sweep runs 0.08–0.5. Sweep holds until 0.66
    /// while lift falls from 0.5 to 0.66, then sweep returns over 0.66–1. Sweep goes from 28 to −28
    /// and lean from −5 to 5, both mirrored for a negative direction. The lift output is 0 while
    /// raised and 26 while lowered.
    /// </summary>
    public static RowingPose Sample(float phase, int direction) {
      phase = RowingMath.Clamp(phase, 0, 1);
      float sweep = phase <= 0.58f ? Smooth(RowingMath.Clamp((phase - 0.08f) / 0.42f, 0f, 1f)) : 1f - Smooth(RowingMath.Clamp((phase - 0.66f) / 0.34f, 0f, 1f));
      float motion = direction < 0 ? -1f : 1f;
      float lift = phase < 0.08f ? Smooth(phase / 0.08f) : (phase <= 0.5f ? 1f : 1f - Smooth(RowingMath.Clamp((phase - 0.5f) / 0.16f, 0f, 1f)));
      return new RowingPose((28 - 56 * sweep) * motion, 26 * (1 - lift), (-5 + 10 * sweep) * motion);
    }
  }
}
