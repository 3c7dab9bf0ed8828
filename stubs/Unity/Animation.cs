// Plain stand-in for Unity's animation system (UnityEngine, .Animations, .Experimental.Animations,
// .Playables, Unity.Collections), not the real thing: a humanoid avatar over a transform rig, rest
// poses, and playable graphs whose script jobs run each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, Spine = 7, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18,
        LeftIndexProximal = 27, LeftMiddleProximal = 30, LeftLittleProximal = 36, RightIndexProximal = 42, RightMiddleProximal = 45, RightLittleProximal = 51,
    }

    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; } = true;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public PlayableGraph playableGraph { get; } = PlayableGraph.Create("Animator");
        public bool GetBool(string name) => name != null && _bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) { if (name != null) _bools[name] = value; }
        public Transform GetBoneTransform(HumanBodyBones bone) => _bones.TryGetValue(bone, out Transform t) && t ? t : null;
        /// <summary>Host-side: maps a humanoid bone to a rig transform and keeps its rest rotation.</summary>
        public void MapBone(HumanBodyBones bone, Transform t) { _bones[bone] = t; }
        /// <summary>Host-side: records the rig's current local rotations as the controller's rest pose.</summary>
        public void CaptureRest() { _rest.Clear(); foreach (Transform t in transform.Walk()) _rest[t] = t.localRotation; }
        /// <summary>The animation stage: each Animator puts its rig at rest, then playing graphs run their jobs.</summary>
        internal static void EvaluateAll()
        {
            // Unlike Unity, no clip is sampled here. The captured rest rotations are the whole
            // animation result, and an Animator without a controller leaves its bones as the last
            // frame set them.
            foreach (Animator a in FindObjectsByType<Animator>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled && a.runtimeAnimatorController) foreach (var pair in a._rest) if (pair.Key) pair.Key.localRotation = pair.Value;
            foreach (PlayableGraph graph in PlayableGraph.Graphs.ToList()) graph.Evaluate();
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1 }
    public interface IPlayable { }
    public interface IPlayableOutput { }

    public struct PlayableGraph
    {
        internal sealed class Data { public bool Alive = true, Playing; public readonly List<AnimationPlayableOutput.Node> Outputs = new(); }
        internal static readonly List<PlayableGraph> Graphs = new List<PlayableGraph>();
        internal Data data;
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && data.Alive;
        public void Play() { if (!IsValid()) return; data.Playing = true; if (!Graphs.Contains(this)) Graphs.Add(this); }
        /// <summary>
        /// Empty body: every playing graph is evaluated once per frame in the animation stage
        /// whatever mode is passed, unlike Unity, where the mode chooses the clock that drives the
        /// graph.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        public void Destroy() { if (data == null) return; data.Alive = false; Graphs.Remove(this); }
        internal void Evaluate()
        {
            if (!IsValid() || !data.Playing) return;
            // Only ProcessAnimation is called. ProcessRootMotion, which Unity also calls on each
            // job, never runs here, and ProcessInputs is ignored.
            foreach (var output in data.Outputs.OrderBy(o => o.Order))
                if (output.Target && output.Target.isActiveAndEnabled) output.Source?.Job?.ProcessAnimation(new AnimationStream { animator = output.Target });
        }
        public override bool Equals(object o) => o is PlayableGraph g && g.data == data;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable is AnimationScriptPlayable p && p.node != null && p.node.Graph.IsValid();
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            if (output is AnimationPlayableOutput o && value is AnimationScriptPlayable p) o.node.Source = p.node;
        }
    }
}

namespace UnityEngine.Animations
{
    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct AnimationStream { internal Animator animator; }

    public struct TransformStreamHandle
    {
        internal Transform bone; internal Animator animator;
        public bool IsValid(AnimationStream stream) => bone && stream.animator == animator;
        public Quaternion GetLocalRotation(AnimationStream stream) => bone.localRotation;
        public void SetLocalRotation(AnimationStream stream, Quaternion rotation) => bone.localRotation = rotation;
    }

    public static class AnimatorJobExtensions
    {
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform) => new TransformStreamHandle { bone = transform, animator = animator };
    }

    public struct AnimationScriptPlayable : IPlayable
    {
        internal sealed class Node { public PlayableGraph Graph; public IAnimationJob Job; public bool ProcessInputs = true; }
        internal Node node;
        /// <summary>
        /// inputCount is ignored; playables here take no inputs.
        /// </summary>
        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob =>
            new AnimationScriptPlayable { node = new Node { Graph = graph, Job = jobData } };
        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => node.Job = jobData;
        public void SetProcessInputs(bool value) => node.ProcessInputs = value;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal sealed class Node { public Animator Target; public AnimationScriptPlayable.Node Source; public int Order; }
        internal Node node;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            Node node = new Node { Target = target };
            graph.data.Outputs.Add(node);
            return new AnimationPlayableOutput { node = node };
        }
    }
}

namespace UnityEngine.Experimental.Animations
{
    public enum AnimationStreamSource { DefaultValues = 0, PreviousInputs = 1 }
    public static class AnimationPlayableOutputExtensions
    {
        /// <summary>
        /// Empty body: the stream source is never used here.
        /// </summary>
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, AnimationStreamSource streamSource) { }
        public static void SetSortingOrder(this AnimationPlayableOutput output, int sortingOrder) => output.node.Order = sortingOrder;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, Temp = 2, Persistent = 4 }
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _items;
        /// <summary>
        /// The allocator is ignored; the items live in a plain managed array.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { _items = new T[length]; }
        public bool IsCreated => _items != null;
        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Dispose() { _items = null; }
    }
}
