/*
 * Defines the stroke message shared between rowers and its fixed binary wire format. It also
 * defines two per-seat receivers. The timeline keeps the newest accepted stroke and turns owner
 * time into a phase. The clock estimates the offset to the owner's time from request and reply
 * pairs. Valid gates both encoding and decoding, and the timeline checks it again on accept.
 */
using System;

namespace BetterRowing;

public struct RowingVisualMessage
{
    public long Owner, Revision, Player;
    public string Seat;
    public double Issued, Started;
    public float Duration;
    public int Side, Direction;
    /// <summary>
    /// A zero player id marks a stop, which Valid requires to have direction 0, duration 0 and
    /// Started equal to Issued.
    /// </summary>
    public bool IsStop => Player == 0L;
}

public static class RowingVisualWire
{
    public const int Protocol = 2; public const int MaxBytes = 512;
    public const double LeadSeconds = 0.15;
    /// <summary>
    /// Seats must be 1 to 200 chars, start with interactive/ and contain no "..". Strokes need
    /// direction ±1, side -1..1 and duration 0.3 to 3 s. Started must be LeadSeconds after Issued,
    /// within 10 microseconds.
    /// </summary>
    public static bool Valid(RowingVisualMessage m) =>
        m.Owner != 0L && m.Revision > 0L && m.Seat is { Length: > 0 and <= 200 } &&
        m.Seat.StartsWith("interactive/", StringComparison.Ordinal) && m.Seat.IndexOf("..", StringComparison.Ordinal) < 0 &&
        Finite(m.Issued) && m.Issued >= 0d && m.Issued < 1e12 && Finite(m.Started) && Finite(m.Duration) &&
        (m.IsStop ? m.Direction == 0 && m.Duration == 0f && m.Started == m.Issued :
            m.Player != 0L && m.Direction is 1 or -1 && m.Side is >= -1 and <= 1 && m.Duration >= .3f && m.Duration <= 3f &&
            Math.Abs(m.Started - m.Issued - LeadSeconds) < 0.00001d);
    public static byte[] Encode(RowingVisualMessage m)
    {
        if (!Valid(m)) throw new ArgumentException("Invalid rowing visual state");
        using var stream = new System.IO.MemoryStream(); using var writer = new System.IO.BinaryWriter(stream);
        // The layout is a protocol int, three longs, the seat length and its UTF-8 bytes, two
        // doubles, a float and two ints. That is 60 bytes plus the seat, so a 12-byte seat gives
        // 72.
        writer.Write(Protocol); writer.Write(m.Owner); writer.Write(m.Revision); writer.Write(m.Player);
        var seat = Utf8.GetBytes(m.Seat); writer.Write(seat.Length); writer.Write(seat);
        writer.Write(m.Issued); writer.Write(m.Started); writer.Write(m.Duration); writer.Write(m.Side); writer.Write(m.Direction);
        var bytes = stream.ToArray(); if (bytes.Length > MaxBytes) throw new ArgumentException("Rowing state exceeds wire budget");
        return bytes;
    }
    public static bool TryDecode(byte[]? bytes, out RowingVisualMessage m)
    {
        m = default;
        // The 64-byte minimum is the fixed 60 plus at least 4 seat bytes.
        if (bytes == null || bytes.Length < 64 || bytes.Length > MaxBytes) return false;
        try
        {
            using var stream = new System.IO.MemoryStream(bytes, false); using var reader = new System.IO.BinaryReader(stream);
            if (reader.ReadInt32() != Protocol) return false;
            m.Owner = reader.ReadInt64(); m.Revision = reader.ReadInt64(); m.Player = reader.ReadInt64();
            // The 28 reserved bytes are the two doubles, the float and the two ints that follow
            // the seat.
            int n = reader.ReadInt32(); if (n < 1 || n > 400 || n > stream.Length - stream.Position - 28L) return false;
            m.Seat = Utf8.GetString(reader.ReadBytes(n)); m.Issued = reader.ReadDouble(); m.Started = reader.ReadDouble();
            m.Duration = reader.ReadSingle(); m.Side = reader.ReadInt32(); m.Direction = reader.ReadInt32();
            // Trailing bytes fail the decode. The strict UTF-8 decoder throws an ArgumentException
            // subclass on bad bytes, which is caught below.
            return stream.Position == stream.Length && Valid(m);
        }
        catch (Exception exception) when (exception is System.IO.IOException or ArgumentException) { return false; }
    }
    public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    public static float Variation(long revision, long player, int blade, int channel)
    {
        unchecked
        {
            // Mixes revision, player, blade and channel through shifts and multiplications. It
            // then keeps the low 24 bits divided by 2^24, giving a repeatable value in [0, 1).
            ulong x = (ulong)revision ^ (ulong)player * 0x9E3779B97F4A7C15UL ^ (uint)(blade * 397 + channel * 7919);
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL; x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return ((x ^ (x >> 31)) & 0xFFFFFFUL) / 16777216f;
        }
    }
    static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
}

