/*
 * Supplies the shared oar mesh, its wood texture and per-boat oar materials, and spawns oar
 * objects that use them. Create loads the mesh and texture once from embedded resources. It then
 * picks a material from the boat's own renderers and hands it to RowingOarStyle. The result is
 * cached under boat and variant, so oars with the same key share one array. Release destroys all
 * of these, and the next Create loads everything again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BetterRowing
{
    internal static class OarAsset
    {
        private static Mesh _mesh;
        private static Texture2D _wood;
        private static readonly Dictionary<string, Material[]> _materials = new Dictionary<string, Material[]>();
        /// <summary>
        /// Reach is the largest local x of the mesh bounds, floored at 0.1, and 4 while no mesh is
        /// loaded.
        /// </summary>
        internal static float BladeReach => _mesh ? Mathf.Max(0.1f, _mesh.bounds.max.x) : 4f;

        internal static GameObject Create(Transform parent, string boat, string seat, int side)
        {
            EnsureLoaded();
            int variant = RowingOarStyle.Variant(boat, seat, side);
            string key = boat + "/" + variant;
            if (!_materials.TryGetValue(key, out Material[] materials))
            {
                Material source = null;
                float largest = -1f;
                foreach (MeshRenderer r in parent.GetComponentsInChildren<MeshRenderer>())
                {
                    // Skips objects whose names start with BetterRowing, such as oars made here,
                    // and anything under a Player, so neither can become the material source.
                    if (r.name.StartsWith("BetterRowing", StringComparison.Ordinal) || r.GetComponentInParent<Player>()) { continue; }
                    Vector3 s = r.bounds.size;
                    float volume = s.x * s.y * s.z;
                    // Candidates must be opaque (render queue below 3000, where the transparent
                    // range starts) and expose _Color and _MainTex. If none qualify, source stays
                    // null when passed to Materials.
                    foreach (Material m in r.sharedMaterials)
                    {
                        // The volume <= largest test keeps the first material of the largest renderer,
                        // since later materials of the same renderer tie.
                        if (!m || m.renderQueue >= 3000 || !m.HasProperty("_Color") || !m.HasProperty("_MainTex") || volume <= largest) { continue; }
                        source = m;
                        largest = volume;
                    }
                }
                materials = RowingOarStyle.Materials(source, _wood, boat, variant);
                _materials.Add(key, materials);
            }
            GameObject oar = new GameObject("BetterRowing_OriginalOar");
            oar.transform.SetParent(parent, false);
            oar.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = oar.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            return oar;
        }

        private static void EnsureLoaded()
        {
            if (_mesh) { return; }
            Data data;
            using (Stream input = typeof(OarAsset).Assembly.GetManifestResourceStream("BetterRowing.oar.json"))
            {
                data = RowingJson.Read<Data>(input);
            }
            // Positions are flat xyz triples and triangles flat index triples, with one group
            // entry per triangle: 12 indices make 4 triangles and need 4 groups.
            if (data.schema != 1 || data.positions.Length % 3 != 0 || data.triangles.Length % 3 != 0 || data.groups.Length != data.triangles.Length / 3)
            {
                throw new InvalidDataException("Invalid oar mesh schema.");
            }
            Texture2D wood = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "BetterRowing_OriginalWeatheredWood",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 2
            };
            try
            {
                using (Stream input = typeof(OarAsset).Assembly.GetManifestResourceStream("BetterRowing.oar-weathered-wood.png"))
                using (MemoryStream texture = new MemoryStream())
                {
                    if (input == null) { throw new InvalidDataException("Missing original oar wood texture."); }
                    input.CopyTo(texture);
                    // LoadImage is looked up by its three-argument signature and called through
                    // reflection; the final true marks the texture non-readable after upload.
                    MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                    if (load == null || !(bool)load.Invoke(null, new object[] { wood, texture.ToArray(), true }))
                    {
                        throw new InvalidDataException("Oar wood texture did not load.");
                    }
                }
                // The mesh is built only after the texture has loaded, so _mesh and _wood are set
                // together. A failure at any step leaves _mesh null, and the next Create retries.
                _mesh = RowingOarStyle.BuildMesh(data.positions, data.triangles, data.groups);
                _wood = wood;
            }
            catch
            {
                UnityEngine.Object.Destroy(wood);
                throw;
            }
        }

        internal static void Release()
        {
            if (_mesh) { UnityEngine.Object.Destroy(_mesh); }
            foreach (Material[] materials in _materials.Values)
            {
                foreach (Material material in materials)
                {
                    if (material) { UnityEngine.Object.Destroy(material); }
                }
            }
            if (_wood) { UnityEngine.Object.Destroy(_wood); }
            // Clearing the fields and the cache returns the class to its unloaded state, so
            // BladeReach reports 4 again and Create reloads.
            _mesh = null;
            _wood = null;
            _materials.Clear();
        }

        [Serializable]
        private sealed class Data
        {
            public int schema;
            public float[] positions = Array.Empty<float>();
            public float[] colors = Array.Empty<float>();
            public int[] triangles = Array.Empty<int>();
            public int[] groups = Array.Empty<int>();
        }
    }
}
