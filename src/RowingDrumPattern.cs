/*
 * Reads two main drum strokes and two quieter pickup strokes from embedded 48 kHz stereo 16-bit
 * WAV resources, caching each pair lazily, and turns them into interleaved float buffers for a
 * given rhythm period. Hit returns a copy of a main stroke, cut short with a fade when the period
 * leaves too little time. Pickups lays two quiet strokes one eighth of a period apart, and only
 * for slow periods. Boosted paths go through Master, which raises energy by OutputGain while a
 * look-ahead limiter holds peaks below PeakCeiling. Validate rejects unsupported periods and
 * windows before any buffer is built.
 */
using System;
using System.IO;
using System.Text;

namespace BetterRowing;

// Loads the embedded acoustic drum strokes and masters them for playback.
public static class RowingDrumPattern
{
    /// <summary>
    /// Samples are interleaved left/right, so index i*Channels is the left channel of frame i.
    /// Limit assumes exactly two channels.
    /// </summary>
    public const int Rate = 48000, Channels = 2;
    public const float OutputGain = 2f;
    public const float PeakCeiling = .94f;
    /// <summary>
    /// Seconds of room that PickupLead reserves after the hit window.
    /// </summary>
    public const double PickupTail = .46;

    // Loads and masters the main strokes ahead of first use.
    public static void WarmUp() => _ = LoudMain.Value;

    /// <summary>
    /// Pickups play only for periods from 1.6 to 3 s. Faster rhythms get none, and their lead is
    /// zero.
    /// </summary>
    public static bool HasPickups(float period) =>
        RowingMath.Finite(period) && period >= 1.6f && period <= 3f;

    public static double PickupGap(float period) => period / 8d;

    public static double PickupLead(float period, float window)
    {
        Validate(period, window);
        if (!HasPickups(period)) return 0;
        double gap = PickupGap(period);
        // Rounds the window plus the tail plus 20 ms up to whole gaps, then adds one more gap.
        // Example: period 2 s and window .22 s give a gap of .25; (.22 + .46 + .02) / .25 = 2.8
        // rounds up to 3, so the lead is .75 + .25 = 1.0 s.
        return Math.Ceiling((window + PickupTail + .02) / gap) * gap + gap;
    }

    public static float[] Hit(float period = 3f, int variation = 0, bool boosted = true)
    {
        // Only the period matters here; .22 is a fixed in-range window.
        Validate(period, .22f);
        float[] source = (boosted ? LoudMain : Main).Value[variation & 1];
        // The stroke is cut to end before the next beat, less the planner's look-ahead and 30 ms.
        // A shorter source is copied whole.
        int frames = Math.Min(source.Length / Channels, (int)Math.Floor((period - RowingBeatPlanner.LookAhead - .03) * Rate));
        float[] output = new float[frames * Channels];
        // Each call returns a new array, so callers can change it without touching the cached
        // strokes.
        Array.Copy(source, output, output.Length);
        if (output.Length < source.Length)
        {
            // Fade the shortened stroke out over at most 60 ms.
            int fade = Math.Min(frames, 2880);
            for (int i = 0; i < fade; i++)
            {
                // The squared cosine falls from 1 to 0 across the fade, and the final frame is
                // then forced to exact silence.
                double curve = Math.Cos(i * Math.PI / (2 * (fade - 1)));
                float gain = (float)(curve * curve);
                for (int channel = 0; channel < Channels; channel++)
                    output[(frames - fade + i) * Channels + channel] *= gain;
            }
            for (int channel = 0; channel < Channels; channel++)
                output[output.Length - Channels + channel] = 0f;
        }
        return output;
    }

    public static float[] Pickups(float period = 3f, float window = .22f, int variation = 0, bool boosted = true)
    {
        Validate(period, window);
        if (!HasPickups(period)) return new float[0];
        // The gap is rounded to whole frames before multiplying by Channels, so the second stroke
        // starts on a left sample. At a 2 s period the gap is 12000 frames, or 24000 samples.
        int gap = (int)Math.Round(PickupGap(period) * Rate) * Channels;
        float[] first = Quiet.Value[variation & 1];
        float[] second = Quiet.Value[(variation + 1) & 1];
        float[] output = new float[Math.Max(first.Length, gap + second.Length)];
        for (int i = 0; i < first.Length; i++)
        {
            output[i] += first[i] * .82f;
        }
        for (int i = 0; i < second.Length; i++) output[gap + i] += second[i];
        // Unboosted pickups are returned as mixed. Boosted ones are mastered on every call rather
        // than cached.
        if (!boosted) return output;
        return Master(output);
    }

    // Raises the energy by the output gain while a look-ahead limiter keeps peaks under the ceiling.
    private static float[] Master(float[] samples)
    {
        double energy = Energy(samples);
        // The target is the source energy times OutputGain squared, which raises the RMS level by
        // OutputGain.
        double target = energy * OutputGain * OutputGain;
        if (energy == 0) return (float[])samples.Clone();
        float low = OutputGain, high = OutputGain;
        float[] limited = Limit(samples, high);
        // The limiter removes energy, so the input gain doubles from 2 until the limited result
        // reaches the target, up to a gain of 32. If even that falls short, the stroke is rejected
        // with an exception.
        while (Energy(limited) < target && high < 32f)
        {
            high *= 2f;
            limited = Limit(samples, high);
        }
        if (Energy(limited) < target)
            throw new InvalidDataException("Drum cannot reach requested loudness safely");
        if (high > low)
        {
            // Twelve bisection steps narrow the gap between the last failing and passing gains,
            // and limited always holds a trial that reached the target.
            for (int step = 0; step < 12; step++)
            {
                float middle = (low + high) * .5f;
                float[] trial = Limit(samples, middle);
                if (Energy(trial) < target)
                    low = middle;
                else
                {
                    high = middle;
                    limited = trial;
                }
            }
        }
        // The kept trial is at or above the target, so this trim is at most 1 and only lowers
        // peaks the limiter already held under the ceiling.
        float trim = (float)Math.Sqrt(target / Energy(limited));
        for (int i = 0; i < limited.Length; i++) limited[i] *= trim;
        return limited;
    }

