// Plain stand-in for Unity's object model and engine loop (UnityEngine), not the real thing:
// objects, components, transforms, messages, Time, Input, Application and a simple Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int _next;
        internal readonly int InstanceId = ++_next;
        internal bool Destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public Object() { Engine.Live.Add(this); }
        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a, aliveB = b;
            if (!aliveA || !aliveB) return !aliveA && !aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => InstanceId;
        public override string ToString() => name;
        public static void Destroy(Object obj) { if (obj) Engine.Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.Live.OfType<T>().Where(o => o && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        /// <summary>Runs when the object is destroyed (stand-in hook).</summary>
        internal virtual void Release() { }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, Started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled; _enabled = value;
                if (was && !isActiveAndEnabled) Engine.Send(this, "OnDisable");
                else if (!was && isActiveAndEnabled) Engine.Send(this, "OnEnable");
            }
        }
        public bool isActiveAndEnabled => this && _enabled && Owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public GameObject(string name) { this.name = name; Attach(new Transform()); }
        public Transform transform { get; internal set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => this && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            List<Behaviour> before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            _active = value;
            if (value) foreach (Behaviour b in Behaviours(true)) { if (b.Owner.activeInHierarchy) { Engine.Awake(b); if (b.isActiveAndEnabled) Engine.Send(b, "OnEnable"); } }
            else foreach (Behaviour b in before) Engine.Send(b, "OnDisable");
        }
        IEnumerable<Behaviour> Behaviours(bool children) =>
            (children ? transform.Walk() : new[] { transform }).SelectMany(t => t.gameObject.Components.OfType<Behaviour>()).ToList();
        T Attach<T>(T component) where T : Component
        {
            component.Owner = this; component.name = name;
            if (component is Transform t)
            {
                Transform old = transform; transform = t; Components.Insert(0, t);
                if (old != null) { Components.Remove(old); t.Adopt(old); Engine.Live.Remove(old); }
            }
            else Components.Add(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is Behaviour b && activeInHierarchy) { Engine.Awake(b); if (b.isActiveAndEnabled) Engine.Send(b, "OnEnable"); }
            return c;
        }
        public T GetComponent<T>() { foreach (Component c in Components) if (c is T t && c) return t; return default; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { T[] all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.Components).Where(c => c).OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        internal IEnumerable<Transform> Walk() { yield return this; foreach (Transform c in Children.ToList()) foreach (Transform t in c.Walk()) yield return t; }
        internal void Adopt(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            foreach (Transform c in old.Children) { c._parent = this; Children.Add(c); }
            if (old._parent != null) { int i = old._parent.Children.IndexOf(old); old._parent.Children[i] = this; _parent = old._parent; }
        }
        public Vector3 position
        {
            get => _parent ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => _parent ? _parent.localToWorldMatrix * Local : Local;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p; p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = p ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c && c.name == part);
                if (!t) return null;
            }
            return t;
        }
    }

    /// <summary>
    /// Unlike Unity's Rigidbody, this one has no gravity, drag, collisions or constraints, so
    /// velocity changes only by assignment or by the forces added before the next Integrate.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        Vector3 _force, _torque;
        public void AddForce(Vector3 force, ForceMode mode) => _force += Scaled(force, mode);
        /// <summary>
        /// Scaled divides torque by mass as a scalar, where Unity divides it by the inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => _torque += Scaled(torque, mode);
        /// <summary>As a change of velocity per second of a fixed step.</summary>
        Vector3 Scaled(Vector3 v, ForceMode mode) => mode switch
        {
            ForceMode.Force => v / mass,
            ForceMode.Acceleration => v,
            ForceMode.Impulse => v / mass / Time.fixedDeltaTime,
            _ => v / Time.fixedDeltaTime,
        };
        /// <summary>Host-side: integrates the forces of one fixed step (rotation about the hull's up axis only).</summary>
        internal void Integrate(float dt)
        {
            velocity += _force * dt; angularVelocity += _torque * dt; _force = _torque = Vector3.zero;
            transform.position += velocity * dt;
            float yaw = Vector3.Dot(angularVelocity, transform.up);
            if (yaw != 0) transform.rotation = Quaternion.AngleAxis(yaw * dt * Mathf.Rad2Deg, transform.up) * transform.rotation;
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera counts here, where Unity returns the first enabled one tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here; in Unity, Screen.width and Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// deltaTime keeps the frame step even inside FixedUpdate, where Unity returns
        /// fixedDeltaTime there.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// time follows the frame clock even inside FixedUpdate, where Unity gives the fixed step's
        /// time. With no timeScale, it always equals unscaledTime.
        /// </summary>
        public static float time => (float)Engine.Clock;
        public static float unscaledTime => (float)Engine.Clock;
        public static double realtimeSinceStartupAsDouble => Engine.Clock;
    }

    public enum KeyCode { None = 0, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, F8 = 289, F9 = 290 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>Host-side: presses a key (down in the next frame) and holds it.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) Engine.NextDown.Add(key); }
        /// <summary>Host-side: releases a key.</summary>
        public static void Release(KeyCode key) => Held.Remove(key);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);
    }

    /// <summary>
    /// Host-side engine loop: runs frames on a simulated clock in Unity's order (Start, fixed steps
    /// with Rigidbody integration, Update, animation, LateUpdate, OnGUI, deferred Destroy).
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> Pending = new List<Object>();
        internal static readonly HashSet<KeyCode> NextDown = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        static double _fixedClock;
        public static double Clock { get; private set; }
        /// <summary>Called after every GUI pass, for the host to read the frame's records.</summary>
        public static event Action FrameEnded;

        /// <summary>Destroys every object and resets the clock (between host runs and tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in Live.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToList()) DestroyNow(go);
            foreach (Object o in Live.ToList()) DestroyNow(o);
            Live.Clear(); Pending.Clear(); Input.Held.Clear(); Input.Down.Clear(); NextDown.Clear();
            Clock = _fixedClock = 0; Time.frameCount = 0; FrameEnded = null; Playables.PlayableGraph.Graphs.Clear();
        }

        public static void Run(double seconds, float step = 1f / 60f)
        {
            for (double end = Clock + seconds - 1e-9; Clock < end;) Frame(step);
        }

        public static void Frame(float step = 1f / 60f)
        {
            Clock += step; Time.deltaTime = step; Time.frameCount++;
            Input.Down.Clear(); Input.Down.UnionWith(NextDown); NextDown.Clear();
            foreach (Behaviour b in Active()) if (!b.Started && b.isActiveAndEnabled) { b.Started = true; Send(b, "Start"); }
            // Unlike Unity, nothing caps the steps in one frame by a maximum delta time, so a long
            // frame step runs every fixed step it covers.
            while (_fixedClock + Time.fixedDeltaTime <= Clock + 1e-9)
            {
                _fixedClock += Time.fixedDeltaTime;
                foreach (Behaviour b in Active()) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
                foreach (Rigidbody body in Live.OfType<Rigidbody>().ToList()) if (body && body.gameObject.activeInHierarchy) body.Integrate(Time.fixedDeltaTime);
            }
            foreach (Behaviour b in Active()) if (b.isActiveAndEnabled) Send(b, "Update");
            Animator.EvaluateAll();
            foreach (Behaviour b in Active()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here, where Unity calls it at least for a layout and a
            // repaint event, and again for input events.
            foreach (Behaviour b in Active()) if (b.isActiveAndEnabled) Send(b, "OnGUI");
            FrameEnded?.Invoke();
            foreach (Object o in Pending.ToList()) DestroyNow(o);
            Pending.Clear();
        }

        static List<Behaviour> Active() => Live.OfType<Behaviour>().Where(b => b && b.Owner != null && b.Owner.activeInHierarchy)
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ThenBy(b => b.InstanceId).ToList();

        internal static void Awake(Behaviour b) { if (b.Awoken) return; b.Awoken = true; Send(b, "Awake"); }

        internal static void Send(Behaviour b, string message)
        {
            Type type = b.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            // A message written to return IEnumerator is called, but its coroutine never runs,
            // unlike Unity's Start, which runs as a coroutine.
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + type.Name + "." + message + ": " + e.InnerException); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToList()) if (c is not Transform) DestroyNow(c);
                go.transform.SetParent(null, false);
                go.transform.Destroyed = true; Live.Remove(go.transform);
            }
            else if (obj is Transform t) { DestroyNow(t.gameObject); return; }
            else if (obj is Component comp)
            {
                if (comp is Behaviour b)
                {
                    if (b.isActiveAndEnabled) Send(b, "OnDisable");
                    if (b.Awoken) Send(b, "OnDestroy");
                }
                comp.Owner.Components.Remove(comp);
            }
            obj.Destroyed = true; obj.Release(); Live.Remove(obj);
        }
    }
}
