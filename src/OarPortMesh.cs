/*
 * Cuts rectangular holes into a hull mesh. Each port is an axis-aligned box in boat space, and
 * every triangle that overlaps one is clipped so only its parts outside all boxes remain. Cut
 * works on a readable mesh, making one through a GPU readback when needed. Subtract trims one
 * polygon against one box with six calls to Split, one per box face. The result is a new mesh with
 * its own vertices per triangle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterRowing
{
    public static class OarPortMesh
    {
        public static Mesh Cut(Mesh source, Matrix4x4 meshToBoat, Bounds[] ports, bool revealBackfaces = false)
        {
            // A new Mesh is readable, so the recursive call takes the normal path. The temporary
            // copy is destroyed afterwards, immediately when outside play mode.
            if (!source.isReadable)
            {
                Mesh gpu = ReadGpuCopy(source);
                try { return Cut(gpu, meshToBoat, ports, revealBackfaces); }
                finally
                {
                    if (Application.isPlaying) { Object.Destroy(gpu); }
                    else { Object.DestroyImmediate(gpu); }
                }
            }

            Vector3[] positions = source.vertices;
            Vector3[] normals = source.normals;
            Vector2[] uv = source.uv;
            Vector2[] uv2 = source.uv2;
            Vector4[] tangents = source.tangents;
            Color[] colors = source.colors;
            var originals = new Vertex[positions.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                // Attributes whose array length differs from the vertex count are treated as
                // absent and filled with defaults here, then left out of the result below.
                originals[i] = new Vertex
                {
                    p = positions[i],
                    n = normals.Length == positions.Length ? normals[i] : Vector3.up,
                    uv = uv.Length == positions.Length ? uv[i] : Vector2.zero,
                    uv2 = uv2.Length == positions.Length ? uv2[i] : Vector2.zero,
                    tangent = tangents.Length == positions.Length ? tangents[i] : Vector4.zero,
                    color = colors.Length == positions.Length ? colors[i] : Color.white
                };
            }

            var cutPositions = new List<Vertex>();
            var cutSubmeshes = new List<int[]>();
            for (int submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                int[] oldTriangles = source.GetTriangles(submesh);
                var newTriangles = new List<int>();
                for (int first = 0; first < oldTriangles.Length; first += 3)
                {
                    // The triangle's bounds are taken in boat space, where the port boxes live.
                    // meshToBoat is applied for every test, while the vertices themselves stay in
                    // mesh space.
                    Bounds wholeTriangle = new Bounds(meshToBoat.MultiplyPoint3x4(originals[oldTriangles[first]].p), Vector3.zero);
                    wholeTriangle.Encapsulate(meshToBoat.MultiplyPoint3x4(originals[oldTriangles[first + 1]].p));
                    wholeTriangle.Encapsulate(meshToBoat.MultiplyPoint3x4(originals[oldTriangles[first + 2]].p));
                    bool cutTriangle = false;
                    if (revealBackfaces)
                    {
                        foreach (Bounds portTest in ports)
                        {
                            if (portTest.Intersects(wholeTriangle))
                            {
                                cutTriangle = true;
                                break;
                            }
                        }
                    }
                    var visible = new List<List<Vertex>> { new List<Vertex>
                    {
                        originals[oldTriangles[first]],
                        originals[oldTriangles[first + 1]],
                        originals[oldTriangles[first + 2]]
                    }};
                    // Each port subtracts from every piece left by the ports before it, so after
                    // the loop visible holds convex pieces outside all boxes. A triangle fully
                    // inside one box leaves none.
                    foreach (Bounds port in ports)
                    {
                        var remaining = new List<List<Vertex>>();
                        foreach (List<Vertex> polygon in visible)
                        {
                            Subtract(polygon, meshToBoat, port, remaining);
                        }
                        visible = remaining;
                    }
                    foreach (List<Vertex> polygon in visible)
                    {
                        // Pieces are convex, so a fan from vertex 0 covers them: a pentagon gives
                        // triangles (0,1,2), (0,2,3) and (0,3,4).
                        for (int v = 1; v + 1 < polygon.Count; v++)
                        {
                            int start = cutPositions.Count;
                            cutPositions.Add(polygon[0]);
                            cutPositions.Add(polygon[v]);
                            cutPositions.Add(polygon[v + 1]);
                            // The cross product's length is twice the triangle's mesh-space area,
                            // so slivers under about 5e-9 square units are taken back out.
                            if (Vector3.Cross(polygon[v].p - polygon[0].p, polygon[v + 1].p - polygon[0].p).sqrMagnitude < 1e-16f)
                            {
                                cutPositions.RemoveRange(start, 3);
                                continue;
                            }
                            newTriangles.Add(start);
                            newTriangles.Add(start + 1);
                            newTriangles.Add(start + 2);
                            if (cutTriangle)
                            {
                                // For triangles marked by revealBackfaces, copies listed in
                                // reverse order flip the winding. The negated normal and tangent
                                // sign keep shading consistent on that back side.
                                foreach (Vertex vertex in new[] { polygon[v + 1], polygon[v], polygon[0] })
                                {
                                    Vertex reverse = vertex;
                                    reverse.n = -reverse.n;
                                    reverse.tangent.w = -reverse.tangent.w;
                                    newTriangles.Add(cutPositions.Count);
                                    cutPositions.Add(reverse);
                                }
                            }
                        }
                    }
                }
                cutSubmeshes.Add(newTriangles.ToArray());
            }

            // Every emitted triangle has three vertices of its own, so the vertex count can pass
            // the 16-bit index range even for a mid-sized hull; 32-bit indices avoid that.
            Mesh mesh = new Mesh { name = source.name + "_BetterRowingPorts", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(cutPositions.Select(v => v.p).ToList());
            mesh.SetNormals(cutPositions.Select(v => v.n).ToList());
            // Optional channels are written only when the source had a full array, matching the
            // defaults chosen when the vertices were read.
            if (uv.Length == positions.Length) { mesh.SetUVs(0, cutPositions.Select(v => v.uv).ToList()); }
            if (uv2.Length == positions.Length) { mesh.SetUVs(1, cutPositions.Select(v => v.uv2).ToList()); }
            if (tangents.Length == positions.Length) { mesh.SetTangents(cutPositions.Select(v => v.tangent).ToList()); }
            if (colors.Length == positions.Length) { mesh.SetColors(cutPositions.Select(v => v.color).ToList()); }
            // Submesh count and order match the source, so the renderer's material list still
            // lines up. A submesh cut away entirely stays as an empty entry.
            mesh.subMeshCount = cutSubmeshes.Count;
            for (int i = 0; i < cutSubmeshes.Count; i++)
            {
                mesh.SetTriangles(cutSubmeshes[i], i);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh ReadGpuCopy(Mesh source)
        {
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                throw new System.InvalidOperationException("This graphics device cannot read the Drakkar hull for cosmetic ports.");
            }
            const MeshUpdateFlags flags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds;
            Mesh copy = new Mesh { name = source.name + "_RowingReadback" };
            try
            {
                // Giving the copy the source's vertex count and attribute layout lets each
                // stream's raw bytes be copied unchanged. The index buffer gets the same treatment
                // with the source's index format. WaitForCompletion makes each readback block
                // until the data arrives.
                copy.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
                for (int stream = 0; stream < source.vertexBufferCount; stream++)
                {
                    using (GraphicsBuffer data = source.GetVertexBuffer(stream))
                    {
                        var request = AsyncGPUReadback.Request(data);
                        request.WaitForCompletion();
                        if (request.hasError) { throw new System.InvalidOperationException("Could not read boat vertex buffer."); }
                        var bytes = request.GetData<byte>();
                        copy.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream, flags);
                    }
                }
                using (GraphicsBuffer data = source.GetIndexBuffer())
                {
                    var request = AsyncGPUReadback.Request(data);
                    request.WaitForCompletion();
                    if (request.hasError) { throw new System.InvalidOperationException("Could not read boat index buffer."); }
                    var bytes = request.GetData<byte>();
                    copy.SetIndexBufferParams(data.count, source.indexFormat);
                    copy.SetIndexBufferData(bytes, 0, 0, bytes.Length, flags);
                }
                copy.subMeshCount = source.subMeshCount;
                for (int submesh = 0; submesh < source.subMeshCount; submesh++)
                {
                    copy.SetSubMesh(submesh, source.GetSubMesh(submesh), flags);
                }
                copy.RecalculateBounds();
                // Matching bounds within 0.1 units in both center and size checks that the
                // readback produced the same geometry before it is used for cutting.
                if (Vector3.Distance(copy.bounds.center, source.bounds.center) > 0.1f
                    || Vector3.Distance(copy.bounds.size, source.bounds.size) > 0.1f)
                {
                    throw new System.InvalidOperationException("Boat GPU copy bounds do not match the source.");
                }
                return copy;
            }
            catch
            {
                if (Application.isPlaying) { Object.Destroy(copy); }
                else { Object.DestroyImmediate(copy); }
                throw;
            }
        }

        private static void Subtract(List<Vertex> polygon, Matrix4x4 matrix, Bounds box, List<List<Vertex>> outside)
        {
            // The polygon's boat-space bounds give a quick reject: a polygon clear of the box is
            // kept whole without splitting.
            Bounds polygonBounds = new Bounds(matrix.MultiplyPoint3x4(polygon[0].p), Vector3.zero);
            foreach (Vertex vertex in polygon)
            {
                polygonBounds.Encapsulate(matrix.MultiplyPoint3x4(vertex.p));
            }
            if (!polygonBounds.Intersects(box))
            {
                outside.Add(polygon);
                return;
            }

            var remaining = polygon;
            // Each split keeps the part beyond one face as a finished piece and carries the rest
            // forward. What is left after all six faces lies inside the box and is dropped. The
            // loops stop early once fewer than three vertices remain.
            for (int axis = 0; axis < 3 && remaining.Count >= 3; axis++)
            {
                for (int sign = -1; sign <= 1 && remaining.Count >= 3; sign += 2)
                {
                    // The sign lets one test serve both faces. For a box spanning x 1 to 2, the
                    // min face gives distance 1 - x, so a point at x 0.5 scores 0.5 and lies
                    // outside.
                    float edge = sign < 0 ? -box.min[axis] : box.max[axis];
                    Split(remaining, matrix, axis, sign, edge, out List<Vertex> inside, out List<Vertex> parted);
                    if (parted.Count >= 3) { outside.Add(parted); }
                    remaining = inside;
                }
            }
        }

        private static void Split(List<Vertex> polygon, Matrix4x4 matrix, int axis, int sign, float edge, out List<Vertex> inside, out List<Vertex> outside)
        {
            inside = new List<Vertex>();
            outside = new List<Vertex>();
            // Starting from the last vertex closes the polygon, so the edge back to the first
            // vertex is tested too.
            Vertex previous = polygon[polygon.Count - 1];
            float previousDistance = matrix.MultiplyPoint3x4(previous.p)[axis] * sign - edge;
            foreach (Vertex current in polygon)
            {
                float currentDistance = matrix.MultiplyPoint3x4(current.p)[axis] * sign - edge;
                // A crossing point goes into both halves, so they share the cut edge. With
                // distances -1 then 3, t is 0.25. The boat transform is affine, so that t applied
                // in mesh space lands on the plane. Vertices exactly on the plane count as inside.
                if ((previousDistance <= 0f) != (currentDistance <= 0f))
                {
                    Vertex cut = Vertex.Lerp(previous, current, previousDistance / (previousDistance - currentDistance));
                    inside.Add(cut);
                    outside.Add(cut);
                }
                if (currentDistance <= 0f) { inside.Add(current); }
                else { outside.Add(current); }
                previous = current;
                previousDistance = currentDistance;
            }
        }

        private struct Vertex
        {
            public Vector3 p, n;
            public Vector2 uv, uv2;
            public Vector4 tangent;
            public Color color;
            public static Vertex Lerp(Vertex a, Vertex b, float t)
            {
                // The interpolated normal is renormalized; the other attributes are blended
                // linearly as they are.
                return new Vertex
                {
                    p = Vector3.Lerp(a.p, b.p, t), n = Vector3.Lerp(a.n, b.n, t).normalized,
                    uv = Vector2.Lerp(a.uv, b.uv, t), uv2 = Vector2.Lerp(a.uv2, b.uv2, t),
                    tangent = Vector4.Lerp(a.tangent, b.tangent, t), color = Color.Lerp(a.color, b.color, t)
                };
            }
        }
    }
}