    private static double Energy(float[] samples)
    {
        double total = 0;
        foreach (float sample in samples) total += (double)sample * sample;
        return total;
    }

    private static float[] Limit(float[] samples, float inputGain)
    {
        int frames = samples.Length / Channels;
        float[] gains = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float peak = Math.Max(Math.Abs(samples[i * Channels]), Math.Abs(samples[i * Channels + 1])) * inputGain;
            // Each frame first gets the gain that would bring its louder channel down to the
            // ceiling, or 1 if it is already below.
            gains[i] = peak > PeakCeiling ? PeakCeiling / peak : 1f;
        }
        // 3 ms attack ahead of each peak, 60 ms release after it.
        double attack = Math.Exp(-1d / 144);
        double release = Math.Exp(-1d / 2880);
        // The backward pass lets each gain cut ramp in before its peak, and the forward pass lets
        // the gain recover toward 1 afterwards. Math.Min in both passes keeps every frame at or
        // below its own required gain.
        for (int i = frames - 2; i >= 0; i--)
            gains[i] = Math.Min(gains[i], (float)(1 - (1 - gains[i + 1]) * attack));
        float gain = 1f;
        float[] output = new float[samples.Length];
        for (int i = 0; i < frames; i++)
        {
            gain = Math.Min(gains[i], (float)(1 - (1 - gain) * release));
            for (int channel = 0; channel < Channels; channel++)
                output[i * Channels + channel] = samples[i * Channels + channel] * inputGain * gain;
        }
        return output;
    }

    private static void Validate(float period, float window)
    {
        if (!RowingMath.Finite(period) || period < 0.8f || period > 3f ||
            !RowingMath.Finite(window) || window < .08f || window > .35f)
            throw new ArgumentOutOfRangeException("rhythm", "Unsupported drum period or hit window");
    }

    private static System.IO.Stream Open(string name) =>
        typeof(RowingDrumPattern).Assembly.GetManifestResourceStream("BetterRowing.drums." + name + ".wav") ??
            throw new InvalidOperationException("Missing embedded acoustic drum: " + name);

    private static float[] Read(string name)
    {
        using (Stream stream = Open(name))
        using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII))
        {
            // The stream must hold at least a 44-byte header and at most 2,000,000 bytes, and its
            // RIFF size must equal the stream length minus 8.
            if (stream.Length < 44 || stream.Length > 2000000 || Four(reader) != "RIFF")
                throw new InvalidDataException("Invalid drum WAV");
            if (reader.ReadUInt32() != stream.Length - 8 || Four(reader) != "WAVE")
                throw new InvalidDataException("Invalid drum container");
            bool format = false;
            // Chunks are walked in order and any chunk other than fmt and data is skipped.
            // Odd-sized chunks carry one pad byte.
            while (stream.Position + 8 <= stream.Length)
            {
                string chunk = Four(reader);
                uint size = reader.ReadUInt32();
                long end = stream.Position + size;
                if (end > stream.Length) throw new InvalidDataException("Truncated drum chunk");
                if (chunk == "fmt ")
                {
                    // Accepts only PCM format 1 with two channels, 48000 Hz, a byte rate of 192000
                    // (48000 × 4), a block align of 4 and 16 bits per sample.
                    if (size < 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != Channels ||
                        reader.ReadInt32() != Rate || reader.ReadInt32() != 192000 ||
                        reader.ReadUInt16() != 4 || reader.ReadUInt16() != 16)
                        throw new InvalidDataException("Expected 48 kHz stereo PCM16 drum");
                    format = true;
                }
                else if (chunk == "data")
                {
                    // The data chunk must come after fmt and hold whole 4-byte stereo frames.
                    if (!format || size == 0 || size % 4 != 0) throw new InvalidDataException("Invalid drum PCM");
                    float[] samples = new float[(int)(size / 2)];
                    // Dividing 16-bit values by 32768 maps them into the range -1 to just under 1.
                    for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                    return samples;
                }
                stream.Position = end + (size & 1);
            }
            throw new InvalidDataException("Missing drum PCM");
        }
    }

    private static string Four(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

    /// <summary>
    /// Each pair loads once, on first use. LoudMain pulls in Main, so warming it loads both.
    /// </summary>
    private static readonly Lazy<float[][]> Main =
        new Lazy<float[][]>(() => new[] { Read("main-1"), Read("main-2") });
    private static readonly Lazy<float[][]> LoudMain =
        new Lazy<float[][]>(() => new[] { Master(Main.Value[0]), Master(Main.Value[1]) });
    private static readonly Lazy<float[][]> Quiet =
        new Lazy<float[][]>(() => new[] { Read("pickup-1"), Read("pickup-2") });
}
