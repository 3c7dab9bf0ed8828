/*
 * Holds a crew snapshot that a boat's owner publishes: one row per player, a forward and a back
 * bonus record, and timing fields tied to one rhythm revision. RowingCrewWire checks a frame and
 * writes it as a little-endian binary record with version tag 2. It reads a record back only if
 * every byte is consumed and the result passes the same check. RowingCrewState keeps the newest
 * accepted frame for the current owner. RowingCrewRules then tests that frame against a rhythm and
 * the current time to decide what is shown, heard and graded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BetterRowing
{
    /// <summary>Owner snapshot.</summary>
    public sealed class RowingCrewFrame
    {
        /// <summary>
        /// Owner and Rhythm must match the rhythm's Owner and Revision for Fresh to pass; Revision
        /// must rise for RowingCrewState to accept a frame; Sent is the owner's clock, compared
        /// with the current time in Fresh.
        /// </summary>
        public long Owner, Revision, Rhythm;
        public double Sent;
        public bool Active;
        public RowingCrewBonus Forward, Back;
        /// <summary>
        /// Valid rejects a null Rows, so the empty default keeps a fresh frame with no rowers
        /// encodable.
        /// </summary>
        public RowingCrewRow[] Rows = Array.Empty<RowingCrewRow>();
    }
    public static class RowingCrewRules
    {
        /// <summary>
        /// Coordination is shown only for a fresh frame that lists at least one row.
        /// </summary>
        public static bool ShowCoordination(RowingCrewFrame frame, RowingRhythm rhythm, double now)
            => Fresh(frame, rhythm, now) && (frame.Rows?.Length ?? 0) > 0;
        /// <summary>
        /// Anyone not at the helm always hears the beat. A helmsman hears it only when a fresh
        /// frame lists another nonzero player, so a helmsman alone in the frame hears nothing.
        /// </summary>
        public static bool HearBeat(bool helmsman, long listener, RowingCrewFrame frame, RowingRhythm rhythm, double now)
        {
            if (!helmsman) return true;
            if (!Fresh(frame, rhythm, now) || frame.Rows == null) return false;
            foreach (var row in frame.Rows) if (row.Player != 0 && row.Player != listener) return true;
            return false;
        }
        /// <summary>
        /// Two strokes coordinate only when beat, rhythm and direction all match, quality is at
        /// least 0.8 and age lies in [0, duration).
        /// </summary>
        public static bool Coordinates(long beat, long rhythm, int direction, long otherBeat, long otherRhythm,
            int otherDirection, float quality, double age, float duration)
            => beat == otherBeat && rhythm == otherRhythm && direction == otherDirection && quality >= .8f && age >= 0 && age < duration;
        /// <summary>
        /// Turns the team multiplier into a whole percent, e.g. 1.15 gives (0.15 × 100) rounded,
        /// which is 15.
        /// </summary>
        public static int BonusPercent(int count) => (int)Math.Round((RowingMath.TeamBonus(count) - 1f) * 100f);
        /// <summary>
        /// Sent may lead now by up to 0.25 s or trail it by up to 2.5 s. For example, Sent 10.0
        /// counts as fresh for now 9.75 through 12.5.
        /// </summary>
        public static bool Fresh(RowingCrewFrame frame, RowingRhythm rhythm, double now)
            => frame != null && rhythm.Valid && frame.Owner == rhythm.Owner && frame.Rhythm == rhythm.Revision && RowingMath.Finite(now) && now - frame.Sent >= -.25 && now - frame.Sent <= 2.5;
        /// <summary>
        /// A row is recent from half a period before its beat time to 1.5 periods after it, never
        /// less than 1.5 s after; with period 3 that is 1.5 s early to 4.5 s late.
        /// </summary>
        public static bool Recent(RowingCrewRow row, RowingRhythm rhythm, double now)
            => row.Beat >= 0 && now - rhythm.At(row.Beat) <= Math.Max(1.5d, rhythm.Period * 1.5d) && now - rhythm.At(row.Beat) >= -rhythm.Period * .5d;
        /// <summary>
        /// A bonus needs at least two rowers and stays recent from 0.15 s before At to the larger
        /// of 1.5 s and one period after.
        /// </summary>
        public static bool Recent(RowingCrewBonus bonus, RowingRhythm rhythm, double now)
            => bonus.Count >= 2 && now - bonus.At >= -.15 && now - bonus.At <= Math.Max(1.5d, rhythm.Period);
        public static string Grade(RowingCrewRow row) => row.Quality >= .99f ? "PERFECT" : row.Quality > 0f ? "GOOD" : "MISS";
        /// <summary>
        /// The multiplier suffix appears only for a perfect row with a positive chain whose combo
        /// is still pending. It is formatted with one decimal in the invariant culture, and " XP"
        /// is dropped in solo test mode.
        /// </summary>
        public static string GradeLabel(RowingCrewRow row, RowingRhythm rhythm, double now, bool soloTest = false)
            => row.Quality >= .99f
                ? "Perfect" + (row.PerfectChain > 0 && RowingPerfectCombo.Pending(row.Beat, rhythm, now) ? " " + RowingPerfectCombo.Multiplier(row.PerfectChain).ToString("0.0", CultureInfo.InvariantCulture) + "×" + (soloTest ? "" : " XP") : "")
                : row.Quality > 0f ? "Good" : "Miss";
        /// <summary>
        /// Keeps at most the first 32 characters that are neither control nor surrogate, so
        /// characters outside the Basic Multilingual Plane vanish entirely. An empty result becomes
        /// "Rower".
        /// </summary>
        public static string SafeName(string name)
        {
            var output = new StringBuilder(); var value = name ?? "";
            for (var i = 0; i < value.Length; i++) { var ch = value[i]; if (!char.IsControl(ch) && !char.IsSurrogate(ch) && output.Length < 32) output.Append(ch); }
            return output.Length == 0 ? "Rower" : output.ToString();
        }
    }
    public static class RowingCrewWire
    {
        /// <summary>
        /// MaxRows fits the single count byte written by Encode; MaxBytes bounds what TryDecode
        /// will parse.
        /// </summary>
        public const int MaxRows = 32, MaxBytes = 6 * 1024;
        public static bool Valid(RowingCrewFrame frame)
        {
            if (frame == null || frame.Owner == 0 || frame.Revision <= 0 || frame.Rhythm <= 0 || !RowingMath.Finite(frame.Sent) || frame.Sent < 0 || frame.Sent > 1e12 || frame.Rows == null || frame.Rows.Length > MaxRows || !ValidBonus(frame.Forward, frame.Sent) || !ValidBonus(frame.Back, frame.Sent)) return false;
            // Player ids and seats must each be unique within a frame; a repeat makes Add return
            // false and rejects it.
            var players = new HashSet<long>(); var seats = new HashSet<int>();
            foreach (var row in frame.Rows)
            {
                // Names must already equal their SafeName form, so a name needing cleanup is
                // rejected, not repaired. A perfect chain is allowed only on an active frame, for
                // a row with a real beat and quality of at least 0.99.
                if (row.Player == 0 || !players.Add(row.Player) || row.Seat < 0 || row.Seat > 4095 || !seats.Add(row.Seat) || row.Side < -1 || row.Side > 1 || row.Name == null || row.Name != RowingCrewRules.SafeName(row.Name) || row.Beat < -1 || !RowingMath.Finite(row.Quality) || row.Quality < 0 || row.Quality > 1 || !RowingMath.Finite(row.Offset) || Math.Abs(row.Offset) > 1.51f || row.PerfectChain < 0 || row.PerfectChain > RowingPerfectCombo.MaximumChain || (row.PerfectChain > 0 && (!frame.Active || row.Beat < 0 || row.Quality < .99f))) return false;
                // Beat -1 marks a row with no stroke yet, whose direction, quality and offset must
                // all be zero; any real beat needs direction 1 or -1.
                if (row.Beat < 0 ? row.Direction != 0 || row.Quality != 0 || row.Offset != 0 : row.Direction != 1 && row.Direction != -1) return false;
            }
            return true;
        }
        /// <summary>
        /// An unused bonus is all zeros. A used one counts 2 to MaxRows rowers, has a nonnegative
        /// beat, and has At between 0 and Sent plus 1 ms.
        /// </summary>
        private static bool ValidBonus(RowingCrewBonus bonus, double sent)
            => bonus.Count == 0 ? bonus.At == 0 && bonus.Beat == 0 : bonus.Count >= 2 && bonus.Count <= MaxRows && bonus.Beat >= 0 && RowingMath.Finite(bonus.At) && bonus.At >= 0 && bonus.At <= sent + .001;
        public static byte[] Encode(RowingCrewFrame frame)
        {
            // Validating first keeps the byte casts below exact. A SafeName of at most 32
            // non-surrogate characters is at most 96 UTF-8 bytes, the same cap TryDecode enforces.
            if (!Valid(frame)) throw new ArgumentException("Invalid crew snapshot");
            using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
            // Header is int32 version, three int64 ids, a double and a one-byte bool: 37 bytes.
            writer.Write(2); writer.Write(frame.Owner); writer.Write(frame.Revision); writer.Write(frame.Rhythm); writer.Write(frame.Sent); writer.Write(frame.Active);
            // Each bonus takes 8 + 4 + 8 = 20 bytes, so a frame with no rows totals 37 + 40 + 1 =
            // 78 bytes.
            WriteBonus(writer, frame.Forward); WriteBonus(writer, frame.Back); writer.Write((byte)frame.Rows.Length);
            foreach (var row in frame.Rows)
            {
                // Each row takes 38 fixed bytes plus its name bytes.
                writer.Write(row.Player); writer.Write(row.Seat); writer.Write(row.Side); var name = Utf8.GetBytes(row.Name);
                writer.Write((byte)name.Length); writer.Write(name); writer.Write(row.Beat); writer.Write(row.Quality); writer.Write(row.Offset); writer.Write(row.Direction); writer.Write((byte)row.PerfectChain);
            }
            return stream.ToArray();
        }
        private static void WriteBonus(BinaryWriter writer, RowingCrewBonus value) { writer.Write(value.Beat); writer.Write(value.Count); writer.Write(value.At); }
        private static RowingCrewBonus ReadBonus(BinaryReader reader) => new RowingCrewBonus { Beat = reader.ReadInt64(), Count = reader.ReadInt32(), At = reader.ReadDouble() };
        public static bool TryDecode(byte[] bytes, out RowingCrewFrame frame)
        {
            frame = null;
            // 78 bytes is the smallest possible frame, the one with no rows.
            if (bytes == null || bytes.Length < 78 || bytes.Length > MaxBytes) return false;
            try
            {
                using var stream = new MemoryStream(bytes); using var reader = new BinaryReader(stream);
                if (reader.ReadInt32() != 2) return false;
                var decoded = new RowingCrewFrame { Owner = reader.ReadInt64(), Revision = reader.ReadInt64(), Rhythm = reader.ReadInt64(), Sent = reader.ReadDouble() };
                // Only 0 or 1 is accepted, matching how BinaryWriter stores a bool.
                var active = reader.ReadByte(); if (active > 1) return false; decoded.Active = active == 1;
                decoded.Forward = ReadBonus(reader); decoded.Back = ReadBonus(reader);
                var count = reader.ReadByte(); if (count > MaxRows) return false;
                decoded.Rows = new RowingCrewRow[count];
                for (var i = 0; i < count; i++)
                {
                    var row = new RowingCrewRow { Player = reader.ReadInt64(), Seat = reader.ReadInt32(), Side = reader.ReadInt32() };
                    // Name length must be 1 to 96 and fit in the remaining bytes before anything
                    // is read.
                    var length = reader.ReadByte(); if (length == 0 || length > 96 || length > stream.Length - stream.Position) return false;
                    // The strict encoding throws on malformed UTF-8, and the ArgumentException
                    // catch turns that into a failed decode.
                    row.Name = Utf8.GetString(reader.ReadBytes(length)); row.Beat = reader.ReadInt64(); row.Quality = reader.ReadSingle(); row.Offset = reader.ReadSingle();
                    row.Direction = reader.ReadInt32(); row.PerfectChain = reader.ReadByte(); decoded.Rows[i] = row;
                }
                // Leftover bytes fail the decode, and the decoded frame must pass the same Valid
                // check Encode uses.
                if (stream.Position != stream.Length || !Valid(decoded)) return false; frame = decoded; return true;
            }
            catch (IOException) { return false; }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// No byte-order mark on encode, and it throws on invalid bytes when decoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }

    /// <summary>Drops stale-port, revision-regression, mis-routed, or malformed samples before the renderer sees them.</summary>
    public sealed class RowingCrewState
    {
        /// <summary>
        /// Starts at 0, and Valid rejects Owner 0, so nothing is accepted until ObserveOwner sets a
        /// nonzero owner.
        /// </summary>
        private long _owner;
        public long HighestRevision { get; private set; }
        public RowingCrewFrame Current { get; private set; }
        /// <summary>
        /// Switching owners clears Current but keeps HighestRevision, so the new owner's frames
        /// must exceed the revisions already seen.
        /// </summary>
        public void ObserveOwner(long owner) { if (owner != _owner) { _owner = owner; Current = null; } }
        public bool Accept(RowingCrewFrame frame, long sender)
        {
            // An equal revision is rejected too, so a repeated delivery of the same frame is
            // dropped.
            if (!RowingCrewWire.Valid(frame) || sender != _owner || frame.Owner != _owner || frame.Revision <= HighestRevision) return false;
            HighestRevision = frame.Revision; Current = frame; return true;
        }
    }
}
