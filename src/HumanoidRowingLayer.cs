/*
 * Overlays a procedural rowing pose on a humanoid character by running an animation job after the
 * character's own Animator output. The constructor binds each bone the profile names and builds a
 * private playable graph. Sample is then called with a stroke phase, direction and weight; it
 * fills target rotations from the profile and hands them to the job, which slerps the streamed
 * bone rotations toward them. Dispose frees the graph and native buffers, and IsAlive turns false
 * once the graph is gone.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace BetterRowing
{
    public sealed class HumanoidRowingLayer : IDisposable
    {
        private PlayableGraph _graph;
        private AnimationScriptPlayable _playable;
        private Unity.Collections.NativeArray<TransformStreamHandle> _bones;
        private Unity.Collections.NativeArray<Quaternion> _rotations;
        private readonly Quaternion[] _sample;
        private readonly RowingAnimationProfile _profile;

        public bool IsAlive => _graph.IsValid() && _playable.IsValid();

        public HumanoidRowingLayer(Animator animator, RowingAnimationProfile profile)
        {
            if (!animator || !animator.isHuman || !animator.avatar || !animator.avatar.isValid || !animator.runtimeAnimatorController)
            {
                throw new InvalidOperationException("Crew rowing requires the native humanoid Animator.");
            }

            _profile = profile;
            _sample = new Quaternion[profile.bones.Length];
            try
            {
                _bones = new Unity.Collections.NativeArray<TransformStreamHandle>(profile.bones.Length, Unity.Collections.Allocator.Persistent);
                _rotations = new Unity.Collections.NativeArray<Quaternion>(profile.bones.Length, Unity.Collections.Allocator.Persistent);
                for (int i = 0; i < profile.bones.Length; i++)
                {
                    // Transform.Find treats the profile entry as a path under the Animator's
                    // transform, so a rig without that exact hierarchy stops construction here,
                    // and the catch below frees what was already allocated.
                    Transform bone = animator.transform.Find(profile.bones[i]);
                    if (!bone) { throw new InvalidOperationException("Unsupported character rig: missing " + profile.bones[i]); }
                    _bones[i] = animator.BindStreamTransform(bone);
                    _rotations[i] = bone.localRotation;
                }
                _graph = PlayableGraph.Create("Better Rowing crew animation");
                _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                _playable = AnimationScriptPlayable.Create(_graph, new RowingJob { bones = _bones, rotations = _rotations, weight = 0f });
                _playable.SetProcessInputs(false);
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "Better Rowing upper body", animator);
                // PreviousInputs makes this output read the pose already produced by the
                // Animator's other outputs, so the job blends over the controller's result instead
                // of starting from an empty stream.
                output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
                output.SetSortingOrder(1000);
                output.SetSourcePlayable(_playable);
                _graph.Play();
            }
            catch { Dispose(); throw; }
        }

        public void Sample(float phase, bool reverse, float weight)
        {
            if (!IsAlive) { throw new InvalidOperationException("The rowing animation job was disposed."); }
            _profile.Pose(phase, reverse, _sample);
            for (int i = 0; i < _sample.Length; i++)
            {
                _rotations[i] = _sample[i];
            }
            // The job struct is copied into the playable, so a new weight only reaches it through
            // SetJobData; the rotations array is the same native buffer the job reads. Weight is
            // clamped, so 1.4 acts as a full pose and -0.2 as none.
            _playable.SetJobData(new RowingJob { bones = _bones, rotations = _rotations, weight = Mathf.Clamp01(weight) });
        }

        public void Dispose()
        {
            // Destroying the graph also removes its playable and output. Resetting the handle
            // makes IsAlive false, and the IsCreated checks let the constructor's catch call this
            // on a half-built instance.
            if (_graph.IsValid()) { _graph.Destroy(); }
            _graph = default;
            if (_bones.IsCreated) { _bones.Dispose(); }
            if (_rotations.IsCreated) { _rotations.Dispose(); }
        }

        private struct RowingJob : IAnimationJob
        {
            public Unity.Collections.NativeArray<TransformStreamHandle> bones;
            public Unity.Collections.NativeArray<Quaternion> rotations;
            public float weight;
            public void ProcessRootMotion(AnimationStream stream) { }
            public void ProcessAnimation(AnimationStream stream)
            {
                if (weight <= 0f) { return; }
                for (int i = 0; i < bones.Length; i++)
                {
                    TransformStreamHandle bone = bones[i];
                    if (bone.IsValid(stream))
                    {
                        // Slerp by weight mixes the Animator's rotation with the target: 0.5 lands
                        // halfway, and 1 replaces it.
                        bone.SetLocalRotation(stream, Quaternion.Slerp(bone.GetLocalRotation(stream), rotations[i], weight));
                    }
                }
            }
        }
    }
}
