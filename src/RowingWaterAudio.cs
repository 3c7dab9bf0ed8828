/*
 * Synthesizes three mono clips at 24 kHz entirely in code: kind 1 is a looping pull wash, kind 0 a
 * blade entry, and any other kind a blade lift. Samples builds low-passed noise under an envelope
 * and scatters short rising droplet chirps over it. It then either crossfades the tail into the
 * head to form a loop (kind 1) or fades out the last 600 samples, and normalizes the buffer to a
 * fixed peak. Create wraps that buffer in a non-streamed AudioClip whose PCM reader copies it
 * chunk by chunk.
 */
using System;
using UnityEngine;

namespace BetterRowing
{
    // There are deliberately no asset files or branding. Blade contact is a
    // brief noise envelope plus soft resonance, shaped in code.
    public static class RowingWaterAudio
    {
        public const int Rate = 24000;

        public static float[] Samples(int kind)
        {
            // Kind 1 lasts 1.6 s (38400 samples), kind 0 lasts 0.42 s (10080), and every other
            // kind lasts 0.28 s (6720).
            var length = (int)(Rate * (kind == 1 ? 1.6 : (kind == 0 ? 0.42 : 0.28)));
            var audio = new float[length];
            // The seed depends only on kind, so each kind yields the same waveform on every call.
            var random = new System.Random(4831 + kind * 103);
            double band = 0, smooth = 0;
            for (var index = 0; index < length; index++)
            {
                var time = index / (double)Rate;
                var noise = random.NextDouble() * 2 - 1;
                // Two one-pole low-pass filters run over the same white noise: band, at 0.26,
                // keeps more of the hiss, while smooth, at 0.018, keeps only a low rumble.
                band += 0.26 * (noise - band);
                smooth += 0.018 * (noise - smooth);
                // The loop level wobbles around 0.75, with sines completing one and three cycles
                // over 1.6 s. One-shots rise with a 4 ms attack and decay with a 100 ms (entry) or
                // 58 ms (lift) time constant.
                var envelope = kind == 1
                    ? 0.75 + 0.12 * Math.Sin(Math.PI * 2 * time / 1.6) + 0.08 * Math.Sin(Math.PI * 6 * time / 1.6)
                    : (1 - Math.Exp(-time / 0.004)) * Math.Exp(-time / (kind == 0 ? 0.100 : 0.058));
                audio[index] = (float)((band * 0.78 + smooth * 0.65 + noise * 0.04) * envelope);
            }
            var drops = kind == 1 ? 34 : (kind == 0 ? 18 : 7);
            for (var drop = 0; drop < drops; drop++)
            {
                // Drops start within the first 82% of the buffer. Each rings for four decay
                // constants or until the buffer ends, with a 1.5 ms attack and a pitch that sweeps
                // upward through the 3·t² term.
                var start = (int)(random.NextDouble() * length * 0.82);
                var frequency = 350 + random.NextDouble() * 1550;
                var decay = 0.012 + random.NextDouble() * 0.035;
                // Droplets are quieter in the loop (0.025 base) than in one-shots (0.080), each
                // scaled by a random 0.5 to 1.
                var amount = (kind == 1 ? 0.025 : 0.080) * (0.5 + random.NextDouble() * 0.5);
                for (var sample = 0; sample < Rate * decay * 4 && start + sample < length; sample++)
                {
                    var time = sample / (double)Rate;
                    audio[start + sample] += (float)(amount * (1 - Math.Exp(-time / 0.0015))
                        * Math.Exp(-time / decay)
                        * Math.Sin(Math.PI * 2 * frequency * (time + 3 * time * time)));
                }
            }
            if (kind == 1)
            {
                // A circular crossfade keeps the loop free of a seam.
                const int Fade = 1200;
                // The loop sheds its last 1200 samples (50 ms), leaving 37200 samples for kind 1.
                var output = new float[length - Fade];
                for (var index = 0; index < output.Length; index++)
                {
                    output[index] = audio[index];
                }
                for (var index = 0; index < Fade; index++)
                {
                    var t = index / (float)Fade;
                    // Output index 0 takes only audio[37200], the first shed tail sample, and
                    // blends linearly to the original head by index 1199. The output therefore
                    // ends at audio[37199] and wraps straight into its source neighbour.
                    output[index] = audio[length - Fade + index] * (1 - t) + audio[index] * t;
                }
                audio = output;
            }
            else
            {
                for (var index = 0; index < audio.Length; index++)
                {
                    // This is a linear fade over the final 600 samples (25 ms), and the last
                    // sample is multiplied by zero.
                    audio[index] *= Mathf.Clamp01((audio.Length - 1 - index) / 600f);
                }
            }
            var peak = 0f;
            foreach (var sample in audio)
            {
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            }
            // Peaks are set to 0.48 for the loop and 0.65 for one-shots; the 0.001 floor keeps a
            // silent buffer from dividing by zero.
            var gain = (kind == 1 ? 0.48f : 0.65f) / Mathf.Max(0.001f, peak);
            for (var index = 0; index < audio.Length; index++)
            {
                audio[index] *= gain;
            }
            return audio;
        }

        public static AudioClip Create(int kind)
        {
            var samples = Samples(kind);
            // The reader callback captures offset and advances it by each chunk; once the data is
            // used up, count is zero or less and the buffer is left untouched.
            var offset = 0;
            return AudioClip.Create("Better Rowing " + (kind == 1 ? "pull wash" : (kind == 0 ? "blade entry" : "blade lift")),
                samples.Length, 1, Rate, false, buffer =>
                {
                    var count = Math.Min(buffer.Length, samples.Length - offset);
                    if (count > 0)
                    {
                        Array.Copy(samples, offset, buffer, 0, count);
                    }
                    offset += count;
                });
        }
    }
}