public sealed class RowingVisualTimeline
{
    public readonly string Seat;
    long _owner;
    float _phase;
    public RowingVisualMessage Current { get; private set; }
    public long Revision { get; private set; }
    public RowingVisualTimeline(string seat) => Seat = seat;

    public bool ObserveOwner(long owner)
    {
        // A new owner clears the current stroke and phase but not Revision, so later messages must
        // still exceed the highest revision seen.
        if (owner == _owner) return false;
        _owner = owner; Current = default; _phase = 0f; return true;
    }

    public bool Accept(RowingVisualMessage message, long sender, long owner)
    {
        ObserveOwner(owner);
        // Only the owner may send, and only for this seat with a strictly newer revision.
        if (sender != owner || message.Owner != owner || message.Seat != Seat || !RowingVisualWire.Valid(message) ||
            message.Revision <= Revision) return false;
        Current = message; Revision = message.Revision; _phase = 0f; return true;
    }

    public bool Sample(double ownerTime, out float phase)
    {
        phase = _phase;
        if (Current.Revision == 0L || Current.IsStop || !RowingVisualWire.Finite(ownerTime)) return false;
        // Before the start time the last phase is kept, and playing is reported only if the stroke
        // is mid-way.
        if (ownerTime < Current.Started) return _phase > 0f && _phase < 1f;
        // Phase never goes backward and caps at 1, which reports finished. For example, start 5,
        // duration 1.2 and owner time 5.6 give 0.5.
        _phase = Math.Max(_phase, (float)Math.Min(1d, (ownerTime - Current.Started) / Current.Duration));
        phase = _phase; return _phase < 1f;
    }
}

public sealed class RowingVisualClock
{
    long _owner, _nonce, _pending;
    bool _local;
    double _offset, _sent, _best = double.PositiveInfinity, _bestAt;
    public bool Ready { get; private set; }
    public double RoundTrip { get; private set; }

    public void SetOwner(long owner, bool local)
    {
        if (owner == _owner && local == _local) return;
        // A local owner needs no sync, so it is ready at once with zero offset.
        _owner = owner; _local = local; Ready = local; _pending = 0L;
        _offset = 0d; _best = double.PositiveInfinity;
    }

    /// <summary>
    /// Each request gets a new nonce, and only one reply carrying it is accepted.
    /// </summary>
    public long Request(double localTime) { _sent = localTime; return _pending = ++_nonce; }

    public bool Reply(long sender, long nonce, double ownerTime, double localTime)
    {
        double trip = localTime - _sent;
        if (_local || sender != _owner || nonce != _pending || _pending == 0L ||
            !RowingVisualWire.Finite(ownerTime) || ownerTime < 0d ||
            !RowingVisualWire.Finite(trip) || trip < 0d || trip > 2d) return false;
        _pending = 0L;
        // The best round trip expires after 10 s, so the limit can loosen.
        if (localTime - _bestAt > 10d) _best = double.PositiveInfinity;
        // Replies more than 20 ms slower than the best are dropped after consuming the nonce.
        if (trip > _best + 0.02d) return false;
        // Assumes the owner read its time at the trip midpoint: sent 10, received 10.2 and owner
        // 15.1 give 15.1 - 10.1 = 5.
        double sample = ownerTime - (_sent + localTime) * .5d;
        // After the first sample, each new one moves the offset 35% of the way toward it.
        _offset = Ready ? _offset + (sample - _offset) * .35d : sample;
        if (trip < _best) { _best = trip; _bestAt = localTime; }
        RoundTrip = trip; Ready = true; return true;
    }

    /// <summary>
    /// Returns NaN until the first reply or a local owner makes the clock ready.
    /// </summary>
    public double Now(double localTime) => Ready ? localTime + (_local ? 0d : _offset) : double.NaN;
}
