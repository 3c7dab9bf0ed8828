/*
 * Per-frame presentation for one pair of oars. For each blade, Sample measures clearance at two
 * points near the oar tip and feeds the lower value into that blade's RowingWaterContact. It then
 * acts on the returned events: it counts them, asks the shared RowingWaterEffectsWorld for
 * splashes and rings, and drives two spatial audio sources, a one-shot contact voice and a looping
 * pull voice kept in step with the stroke phase. The constructor registers with the world and
 * Dispose releases it. A frame that fails the visibility, distance or water checks stops the
 * contacts and silences audio, so the next good frame rejoins rather than reporting transitions.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace BetterRowing
{
    // A bounded presentation instance owned by one rowing pair. Independent
    // boats share one bounded world renderer rather than creating per-frame objects.
    public sealed class RowingWaterEffects : IDisposable
    {
        /// <summary>
        /// Per-blade state: the contact tracker, the last sampled tip position relative to the boat
        /// and in world space, and the audio sources with their current levels.
        /// </summary>
        private sealed class Blade
        {
            public readonly RowingWaterContact contact = new RowingWaterContact();
            public Vector3 previousLocal;
            public Vector3 previousWorld;
            public bool sampled;
            public AudioSource entry, pull;
            /// <summary>
            /// This holds the smoothed pull-loop volume; PullLevel reports the larger of the two
            /// blades.
            /// </summary>
            public float volume;
            /// <summary>
            /// The contact voice's gain factor is 0.7 after an entry and 0.35 after an exit, and it
            /// holds until the next event.
            /// </summary>
            public float entryGain;
        }

        private readonly Blade[] _blades = { new Blade(), new Blade() };
        private GameObject _root;
        private readonly RowingWaterEffectsWorld _world;
        private bool _disposed;

        /// <summary>
        /// These counters grow over the instance's life and are never reset here.
        /// </summary>
        public int Entries { get; private set; }
        public int Exits { get; private set; }
        public int Wakes { get; private set; }
        public int JoinedWet { get; private set; }
        public float PullLevel { get { return Mathf.Max(_blades[0].volume, _blades[1].volume); } }

        /// <summary>
        /// The blade index must be 0 or 1.
        /// </summary>
        public bool PullPlaying(int blade)
        {
            return _blades[blade].pull && _blades[blade].pull.isPlaying;
        }

        public float PullTime(int blade)
        {
            return _blades[blade].pull ? _blades[blade].pull.time : 0f;
        }

        public float ContactPitch(int blade)
        {
            return _blades[blade].entry ? _blades[blade].entry.pitch : 0f;
        }

        public RowingWaterEffects()
        {
            _world = RowingWaterEffectsWorld.Acquire(this);
        }

        public void Sample(Transform boat, Transform first, Transform second, IRowingWater water,
            double stroke, float phase, float dt, bool visible, bool splashes, bool sounds, float volume,
            AudioMixerGroup mixer = null, long revision = 0, long player = 0, float duration = 1.2f)
        {
            if (_disposed)
            {
                return;
            }
            // The squared-distance test against 2500 stops the effects beyond 50 m from the main
            // camera; without a main camera the test is skipped.
            if (!visible || !boat || water == null || dt <= 0 || (!splashes && !sounds)
                || (Camera.main && (Camera.main.transform.position - boat.position).sqrMagnitude > 2500f))
            {
                Stop();
                return;
            }
            for (var blade = 0; blade < 2; blade++)
            {
                var state = _blades[blade];
                var transform = blade == 0 ? first : second;
                if (!transform)
                {
                    Stop(state);
                    continue;
                }
                // The two sample points lie 3.68 and 3.94 local units along the oar's x axis;
                // whichever sits lower against the water drives contact.
                var origin = transform.TransformPoint(new Vector3(3.68f, 0f, 0f));
                var offset = transform.TransformPoint(new Vector3(3.94f, 0f, 0f));
                var originHeight = water.Height(origin, blade);
                var offsetHeight = water.Height(offset, blade);
                if (!WaterValid(originHeight) || !WaterValid(offsetHeight))
                {
                    Stop(state);
                    continue;
                }
                // Clearance subtracts the half thickness and the world-y reach of the blade's
                // extent along local z (0.18 at the inner point, 0.13 at the outer), so a tilted
                // oar reaches lower.
                var halfThickness = Mathf.Abs(transform.TransformVector(new Vector3(0f, 0.027f, 0f)).y);
                var originClear = origin.y - originHeight - halfThickness
                    - Mathf.Abs(transform.TransformVector(new Vector3(0f, 0f, 0.18f)).y);
                var offsetClear = offset.y - offsetHeight - halfThickness
                    - Mathf.Abs(transform.TransformVector(new Vector3(0f, 0f, 0.13f)).y);
                // The event point is the sample with the smaller clearance, set at the water
                // height found there.
                var point = originClear <= offsetClear ? origin : offset;
                point.y = originClear <= offsetClear ? originHeight : offsetHeight;
                var clearance = Mathf.Min(originClear, offsetClear);
                var localPoint = boat.InverseTransformPoint(origin);
                // Velocity comes from the tip's movement in boat space turned back into world
                // space, so the boat's own travel is excluded; the first sample after a reset
                // reports zero.
                var velocity = state.sampled ? boat.TransformVector(localPoint - state.previousLocal) / dt : Vector3.zero;
                // A respawn sample can leap across the hull in one frame. Join
                // the new world position instead of dragging water through it.
                var jumped = state.sampled && (origin - state.previousWorld).sqrMagnitude > 9f;
                if (jumped)
                {
                    // After a jump the Step below receives active false, resets and returns no
                    // events, so the next frame joins from the new position.
                    state.contact.Stop();
                }
                var result = state.contact.Step(stroke, phase, clearance,
                    Mathf.Min(12f, velocity.magnitude), dt, !jumped, duration);
                // Positions are stored even on a jump, so the next frame measures velocity from
                // the new place.
                state.previousLocal = localPoint;
                state.previousWorld = origin;
                state.sampled = true;

                if (result.JoinedWet)
                {
                    JoinedWet++;
                }
                if (result.Entry)
                {
                    Entries++;
                    if (splashes)
                    {
                        // Entries splash at strength 1 and exits at 0.35, which Splash turns into
                        // 10 or 4 drops.
                        _world.Splash(point, velocity, water, blade, 1f, revision, player);
                    }
                }
                if (result.Exit)
                {
                    Exits++;
                    if (splashes)
                    {
                        _world.Splash(point, velocity, water, blade, 0.35f, revision, player);
                    }
                }
                if (result.Wake)
                {
                    Wakes++;
                    if (splashes)
                    {
                        // The ring strength is the pull, which sets how bright the ring is.
                        _world.Wake(point, velocity, water, blade, result.Pull);
                    }
                }

                if (sounds && volume > 0f)
                {
                    // Audio sources are created on the first frame with sound and kept until
                    // Dispose.
                    EnsureAudio(state, blade, mixer);
                    state.entry.outputAudioMixerGroup = state.pull.outputAudioMixerGroup = mixer;
                    // Mixer and position are reassigned every frame, so both voices follow the
                    // blade and any change of mixer.
                    state.pull.transform.position = state.entry.transform.position = point;
                    if (result.Entry || result.Exit)
                    {
                        // The pitch is 0.93 plus 0.14 times a variation keyed by revision, player,
                        // blade and event kind.
                        state.entry.pitch = 0.93f + 0.14f * RowingVisualWire.Variation(
                            revision, player, blade, result.Exit ? 1 : 0);
                        state.entryGain = result.Entry ? 0.7f : 0.35f;
                        state.entry.clip = _world.Clip(result.Entry ? 0 : 2);
                        state.entry.Play();
                    }
                    // Entry volume tracks the volume setting every frame, including while a clip
                    // is already playing.
                    state.entry.volume = Mathf.Clamp01(volume) * state.entryGain;
                    var target = result.Pull * Mathf.Clamp01(volume) * 0.6f;
                    // The pull level moves toward its target at 6 per second, so a swing from 0 to
                    // the 0.6 maximum takes 0.1 s.
                    state.volume = Mathf.MoveTowards(state.volume, target, dt * 6f);
                    state.pull.volume = state.volume;
                    if (state.volume > 0.001f)
                    {
                        // The expected loop position follows the stroke phase plus a per-blade
                        // offset, wrapped to the loop clip's 1.55 s length.
                        var expected = (phase * duration + 0.8f * RowingVisualWire.Variation(revision, player, blade, 2)) % state.pull.clip.length;
                        var drift = Mathf.Abs(state.pull.time - expected);
                        // Drift is measured around the loop, so positions 0.05 and 1.50 on a 1.55
                        // s clip differ by 0.1, not 1.45.
                        drift = Mathf.Min(drift, state.pull.clip.length - drift);
                        if (!state.pull.isPlaying)
                        {
                            state.pull.time = expected;
                            state.pull.Play();
                        }
                        else if (drift > 0.08f)
                        {
                            state.pull.time = expected;
                        }
                    }
                    if (state.volume <= 0.001f)
                    {
                        // Once the level has faded to 0.001 or below, the loop stops and later
                        // restarts at the expected position.
                        state.pull.Stop();
                    }
                }
                else
                {
                    // With sound off or volume zero, both voices stop and the pull level resets,
                    // while contact tracking goes on.
                    Silence(state);
                }
            }
        }

        private void EnsureAudio(Blade blade, int index, AudioMixerGroup mixer)
        {
            // Both sources are created together, so an existing pull source means the entry source
            // exists too.
            if (blade.pull)
            {
                return;
            }
            if (!_root)
            {
                _root = new GameObject("BetterRowing crew water audio");
            }
            // Each source gets its own child GameObject under the shared root, so destroying the
            // root in Dispose removes all of them.
            blade.entry = Source("Blade " + index + " contact", mixer);
            blade.pull = Source("Blade " + index + " pull", mixer);
            // The pull voice loops the cached wash clip, while the entry voice is given a clip at
            // each event.
            blade.pull.loop = true;
            blade.pull.clip = _world.Clip(1);
        }

        private AudioSource Source(string name, AudioMixerGroup mixer)
        {
            var entity = new GameObject(name);
            entity.transform.SetParent(_root.transform, false);
            var source = entity.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // The sources are fully 3D, with no Doppler shift and logarithmic rolloff from 2 m to
            // 35 m.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2f;
            source.maxDistance = 35f;
            source.volume = 0f;
            source.priority = 160;
            source.outputAudioMixerGroup = mixer;
            return source;
        }

        // Heights at or below -9990 are absence of water, not a deep submersion.
        public static bool WaterValid(float height)
        {
            return !float.IsNaN(height) && !float.IsInfinity(height) && height > -9990f;
        }

        private static void Silence(Blade blade)
        {
            blade.volume = 0f;
            if (blade.entry)
            {
                blade.entry.Stop();
            }
            if (blade.pull)
            {
                blade.pull.Stop();
            }
        }

        private static void Stop(Blade blade)
        {
            blade.contact.Stop();
            // Clearing sampled makes the next velocity zero and drops the jump reference.
            blade.sampled = false;
            Silence(blade);
        }

        public void Stop()
        {
            foreach (var blade in _blades)
            {
                Stop(blade);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first, so later Sample calls and repeated Dispose calls do nothing.
            _disposed = true;
            Stop();
            if (_root)
            {
                // The root goes through the world's helper so it is also destroyed outside play
                // mode.
                RowingWaterEffectsWorld.DestroyOwned(_root);
            }
            if (_world)
            {
                // Releasing the last owner destroys the shared world object.
                _world.Release(this);
            }
        }

        public static void ReleaseAll()
        {
            // This disposes every owner registered with the current world, including this one.
            RowingWaterEffectsWorld.ReleaseAll();
        }
    }
}
