// Plain stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering), not the real
// thing: nothing is drawn; meshes, materials, textures and asset bundles hold real data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; Unity reports false for a mesh whose CPU copy is not readable, such as
        /// one imported without read/write enabled.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; private set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Fixed at one; in Unity the count follows the mesh's vertex layout and can be higher.
        /// </summary>
        public int vertexBufferCount => 1;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        /// <summary>
        /// These three are read-only here and can be filled only through SetUVs (channel 1),
        /// SetTangents and SetColors, while Unity's properties also have setters.
        /// </summary>
        public Vector2[] uv2 => (Vector2[])_uv2.Clone();
        public Vector4[] tangents => (Vector4[])_tangents.Clone();
        public Color[] colors => (Color[])_colors.Clone();
        public int[] triangles { get => _submeshes.SelectMany(s => s).ToArray(); set { subMeshCount = 1; _submeshes[0] = (int[])value.Clone(); RecalculateBounds(); } }
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) { _submeshes[submesh] = (int[])triangles.Clone(); RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { _submeshes[submesh] = triangles.ToArray(); if (calculateBounds) RecalculateBounds(); }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => _normals = v.ToArray();
        public void SetTangents(List<Vector4> v) => _tangents = v.ToArray();
        public void SetColors(List<Color> v) => _colors = v.ToArray();
        /// <summary>
        /// Only channels 0 and 1 are stored and any other channel is silently dropped, whereas
        /// Unity keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) _uv = v.ToArray(); else if (channel == 1) _uv2 = v.ToArray(); }
        public void Clear() { _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _uv2 = new Vector2[0]; _tangents = new Vector4[0]; _colors = new Color[0]; _submeshes.Clear(); _submeshes.Add(new int[0]); }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[_vertices.Length];
            foreach (int[] tris in _submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(_vertices[tris[i + 1]] - _vertices[tris[i]], _vertices[tris[i + 2]] - _vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            _normals = n.Select(v => v.normalized).ToArray();
        }
        // The GPU copy path: this stand-in has no GPU (SystemInfo.supportsAsyncGPUReadback is false).
        public VertexAttributeDescriptor[] GetVertexAttributes() => throw NoGpu();
        public GraphicsBuffer GetVertexBuffer(int index) => throw NoGpu();
        public GraphicsBuffer GetIndexBuffer() => throw NoGpu();
        public SubMeshDescriptor GetSubMesh(int index) => throw NoGpu();
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => throw NoGpu();
        public void SetIndexBufferParams(int indexCount, IndexFormat format) => throw NoGpu();
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => throw NoGpu();
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) where T : struct => throw NoGpu();
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) where T : struct => throw NoGpu();
        internal static Exception NoGpu() => new NotSupportedException("The stand-in engine has no GPU.");
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        public int count => 0;
        public void Dispose() { }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => false;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        Material[] _materials = new Material[0];
        /// <summary>A copy each way, as Unity's.</summary>
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>The world-space box of the mesh on this object.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds; Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> Properties;
        internal Shader(string name, params string[] properties) { this.name = name; Properties = new HashSet<string>(properties); }
        public bool isSupported => true;
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_EmissionColor", "_Glossiness", "_Metallic" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
            ["Custom/WaterMask"] = new string[0],
        };
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (Found.TryGetValue(name, out Shader s) && s) return s;
            return BuiltIn.TryGetValue(name, out string[] props) ? Found[name] = new Shader(name, props) : null;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly HashSet<string> Keywords = new HashSet<string>();
        /// <summary>
        /// The render queue starts at 2000 for every shader, whereas Unity reports the shader's own
        /// queue, which differs for transparent shaders such as Sprites/Default.
        /// </summary>
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; renderQueue = 2000; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var pair in source.Values) Values[pair.Key] = pair.Value;
            Keywords.UnionWith(source.Keywords);
        }
        public Shader shader { get; }
        public int renderQueue { get; set; }
        public bool HasProperty(string name) => shader && shader.Properties.Contains(name);
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetInt(string name, int value) => Values[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => Values[name] = value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => Values[name + "_ST.offset"] = value;
        public void SetTextureScale(string name, Vector2 value) => Values[name + "_ST.scale"] = value;
        public void SetVectorArray(string name, Vector4[] values) => Values[name] = (Vector4[])values.Clone();
        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        /// <summary>Host-side: a stored property value.</summary>
        public object Get(string name) => Values.TryGetValue(name, out object v) ? v : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] Pixels;
        /// <summary>
        /// The format and mip chain arguments are ignored; pixels are held as Color values, all
        /// zero (transparent black) until set.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        /// <summary>
        /// No bounds check or wrap handling: an x outside the width reads from a neighbouring row
        /// and a y outside the height throws, while Unity clamps or repeats coordinates by wrap
        /// mode.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[y * width + x];
        public void Apply() { }
        /// <summary>
        /// Both Apply overloads do nothing: there is no upload, and the pixels stay readable even
        /// when makeNoLongerReadable is true, unlike Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        static Texture2D Solid(string name, Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }; Array.Fill(t.Pixels, c); return t; }
        static Texture2D _white, _black, _normal;
        public static Texture2D whiteTexture => _white ? _white : _white = Solid("white", Color.white);
        public static Texture2D blackTexture => _black ? _black : _black = Solid("black", Color.black);
        public static Texture2D normalTexture => _normal ? _normal : _normal = Solid("normal", new Color(.5f, .5f, 1f, .5f));
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is not kept, unlike Unity's Sprite, which exposes it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's signature and size (pixels are not decoded: they stay blank).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG headers are accepted, so JPG data, which Unity decodes, gives false here;
            // markNonReadable is ignored.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public sealed class AssetBundle : Object
    {
        readonly List<Object> _assets = new List<Object>();
        readonly Dictionary<string, Object> _byPath = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Reads the placeholder bundle format: one asset a line, "path" or "path shader-name".</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Split(' ', 2);
                // Every .shader line yields a shader with the same fixed property list, whatever
                // its name; lines for other asset types are skipped, so LoadAsset returns null for
                // them.
                Object asset = parts[0].EndsWith(".shader") && parts.Length == 2 ? new Shader(parts[1].Trim(), "_Color", "_MaskToBoat", "_PortCount", "_PortCentres", "_PortSizes") : null;
                if (asset == null) continue;
                bundle._assets.Add(asset); bundle._byPath[parts[0]] = asset;
            }
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object => _byPath.TryGetValue(name, out Object o) ? o as T : null;
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in _assets) DestroyImmediate(o);
            DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public struct SubMeshDescriptor { }
    public struct VertexAttributeDescriptor { }
    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public NativeArray<T> GetData<T>() where T : struct => throw Mesh.NoGpu();
        public void WaitForCompletion() { }
    }
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer) => throw Mesh.NoGpu();
    }
}
