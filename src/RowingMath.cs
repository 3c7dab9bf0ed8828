/*
 * Plays a shared drum beat on the Unity audio DSP clock, and computes a smooth fade weight.
 * RowingBeatAudio lazily builds a hidden GameObject with two AudioSources, one per Voice: the main
 * beat and optional pickups. It rebuilds the 48 kHz stereo clips whenever the rhythm's period or
 * window changes. Each Tick passes owner time and DSP time to both voices, and each voice keeps at
 * most one scheduled clip aligned with owner time. Bad input, a paused listener, zero volume, a
 * DSP regression or a new rhythm revision stops both voices. An audio configuration change
 * disposes everything, and the next Tick rebuilds it.
 */
using System;
using System.IO;
using UnityEngine;

namespace BetterRowing
{
    public sealed class RowingBeatAudio : IDisposable
    {
        /// <summary>
        /// Sample data is interleaved stereo, so a clip's length in frames is the array length
        /// divided by Channels.
        /// </summary>
        public const int Rate = 48000; public const int Channels = 2;
        /// <summary>
        /// _previousDsp starts as NaN, so the first DSP regression check is false; _clockTolerance
        /// keeps a 25 ms default until EnsureAudio measures the buffer.
        /// </summary>
        private readonly Voice _main = new(); private readonly Voice _pickup = new(); private GameObject _root; private AudioClip[] _clips, _pickupClips; private long _revision; private float _period, _window; private double _previousDsp = double.NaN, _clockTolerance = .025; private bool _listening;
        public int ScheduledCount => _main.Scheduled; public int PickupScheduledCount => _pickup.Scheduled; public int CancelledCount => _main.Cancelled + _pickup.Cancelled;
        public long LastBeat => _main.LastBeat; public long LastPickupBeat => _pickup.LastBeat; public double ScheduledDsp => _main.Due; public double PickupScheduledDsp => _pickup.Due; public bool Pending => _main.Pending; public bool PickupPending => _pickup.Pending; public bool MainPlaying => _main.Source && _main.Source.isPlaying; public bool PickupPlaying => _pickup.Source && _pickup.Source.isPlaying; public bool Playing => MainPlaying || PickupPlaying; public float Volume => _main.Source ? _main.Source.volume : 0f; public int SamplePosition => _main.Source ? _main.Source.timeSamples : 0; public int PickupSamplePosition => _pickup.Source ? _pickup.Source.timeSamples : 0; public int MainVariation => _main.Variation; public int PickupVariation => _pickup.Variation;
        public static float[] Samples(float period = 3f, int variation = 0) => RowingDrumPattern.Hit(period, variation, true);
        public static AudioClip CreateClip(float period = 3f, int variation = 0) => Clip("Better Rowing acoustic drum " + variation, Samples(period, variation));
        /// <summary>
        /// The reader callback hands out the data in order, tracking its position in the captured
        /// offset, and fills zeros once the data runs out.
        /// </summary>
        private static AudioClip Clip(string name, float[] data)
        {
            var offset = 0; return AudioClip.Create(name, data.Length / Channels, Channels, Rate, false, buffer =>
            {
                var n = Math.Min(buffer.Length, data.Length - offset);
                if (n > 0) Array.Copy(data, offset, buffer, 0, n);
                offset += n; if (n < buffer.Length) Array.Clear(buffer, n, buffer.Length - n);
            });
        }
        private AudioSource Source()
        {
            // 2D with no doppler, so the beat sounds the same wherever the listener is.
            var source = _root.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = false; source.spatialBlend = 0f; source.dopplerLevel = 0f; source.pitch = 1f; source.priority = 32; source.ignoreListenerPause = false; return source;
        }
        private void EnsureAudio(RowingRhythm rhythm)
        {
            // Created once; HideAndDontSave keeps the object out of the hierarchy and saved
            // scenes.
            if (!_root) { _root = new GameObject("Better Rowing shared beat") { hideFlags = HideFlags.HideAndDontSave }; _main.Source = Source(); _pickup.Source = Source(); }
            // Both voices stop before the old clips are destroyed, so no source is left holding a
            // destroyed clip.
            if (_clips == null || !_clips[0] || _period != rhythm.Period || _window != rhythm.Window)
            {
                _main.Stop(); _pickup.Stop(); DestroyClips(_clips); DestroyClips(_pickupClips); _period = rhythm.Period; _window = rhythm.Window;
                _clips = new[] { CreateClip(_period, 0), CreateClip(_period, 1) }; _main.Clips = _clips;
                // With no pickups for this period the pickup clips stay null, and Tick skips the
                // pickup voice.
                _pickupClips = RowingDrumPattern.HasPickups(_period) ? new[] {
                    Clip("Better Rowing acoustic pickups 0", RowingDrumPattern.Pickups(_period, _window, 0, true)),
                    Clip("Better Rowing acoustic pickups 1", RowingDrumPattern.Pickups(_period, _window, 1, true)) } : null; _pickup.Clips = _pickupClips;
            }
            if (!_listening)
            {
                AudioSettings.GetDSPBufferSize(out var buffer, out _);
                // Tolerance is one DSP buffer in seconds plus 10 ms, at least 25 ms; e.g. 1024
                // frames at 48000 Hz gives 0.0213 + 0.01 ≈ 0.031 s.
                _clockTolerance = Math.Max(.025, buffer / (double)Math.Max(1, AudioSettings.outputSampleRate) + .01);
                AudioSettings.OnAudioConfigurationChanged += AudioChanged;
                _listening = true;
            }
        }
        /// <summary>
        /// Disposing also unsubscribes, and the next Tick's EnsureAudio recreates the sources,
        /// clips and subscription.
        /// </summary>
        private void AudioChanged(bool deviceWasChanged) => Dispose();
        /// <remarks>Supersedes any clip whose future DSP start was not reached, including tiny regressions or device jumps.</remarks>
        public void Tick(RowingRhythm rhythm, double ownerTime, double dsp, bool enabled, float volume)
        {
            if (!enabled || !rhythm.Valid || !RowingVisualWire.Finite(ownerTime) || !RowingVisualWire.Finite(dsp) || AudioListener.pause || volume <= 0f) { Stop(); return; }
            if (dsp < _previousDsp) Stop();
            // A new rhythm revision drops anything scheduled for the old one.
            if (_revision != rhythm.Revision) { Stop(); _revision = rhythm.Revision; }
            _previousDsp = dsp; EnsureAudio(rhythm); _main.Source.volume = _pickup.Source.volume = Mathf.Clamp01(volume);
            _main.Tick(rhythm, ownerTime, dsp, _clockTolerance);
            // The pickup voice is given owner time advanced by PickupLead, so it schedules against
            // the same rhythm shifted by that lead.
            if (_pickupClips != null) _pickup.Tick(rhythm, ownerTime + RowingDrumPattern.PickupLead(rhythm.Period, rhythm.Window), dsp, _clockTolerance);
        }
        /// <summary>
        /// Resetting _revision and _previousDsp makes the next Tick start fresh.
        /// </summary>
        public void Stop() { _main.Stop(); _pickup.Stop(); _revision = 0; _previousDsp = double.NaN; }
        public void Dispose()
        {
            Stop(); if (_listening) { AudioSettings.OnAudioConfigurationChanged -= AudioChanged; _listening = false; }
            if (_root) UnityEngine.Object.Destroy(_root); DestroyClips(_clips); DestroyClips(_pickupClips); _root = null; _clips = null; _pickupClips = null; _main.Clips = null; _pickup.Clips = null; _main.Source = null; _pickup.Source = null;
        }
        private static void DestroyClips(AudioClip[] clips) { if (clips != null) foreach (var clip in clips) if (clip) UnityEngine.Object.Destroy(clip); }
        private sealed class Voice
        {
            public AudioSource Source; public AudioClip[] Clips; private readonly RowingBeatPlanner _planner = new();
            public int Variation; public long LastBeat = -1; public bool Pending; public double Due; private double _ownerDue; public int Scheduled, Cancelled;
            public void Tick(RowingRhythm rhythm, double ownerTime, double dsp, double tolerance)
            {
                if (Pending)
                {
                    if (dsp >= Due) Pending = false;
                    else
                    {
                        // translated is how far ahead in owner time the scheduled beat lies, and
                        // projected is the DSP time that matches it now.
                        var translated = _ownerDue - ownerTime;
                        var projected = dsp + translated;
                        // Cancel when the beat has passed by more than the tolerance, lies beyond
                        // the planner's look-ahead plus 0.1 s, or has drifted within 60 ms of its
                        // start, too late to move.
                        if (translated < -tolerance || translated > RowingBeatPlanner.LookAhead + .1 || (Due - dsp <= .06 && Math.Abs(projected - Due) > tolerance))
                        { Source.Stop(); Pending = false; Cancelled++; }
                        else if (Due - dsp > .06 && translated > .06 && Math.Abs(projected - Due) > tolerance) { Source.SetScheduledStartTime(projected); Due = projected; }
                    }
                }
                // Even beats play clip 0 and odd beats clip 1; _ownerDue records the beat's owner
                // time for later drift checks.
                if (!Pending && _planner.Next(rhythm, ownerTime, dsp, out var beat, out var start)) { Variation = (int)(beat & 1L); Source.clip = Clips[Variation]; Source.PlayScheduled(start); Due = start; _ownerDue = rhythm.At(beat); Pending = true; LastBeat = beat; Scheduled++; }
            }
            /// <summary>
            /// A cancellation is counted only if a clip was pending; resetting the planner lets the
            /// next Tick plan from scratch.
            /// </summary>
            public void Stop() { if (Pending) Cancelled++; if (Source) Source.Stop(); Pending = false; _planner.Reset(); }
        }
    }

    internal static class RowingBlend
    {
        /// <summary>
        /// Returns 0 outside (started, started + duration). The weight rises by smoothstep over an
        /// edge of min(0.12, 20% of duration), holds at 1, and falls symmetrically. E.g. duration 1
        /// and age 0.06 gives x = 0.5 and weight 0.5.
        /// </summary>
        internal static float Weight(double now, double started, float duration)
        {
            if (!RowingMath.Finite(now) || !RowingMath.Finite(started) || !RowingMath.Finite(duration) || duration <= 0f) return 0f;
            var age = now - started; if (age <= 0d || age >= duration) return 0f;
            var edge = Math.Min(.12d, duration * .2d); var x = Math.Min(1d, Math.Min(age / edge, (duration - age) / edge));
            return (float)(x * x * (3d - 2d * x));
        }
    }
}
