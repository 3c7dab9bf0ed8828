/*
 * Computes experience rewards and perfect-timing streaks. Crew pays a fixed per-stroke amount
 * scaled by timing quality and, for perfect strokes, a streak multiplier. Captain pays per second
 * of paid time. RowingPerfectCombo tracks one streak keyed by rhythm revision, seat and beat. Both
 * payouts are zero at speeds of 0.15 or below.
 */
using System;

namespace BetterRowing
{
  public static class RowingProgression
  {
    public const float IncreaseStep = 4f;
    public const float CrewExperience = 0.25f;
    public const float CaptainExperiencePerSecond = 0.30f;
    public const float MaximumReward = 0.375f;
    public static float Crew(float quality, float speed, bool soloTest = false, int perfectChain = 0) {
      if (soloTest || !RowingMath.Finite(quality) || !RowingMath.Finite(speed) || Math.Abs(speed) <= 0.15f) return 0;
      // Quality is clamped to 0–1. The largest result is 0.25 × 1 × 1.5 = 0.375, matching
      // MaximumReward.
      return CrewExperience * RowingMath.Clamp(quality, 0, 1) * (quality >= 0.99f ? RowingPerfectCombo.Multiplier(perfectChain) : 1);
    }
    public static float Captain(double paidSeconds, float speed) {
      if (!RowingMath.Finite(paidSeconds) || !RowingMath.Finite(speed) || Math.Abs(speed) <= 0.15f) return 0;
      // Paid time is capped at 0.20 s, so one call pays at most 0.06.
      return (float)Math.Max(0, Math.Min(0.20, paidSeconds)) * CaptainExperiencePerSecond;
    }
    public static double PaidSeconds(double now, double last) {
      // A non-finite previous time pays a fixed 0.15 s.
      if (!RowingMath.Finite(last)) return 0.15;
      return Math.Max(0, Math.Min(0.20, now - last));
    }
    public static bool NewHeartbeat(double sent, double previous) { return RowingMath.Finite(sent) && sent > previous; }
    public static bool ValidReward(float value) { return RowingMath.Finite(value) && value > 0 && value <= MaximumReward; }
  }

  public sealed class RowingPerfectCombo
  {
    public const int MaximumChain = 6;
    public const float MaximumMultiplier = 1.5f;
    long _rhythm;
    int _seat = -1;
    long _beat = -1;
    public int Count { get; private set; }
    /// <summary>
    /// Count 1 gives 1.0, rising by 0.1 per step to 1.5 at 6 or more; counts below 1 are treated as
    /// 1.
    /// </summary>
    public static float Multiplier(int count) { return 1 + (Math.Max(1, Math.Min(MaximumChain, count)) - 1) * 0.1f; }
    /// <summary>
    /// Stays true until one period past the beat's next beat, plus the window and maximum input
    /// age.
    /// </summary>
    public static bool Pending(long beat, RowingRhythm rhythm, double now) {
      return rhythm.Valid && beat >= 0 && RowingMath.Finite(now) && now <= rhythm.At(beat + 1) + rhythm.Window + RowingRhythm.MaximumInputAge;
    }
    /// <summary>
    /// Rejects malformed input and any attempt not strictly later than the last one by revision,
    /// then by beat. A perfect stroke extends the streak only on the same revision and seat with
    /// the next beat; otherwise it restarts at 1. A stroke that is not perfect resets the streak to
    /// 0.
    /// </summary>
    public bool Attempt(long rhythm, int seat, long beat, float quality) {
      if (rhythm <= 0 || seat < 0 || beat < 0 || beat == long.MaxValue || !RowingMath.Finite(quality) || quality < 0 || quality > 1 ||
          rhythm < _rhythm || (rhythm == _rhythm && beat <= _beat)) return false;
      bool consecutive = rhythm == _rhythm && seat == _seat && beat == _beat + 1;
      Count = quality >= 0.99f ? (consecutive ? Math.Min(MaximumChain, Count + 1) : 1) : 0;
      _rhythm = rhythm; _seat = seat; _beat = beat;
      return true;
    }
    public bool Expire(RowingRhythm rhythm, double now) {
      // Clears the streak once the rhythm revision has changed or the last beat is no longer
      // pending.
      if (Count == 0 || (_rhythm == rhythm.Revision && Pending(_beat, rhythm, now))) return false;
      Count = 0; return true;
    }
  }
}
