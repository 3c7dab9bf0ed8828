/*
 * A single shared component, created on the first Acquire and destroyed when its last
 * RowingWaterEffects owner releases it, holding fixed pools of 48 wake rings and 96 drops and the
 * three lazily built clips. Splash and Wake write into the next slot and overwrite the oldest
 * entry once the pool wraps. Each LateUpdate, run late through execution order 31000, Tick ages
 * every live entry and discards expired entries or ones over missing water. It then rebuilds one
 * dynamic mesh of vertex-colored triangles: rings as three-band strips tilted to the local water
 * slope, and drops as camera-facing diamonds falling under gravity. The mesh and material are
 * created on the first frame that has geometry and a usable shader.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterRowing
{
    // A fixed pool of geometry which is entirely local to clients.
    [DefaultExecutionOrder(31000)]
    public sealed class RowingWaterEffectsWorld : MonoBehaviour
    {
        public const int RingLimit = 48;
        public const int DropLimit = 96;

        private struct Ring
        {
            /// <summary>
            /// Each ring and drop keeps the water source and blade index it was spawned with, so
            /// Tick samples height through the same source.
            /// </summary>
            public Vector3 point, axis;
            /// <summary>
            /// A life of zero marks a free slot, and writing default(Ring) frees it.
            /// </summary>
            public float age, life, strength;
            public IRowingWater water;
            public int blade;
        }

        private struct Drop
        {
            public Vector3 point, velocity;
            public float age, life, size;
            public IRowingWater water;
            public int blade;
        }

        /// <summary>
        /// One world exists at a time; the field is cleared on the final release and in OnDestroy.
        /// </summary>
        private static RowingWaterEffectsWorld _instance;
        /// <summary>
        /// The world stays alive while this set is non-empty.
        /// </summary>
        private readonly HashSet<RowingWaterEffects> _owners = new HashSet<RowingWaterEffects>();
        private readonly Ring[] _rings = new Ring[RingLimit];
        private readonly Drop[] _drops = new Drop[DropLimit];
        private readonly AudioClip[] _clips = new AudioClip[3];
        /// <summary>
        /// These buffers are cleared every Tick. Their capacities cover full pools: 48 rings × 75
        /// vertices plus 96 drops × 4 gives 3984 vertices, and 48 × 288 plus 96 × 6 gives 14400
        /// indices.
        /// </summary>
        private readonly List<Vector3> _vertices = new List<Vector3>(4000);
        private readonly List<Color> _colors = new List<Color>(4000);
        private readonly List<int> _indices = new List<int>(15000);
        /// <summary>
        /// The cursors only grow; the slot used is the cursor modulo the pool size.
        /// </summary>
        private int _ringCursor, _dropCursor;
        private Mesh _mesh;
        private Material _material;
        private MeshRenderer _renderer;
        /// <summary>
        /// This is set once no shader is found, so the lookup and warning are not repeated.
        /// </summary>
        private bool _shaderUnavailable;

        public int ActiveRings { get; private set; }
        public int ActiveDrops { get; private set; }
        public static RowingWaterEffectsWorld Current { get { return _instance; } }

        public static RowingWaterEffectsWorld Acquire(RowingWaterEffects owner)
        {
            // The world object is created on demand, and registering the same owner twice has no
            // effect because owners are a set.
            if (!_instance)
            {
                _instance = new GameObject("BetterRowing world water effects")
                    .AddComponent<RowingWaterEffectsWorld>();
            }
            _instance._owners.Add(owner);
            return _instance;
        }

        public AudioClip Clip(int kind)
        {
            // Clips are built on first request and cached; kind indexes a three-slot array, so
            // only 0, 1 and 2 are valid.
            if (!_clips[kind])
            {
                _clips[kind] = RowingWaterAudio.Create(kind);
            }
            return _clips[kind];
        }

        public void Release(RowingWaterEffects owner)
        {
            _owners.Remove(owner);
            // Destroying its own GameObject runs OnDestroy, which frees the mesh, material and
            // clips.
            if (_owners.Count == 0)
            {
                _instance = null;
                DestroyOwned(gameObject);
            }
        }

        public static void ReleaseAll()
        {
            if (!_instance)
            {
                return;
            }
            // Owners are copied first because each Dispose calls Release, which removes entries
            // from the set.
            var owners = new RowingWaterEffects[_instance._owners.Count];
            _instance._owners.CopyTo(owners);
            foreach (var owner in owners)
            {
                owner.Dispose();
            }
        }

        private bool EnsureMesh()
        {
            if (_mesh)
            {
                return true;
            }
            if (_shaderUnavailable)
            {
                return false;
            }
            // The sprite shader is tried first, then the legacy alpha-blended particle shader.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (!shader)
            {
                _shaderUnavailable = true;
                Debug.LogWarning("Better Rowing: no resident alpha particle shader; "
                    + "water spray/ripples unavailable.");
                return false;
            }
            // Render queue 3001 draws the foam just after the default transparent queue of 3000.
            _material = new Material(shader) { name = "BetterRowing water foam", renderQueue = 3001 };
            _mesh = new Mesh { name = "BetterRowing pooled water mesh" };
            // The mesh is marked dynamic because it is rewritten every frame.
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            return true;
        }

        public void Splash(Vector3 point, Vector3 velocity, IRowingWater water, int blade, float strength,
            long revision = 0, long player = 0)
        {
            Wake(point, velocity, water, blade, strength);
            // Strong splashes, such as entries at 1.0, throw 10 drops and weaker ones, such as
            // exits at 0.35, throw 4. They are spaced evenly around a circle and jittered by up to
            // 0.3 radian times the variation.
            var count = strength > 0.5f ? 10 : 4;
            for (var index = 0; index < count; index++)
            {
                var angle = index * Mathf.PI * 2f / count
                    + RowingVisualWire.Variation(revision, player, blade, 10 + index * 4) * 0.3f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Drops start 6 cm out and 2.5 cm up. They are thrown outward and upward in
                // proportion to strength, plus a tenth of the blade velocity capped at length 3.
                _drops[_dropCursor++ % DropLimit] = new Drop
                {
                    point = point + outward * 0.06f + Vector3.up * 0.025f,
                    velocity = outward * (0.3f + 0.5f * RowingVisualWire.Variation(
                                 revision, player, blade, 11 + index * 4)) * strength
                             + Vector3.up * (0.8f + 0.8f * RowingVisualWire.Variation(
                                 revision, player, blade, 12 + index * 4)) * strength
                             + Vector3.ClampMagnitude(velocity, 3f) * 0.1f,
                    life = 0.65f,
                    size = 0.012f + 0.013f * RowingVisualWire.Variation(
                               revision, player, blade, 13 + index * 4),
                    water = water,
                    blade = blade
                };
            }
        }

        public void Wake(Vector3 point, Vector3 velocity, IRowingWater water, int blade, float strength)
        {
            // Flattening the velocity aligns the ring's long axis with the blade's horizontal
            // motion; a nearly still blade falls back to world forward.
            velocity.y = 0f;
            _rings[_ringCursor++ % RingLimit] = new Ring
            {
                point = point,
                axis = velocity.sqrMagnitude > 0.001f ? velocity.normalized : Vector3.forward,
                life = 1.25f,
                strength = Mathf.Clamp01(strength),
                water = water,
                blade = blade
            };
        }

        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }

        // A ring follows the sampled water slope; drops face the camera.
        public void Tick(float dt)
        {
            // A zero dt redraws without aging anything, while a negative or non-finite dt skips
            // the frame and leaves the previous mesh.
            if (dt < 0f || float.IsNaN(dt) || float.IsInfinity(dt))
            {
                return;
            }
            _vertices.Clear();
            _colors.Clear();
            _indices.Clear();
            ActiveRings = ActiveDrops = 0;
            for (var index = 0; index < RingLimit; index++)
            {
                // ring is a copy and is written back after updating.
                var ring = _rings[index];
                if (ring.life <= 0f)
                {
                    continue;
                }
                ring.age += dt;
                if (ring.age >= ring.life)
                {
                    _rings[index] = default(Ring);
                    continue;
                }
                var height = ring.water.Height(ring.point, ring.blade);
                if (!RowingWaterEffects.WaterValid(height))
                {
                    _rings[index] = default(Ring);
                    continue;
                }
                // Slope comes from heights 0.25 units to the right and forward: a rise of 0.05
                // gives 0.2. It is clamped to ±1 and is zero where the neighbouring height is
                // invalid.
                var rightHeight = ring.water.Height(ring.point + Vector3.right * 0.25f, ring.blade);
                var forwardHeight = ring.water.Height(ring.point + Vector3.forward * 0.25f, ring.blade);
                // Each frame the ring is lifted to 1.8 cm above the current surface, so it rides
                // the waves.
                ring.point.y = height + 0.018f;
                var slopeX = RowingWaterEffects.WaterValid(rightHeight) ? Mathf.Clamp((rightHeight - height) * 4f, -1f, 1f) : 0f;
                var slopeZ = RowingWaterEffects.WaterValid(forwardHeight) ? Mathf.Clamp((forwardHeight - height) * 4f, -1f, 1f) : 0f;
                AddRing(ring, slopeX, slopeZ);
                _rings[index] = ring;
                ActiveRings++;
            }

            var camera = Camera.main;
            var right = camera ? camera.transform.right : Vector3.right;
            var up = camera ? camera.transform.up : Vector3.up;
            for (var index = 0; index < DropLimit; index++)
            {
                var drop = _drops[index];
                if (drop.life <= 0f)
                {
                    continue;
                }
                drop.age += dt;
                // Drops fall at 6 units per second squared and vanish when they age out, lose
                // valid water, or sink below the surface.
                drop.velocity += Vector3.down * (6f * dt);
                drop.point += drop.velocity * dt;
                var height = drop.water.Height(drop.point, drop.blade);
                if (drop.age >= drop.life || !RowingWaterEffects.WaterValid(height) || drop.point.y < height)
                {
                    _drops[index] = default(Drop);
                    continue;
                }
                var at = _vertices.Count;
                // Drops shrink linearly to half size by the end of their life.
                var size = drop.size * (1f - drop.age / drop.life * 0.5f);
                // Built from camera right and up, so the diamond faces the viewer, with a taller
                // top and a fainter bottom point.
                Vertex(drop.point - right * size, new Color(0.85f, 0.94f, 1f, 0.65f));
                Vertex(drop.point + up * size * 1.6f, new Color(0.85f, 0.94f, 1f, 0.75f));
                Vertex(drop.point + right * size, new Color(0.85f, 0.94f, 1f, 0.65f));
                Vertex(drop.point - up * size, new Color(0.85f, 0.94f, 1f, 0.35f));
                Triangle(at, at + 1, at + 2);
                Triangle(at, at + 2, at + 3);
                _drops[index] = drop;
                ActiveDrops++;
            }
            // With nothing alive the renderer is hidden, and the previous mesh is left in place.
            if (_vertices.Count == 0)
            {
                if (_renderer)
                {
                    _renderer.enabled = false;
                }
                return;
            }
            if (!EnsureMesh())
            {
                return;
            }
            _renderer.enabled = true;
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetColors(_colors);
            // The final argument recomputes the bounds, so culling fits the new geometry.
            _mesh.SetTriangles(_indices, 0, true);
        }

        private void AddRing(Ring ring, float slopeX, float slopeZ)
        {
            const int Segments = 24;
            const int Bands = 3;
            var at = _vertices.Count;
            var progress = ring.age / ring.life;
            // The radius grows 0.43 per second from 0.08, reaching about 0.62 at the 1.25 s life,
            // while the band width shrinks from 0.032 to 0.008.
            var radius = 0.08f + ring.age * 0.43f;
            var width = 0.024f * (1 - progress) + 0.008f;
            // Intensity fades in over 35 ms and out quadratically; a full-strength ring peaks near
            // 0.39 alpha.
            var intensity = (0.17f + ring.strength * 0.22f) * (1 - progress) * (1 - progress)
                * Mathf.Clamp01(ring.age / 0.035f);
            var tangent = Vector3.Cross(Vector3.up, ring.axis);
            for (var segment = 0; segment <= Segments; segment++)
            {
                for (var band = 0; band < Bands; band++)
                {
                    var angle = segment * Mathf.PI * 2f / Segments;
                    // The ring is stretched 1.15× along the motion axis, and its three bands lie
                    // one width inside, on and outside the radius.
                    var offset = (ring.axis * Mathf.Cos(angle) * 1.15f + tangent * Mathf.Sin(angle))
                        * (radius + (band - 1) * width);
                    // The height offset follows the sampled slopes, which tilts the ring into the
                    // local water plane.
                    offset.y = offset.x * slopeX + offset.z * slopeZ;
                    // Only the middle band is visible, so each strip fades to transparent at both
                    // edges.
                    Vertex(ring.point + offset, new Color(0.74f, 0.87f, 0.9f, band == 1 ? intensity : 0f));
                    // Segment 24 repeats angle 0 to close the loop; each pair of neighbouring
                    // bands between consecutive segments forms a quad of two triangles.
                    if (segment > 0 && band < Bands - 1)
                    {
                        var previous = at + (segment - 1) * Bands + band;
                        var current = at + segment * Bands + band;
                        Triangle(previous, current, previous + 1);
                        Triangle(previous + 1, current, current + 1);
                    }
                }
            }
        }
        private void Vertex(Vector3 point, Color color)
        {
            _vertices.Add(point);
            _colors.Add(color);
        }

        private void Triangle(int a, int b, int c)
        {
            _indices.Add(a);
            _indices.Add(b);
            _indices.Add(c);
        }

        public static void DestroyOwned(Object obj)
        {
            // Destroy is deferred in play mode, while outside play mode the object is removed at
            // once.
            if (Application.isPlaying)
            {
                Destroy(obj);
            }
            else
            {
                DestroyImmediate(obj);
            }
        }

        private void OnDestroy()
        {
            // The check keeps OnDestroy from clearing a newer instance.
            if (_instance == this)
            {
                _instance = null;
            }
            if (_mesh)
            {
                DestroyOwned(_mesh);
            }
            if (_material)
            {
                DestroyOwned(_material);
            }
            foreach (var clip in _clips)
            {
                if (clip)
                {
                    DestroyOwned(clip);
                }
            }
        }
    }
}
