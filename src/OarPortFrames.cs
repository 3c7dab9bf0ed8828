/*
 * Builds wooden frames around rectangular oar ports on a boat. Create puts one root object under
 * the boat. For each port it adds four thin beams made from a single generated unit cube scaled
 * into place, all sharing the given material.
 */
using UnityEngine;

namespace BetterRowing
{
    public static class OarPortFrames
    {
        public static GameObject Create(Transform boat, RowingPortData[] ports, Material wood)
        {
            GameObject root = new GameObject("BetterRowing_OarPorts");
            root.transform.SetParent(boat, false);
            Mesh cube = Cube();
            const float depth = RowingMath.PortSleeveDepth;
            const float thickness = 0.025f;
            foreach (RowingPortData port in ports)
            {
                Vector3 p = port.position;
                Vector3 size = port.size;
                // side takes -1 and then 1, giving the lower and upper beams and the back and
                // front beams. For a port 0.3 high and 0.2 wide, the upper beam sits 0.1625 above
                // the center, sized depth x 0.025 x 0.25 so it covers the corners. The front beam
                // sits 0.1125 forward, sized depth x 0.3 x 0.025.
                for (int side = -1; side <= 1; side += 2)
                {
                    Beam(root.transform, cube, wood, p + Vector3.up * side * (size.y / 2f + thickness / 2f), new Vector3(depth, thickness, size.z + thickness * 2f));
                    Beam(root.transform, cube, wood, p + Vector3.forward * side * (size.z / 2f + thickness / 2f), new Vector3(depth, size.y, thickness));
                }
            }
            return root;
        }

        private static void Beam(Transform parent, Mesh mesh, Material material, Vector3 position, Vector3 size)
        {
            GameObject beam = new GameObject("Original wooden port sleeve");
            beam.transform.SetParent(parent, false);
            beam.transform.localPosition = position;
            beam.transform.localScale = size;
            beam.AddComponent<MeshFilter>().sharedMesh = mesh;
            beam.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Unit cube centered on the origin with four unshared vertices per face, so every face
        /// gets its own flat normal and full 0..1 UVs.
        /// </summary>
        private static Mesh Cube()
        {
            Mesh mesh = new Mesh { name = "BetterRowing_PortSleeveCube" };
            Vector3[] vertices = new Vector3[24];
            Vector3[] normals = new Vector3[24];
            Vector2[] uvs = new Vector2[24];
            int[] triangles = new int[36];
            Vector3[] directions = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int face = 0; face < 6; face++)
            {
                Vector3 normal = directions[face];
                Vector3 axis = face < 2 ? Vector3.forward : Vector3.right;
                // The two in-plane axes are axis and its cross product with the normal. On the
                // right face, third is (0,-1,0), so corner 0 (u=-1, v=-1) lands at (0.5, 0.5,
                // -0.5) after halving.
                Vector3 third = Vector3.Cross(normal, axis);
                for (int corner = 0; corner < 4; corner++)
                {
                    float u = corner == 0 || corner == 3 ? -1f : 1f;
                    float v = corner < 2 ? -1f : 1f;
                    vertices[face * 4 + corner] = (normal + axis * u + third * v) * 0.5f;
                    normals[face * 4 + corner] = normal;
                    uvs[face * 4 + corner] = new Vector2((u + 1f) / 2f, (v + 1f) / 2f);
                }
                int first = face * 4;
                int tri = face * 6;
                triangles[tri] = first; triangles[tri + 1] = first + 1; triangles[tri + 2] = first + 2;
                triangles[tri + 3] = first; triangles[tri + 4] = first + 2; triangles[tri + 5] = first + 3;
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
