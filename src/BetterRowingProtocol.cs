/*
 * Defines the shared beat schedule and its wire form. RowingRhythm holds owner, revision, epoch,
 * period and timing windows, checks their ranges and converts between times and beats.
 * RowingRhythmState accepts only newer revisions from the current owner. RowingDrumCue turns a
 * beat offset into strike and lift envelopes, and RowingBeatPlanner schedules each upcoming beat
 * once on an audio clock.
 */
using System;
using System.IO;

namespace BetterRowing
{
  public struct RowingRhythm
  {
    public const double MaximumInputAge = 0.65;
    public long Owner;
    public long Revision;
    public double Epoch;
    public float Period;
    public float Window;
    public float Perfect;
    public bool Valid { get { return Owner != 0 && Revision > 0 && RowingVisualWire.Finite(Epoch) && Epoch >= 0 && Epoch < 1e12 && RowingMath.Finite(Period) && Period >= 0.8f && Period <= 3 && RowingMath.Finite(Window) && Window >= 0.08f && Window <= 0.35f && RowingMath.Finite(Perfect) && Perfect >= 0.02f && Perfect <= Window; } }
    public long Beat(double time) { return RowingMath.Beat(time - Epoch, Period); }
    public double At(long beat) { return Epoch + beat * (double)Period; }
    public double Offset(double time) { return time - At(Beat(time)); }
    public float Quality(double time) { return Valid && RowingVisualWire.Finite(time) && Beat(time) >= 0 ? RowingMath.Quality(time - Epoch, Period, Window, Perfect) : 0f; }
    /// <summary>
    /// Accepts submissions up to Window seconds before the epoch.
    /// </summary>
    public bool CanSubmit(double time) { return Valid && RowingVisualWire.Finite(time) && time >= Epoch - Window; }
    public bool Fresh(double now, double sent) {
      // Allows sent times up to 0.15 s after now and up to 0.65 s before it.
      return RowingVisualWire.Finite(now) && RowingVisualWire.Finite(sent) && now - sent >= -0.15 && now - sent <= MaximumInputAge;
    }
    /// <summary>
    /// Writes a version int 1 followed by the fields in little-endian order: 4+8+8+8+4+4+4 = 40
    /// bytes, the exact length TryDecode requires.
    /// </summary>
    public byte[] Encode() {
      if (!Valid) throw new ArgumentException("Invalid rowing rhythm");
      using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream)) {
        writer.Write(1); writer.Write(Owner); writer.Write(Revision); writer.Write(Epoch); writer.Write(Period); writer.Write(Window); writer.Write(Perfect);
        return stream.ToArray();
      }
    }
    public static bool TryDecode(byte[] bytes, out RowingRhythm rhythm) {
      rhythm = default(RowingRhythm);
      if (bytes == null || bytes.Length != 40) return false;
      using (var stream = new MemoryStream(bytes)) using (var reader = new BinaryReader(stream)) {
        if (reader.ReadInt32() != 1) return false;
        rhythm = new RowingRhythm {
          Owner = reader.ReadInt64(), Revision = reader.ReadInt64(), Epoch = reader.ReadDouble(),
          Period = reader.ReadSingle(), Window = reader.ReadSingle(), Perfect = reader.ReadSingle()};
        // When the fields are out of range, the method returns false but rhythm still holds the
        // decoded values.
        return rhythm.Valid;
      }
    }
  }

  public static class RowingDrumCue
  {
    /// <summary>
    /// Gives 1 exactly on a beat and decays linearly to 0 by 0.22 s after it.
    /// </summary>
    public static float Strike(RowingRhythm rhythm, double now) {
      if (!rhythm.CanSubmit(now) || now < rhythm.Epoch) return 0f;
      double offset = rhythm.Offset(now);
      return offset < 0 ? 0f : (float)Math.Max(0, 1 - offset / 0.22);
    }
    /// <summary>
    /// Rises from 0.35 to 1 between 0.7 s and 0.16 s before a beat, then drops to 0 at the beat and
    /// climbs back to 0.35 by 0.18 s after. Other times give 0.35.
    /// </summary>
    public static float Lift(RowingRhythm rhythm, double now) {
      if (!rhythm.Valid || !RowingMath.Finite(now) || now < rhythm.Epoch - 0.7) return 0.35f;
      double offset = rhythm.Offset(now);
      if (offset < -0.7 || offset > 0.18) return 0.35f;
      if (offset < -0.16) return 0.35f + 0.65f * (float)((offset + 0.7) / 0.54);
      if (offset < 0) return (float)(-offset / 0.16);
      return 0.35f * (float)(offset / 0.18);
    }
  }

  public sealed class RowingRhythmState {
    long _owner = 0, _revision = 0;
    public RowingRhythm Current { get; private set; }
    public long HighestRevision { get { return _revision; } }
    public void ObserveOwner(long owner) {
      // Switching owner drops the current rhythm; rhythms from the old owner then fail Accept.
      if (_owner != owner) { _owner = owner; Current = default(RowingRhythm); }
    }
    public bool Accept(RowingRhythm rhythm, long sender) {
      // Only the tracked owner may send, the rhythm must name that owner, and its revision must be
      // higher than any accepted so far.
      if (!rhythm.Valid || sender != _owner || rhythm.Owner != _owner || rhythm.Revision <= _revision) return false;
      _revision = rhythm.Revision; Current = rhythm; return true;
    }
  }

  public sealed class RowingBeatPlanner {
    public const double Lead = 0.06;
    public const double LookAhead = 0.35;
    long _revision = 0, _last = -1;
    public void Reset() { _revision = 0; _last = -1; }
    /// <summary>
    /// Picks the first beat at least Lead seconds ahead, never returning a beat already returned
    /// for this revision. It succeeds once that beat is within LookAhead. For example, with epoch 0
    /// and period 1, now 2.5 gives beat 3 but a delay of 0.5, so false; now 2.7 gives target dsp +
    /// 0.3.
    /// </summary>
    public bool Next(RowingRhythm rhythm, double now, double dsp, out long beat, out double target) {
      beat = -1; target = 0;
      if (!rhythm.Valid || !RowingVisualWire.Finite(now) || !RowingVisualWire.Finite(dsp)) return false;
      if (_revision != rhythm.Revision) { _revision = rhythm.Revision; _last = -1; }
      beat = Math.Max(_last + 1, Math.Max(0, (long)Math.Ceiling((now + Lead - rhythm.Epoch) / rhythm.Period)));
      double delay = rhythm.At(beat) - now;
      if (delay > LookAhead) return false;
      _last = beat; target = dsp + delay; return true;
    }
  }
}
