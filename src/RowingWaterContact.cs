/*
 * Tracks whether one oar blade is in the water from frame to frame and turns that into per-frame
 * events: a first entry, an exit after pulling, periodic wake beats while pulling, and a pull
 * strength. Step takes the stroke number, the stroke phase in 0..1, the blade's clearance above
 * the surface and its speed, and it keeps its state between calls. A change of stroke number
 * resets the per-stroke flags. Stop clears the sampled, wet and pulled flags, so the next valid
 * Step treats its sample as a fresh join rather than a transition.
 */
using System;

namespace BetterRowing
{
    // Pure state of one blade.
    public sealed class RowingWaterContact
    {
        /// <summary>
        /// NaN means no stroke has been seen yet, so the first stroke number of any value is
        /// accepted.
        /// </summary>
        private double _stroke = double.NaN;
        private float _phase;
        /// <summary>
        /// This is the highest wake beat already passed in the current stroke; beats are 0.1 s
        /// apart, counted from phase 0.08.
        /// </summary>
        private int _wakeIndex;
        private bool _sampled;
        private bool _wet;
        private bool _entered;
        private bool _pulled;

        public struct Result
        {
            public bool Wet, Entry, Exit, Wake, JoinedWet;
            public float Pull;
        }

        public void Stop()
        {
            // _stroke and _entered survive a Stop, so a blade stopped mid-stroke cannot report a
            // second entry in the same stroke.
            _sampled = _wet = _pulled = false;
        }

        public Result Step(double stroke, float phase, float clearance, float speed,
            float dt, bool active, float duration = 1.2f)
        {
            var result = new Result();
            // Inactive or non-finite input, a non-positive duration or dt, or a phase outside 0..1
            // clears the state and returns an empty result.
            if (!active || !Finite(stroke) || !Finite(phase) || !Finite(clearance)
                || !Finite(speed) || !Finite(dt) || !Finite(duration)
                || duration <= 0f || phase < 0 || phase > 1 || dt <= 0)
            {
                Stop();
                return result;
            }
            // An older stroke number is ignored and leaves the state unchanged.
            if (Finite(_stroke) && stroke < _stroke)
            {
                return result;
            }
            if (stroke != _stroke)
            {
                _stroke = stroke;
                _sampled = false;
                _entered = false;
                _pulled = false;
            }
            // A sample is a fresh join when nothing was sampled, the phase moved back by more than
            // 0.001, dt exceeded 0.2 s, or the phase leapt ahead by more than 0.28. Joins never
            // report Entry, Exit, Pull or Wake.
            var begins = !_sampled || phase < _phase - 0.001f || dt > 0.2f
                || phase - _phase > 0.28f;
            var wasWet = _wet;
            // With duration 1.2 and phase 0.5, (0.42 × 1.2) / 0.1 = 5.04, which gives beat 5. The
            // 1e-6 keeps exact multiples from flooring one short.
            var phaseBeats = (int)Math.Floor(Math.Max(0, (phase - 0.08) * duration) / 0.1 + 1e-6);
            if (begins)
            {
                _wet = clearance < -0.012f;
                // A phase discontinuity rejoins the geometry without replaying
                // every ring from the skipped interval.
                _wakeIndex = phaseBeats;
                _pulled = false;
            }
            else
            {
                // This is hysteresis: wet begins below −0.012 but ends only above +0.018, so
                // jitter between those values keeps the current state.
                if (_wet)
                {
                    if (clearance > 0.018f)
                    {
                        _wet = false;
                    }
                }
                else if (clearance < -0.012f)
                {
                    _wet = true;
                }
            }
            result.Wet = _wet;
            result.JoinedWet = begins && _wet;
            // Entry fires at most once per stroke, on a dry-to-wet change in the first half of the
            // phase.
            result.Entry = !begins && !wasWet && _wet && !_entered && phase <= 0.5f;
            if (result.Entry)
            {
                _entered = true;
            }
            // Exit needs a wet-to-dry change in the second half, and only after the blade actually
            // pulled.
            result.Exit = !begins && wasWet && !_wet && _pulled && phase > 0.5f;
            if (result.Exit)
            {
                _pulled = false;
            }
            if (_wet && phase >= 0.08f && phase <= 0.5f && !begins)
            {
                // Depth factor times speed factor, each clamped to 0..1: depth saturates at
                // clearance −0.168 and speed at 2.48. For example, clearance −0.102 and speed 1.28
                // give 0.5 × 0.5 = 0.25.
                result.Pull = Math.Min(1f, Math.Max(0f, (-clearance + 0.012f) / 0.18f))
                    * Math.Min(1f, Math.Max(0f, (speed - 0.08f) / 2.4f));
                _pulled |= result.Pull > 0.03f;
                // A wake is due when the pull is noticeable and a new beat has begun since the
                // last recorded one.
                if (result.Pull > 0.03f && phaseBeats > _wakeIndex)
                {
                    result.Wake = true;
                }
            }
            // The index rises even while the blade is dry or idle, so skipped beats never produce
            // wakes later.
            _wakeIndex = Math.Max(_wakeIndex, phaseBeats);
            _phase = phase;
            _sampled = true;
            return result;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
