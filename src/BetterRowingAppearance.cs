/*
 * Builds the look and hand placement of rowing oars. A hash of boat, seat and side picks one of
 * three variants, and boat plus variant pick a four-colour palette. BuildMesh sorts an oar mesh
 * into four submeshes and Materials makes one material per submesh, both indexed by the same group
 * numbers 0–3 that index the palette. RowingOrientation turns shaft and forearm directions into
 * hand and oar rotations, and RowingPreviewRules gates a local preview and samples its beat phase.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterRowing
{
  public static class RowingOarStyle
  {
    /// <summary>
    /// Hashes "boat/seat/port" or "boat/seat/starboard" with 32-bit FNV-1a (xor each char, then
    /// multiply, with uint overflow wrapping) and takes the result mod 3. The same seat and side
    /// therefore always get the same variant 0, 1 or 2. Any negative side counts as port; zero or
    /// positive counts as starboard.
    /// </summary>
    public static int Variant(string boat, string seat, int side) {
      uint hash = 2166136261;
      string text = boat + "/" + seat + "/" + (side < 0 ? "port" : "starboard");
      for (int index = 0; index < text.Length; index += 1) { hash = (hash ^ text[index]) * 16777619; }
      return (int)(hash % 3);
    }

    /// <summary>
    /// Returns four colours by group: 0 is wood, 1 is wood 7% brighter, 2 is a fixed dark colour
    /// the variant never changes, and 3 is lashing. Unknown boat names fall through to the last
    /// pair.
    /// </summary>
    public static Color[] Palette(string boat, int variant) {
      Color wood;
      Color lashing;
      if (boat == "VikingShip_Ashlands") {
        wood = new Color(0.57f, 0.36f, 0.25f);
        lashing = new Color(0.34f, 0.44f, 0.37f);
      } else if (boat == "VikingShip") {
        wood = new Color(0.71f, 0.65f, 0.5f);
        lashing = new Color(0.54f, 0.46f, 0.33f);
      } else {
        wood = new Color(0.95f, 0.7f, 0.43f);
        lashing = new Color(0.95f, 0.68f, 0.31f);
      }
      // Variant 0 darkens by 6% and 2 brightens by 6%; any other value leaves colours unchanged.
      // For example, variant 2 gives group 1 a factor of 1.06 × 1.07 ≈ 1.134.
      float amount = variant == 0 ? 0.94f : (variant == 2 ? 1.06f : 1f);
      return new[] {
        Tint(wood, amount), Tint(wood, amount * 1.07f), new Color(0.39f, 0.3f, 0.22f), Tint(lashing, amount)
      };
    }

    /// <summary>
    /// Alpha is forced to 1 and channels are not clamped, so 0.95 × 1.134 gives about 1.08.
    /// </summary>
    static Color Tint(Color c, float amount) { return new Color(c.r * amount, c.g * amount, c.b * amount, 1); }

    /// <summary>
    /// positions holds x,y,z triples, triangles holds three vertex indices per triangle, and groups
    /// holds one group 0–3 per triangle. The loop runs over groups.Length, so only that many
    /// triangles are read.
    /// </summary>
    public static Mesh BuildMesh(float[] positions, int[] triangles, int[] groups) {
      var vertices = new Vector3[positions.Length / 3];
      var uv = new Vector2[vertices.Length];
      for (int index = 0; index < vertices.Length; index += 1) {
        vertices[index] = new Vector3(positions[index * 3], positions[index * 3 + 1], positions[index * 3 + 2]);
      }
      var lists = new List<int>[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
      for (int triangle = 0; triangle < groups.Length; triangle += 1) {
        int a = triangles[triangle * 3], b = triangles[triangle * 3 + 1], c = triangles[triangle * 3 + 2];
        // Face normal follows the winding a→b→c; only its y and z sizes are used below.
        Vector3 normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized;
        float x = (vertices[a].x + vertices[b].x + vertices[c].x) / 3f;
        int group = groups[triangle];
        // Faces outside group 2 whose centroid x lies between 3.08 and 3.94 and that face mostly
        // up or down move to group 3, taking the lashing colour.
        if (group != 2 && x > 3.08f && x < 3.94f && Mathf.Abs(normal.y) > 0.6f) group = 3;
        // UVs are stored per vertex, so a vertex shared by several triangles keeps the UV from the
        // last one. u maps x from −0.29…4.0 onto 0…1, and v centres on 0.5 using z for flat faces
        // and y for side faces.
        foreach (int index in new[] { a, b, c }) {
          uv[index] = new Vector2((vertices[index].x + 0.29f) / 4.29f,
            0.5f + (Mathf.Abs(normal.y) >= Mathf.Abs(normal.z) ? vertices[index].z : vertices[index].y) * 2f);
          lists[group].Add(index);
        }
      }
      var mesh = new Mesh(); mesh.name = "BetterRowing_WeatheredOar";
      mesh.vertices = vertices; mesh.uv = uv; mesh.subMeshCount = 4;
      for (int group = 0; group < 4; group += 1) mesh.SetTriangles(lists[group], group);
      // Vertices are not split, so recalculated normals average across every triangle sharing a
      // vertex.
      mesh.RecalculateNormals(); mesh.RecalculateBounds();
      return mesh;
    }

    public static Material[] Materials(Material template, Texture2D wood, string boat, int variant) {
      // Unity object truthiness: a missing or destroyed template falls back to the Standard
      // shader.
      Shader shader = template ? template.shader : Shader.Find("Standard");
      if (!shader) throw new InvalidOperationException("No compatible oar shader available.");
      Color[] palette = Palette(boat, variant);
      var materials = new Material[4];
      for (int group = 0; group < 4; group += 1) {
        // Copying the template keeps its shader settings; each group still gets its own instance.
        Material material = template ? new Material(template) : new Material(shader);
        material.name = "BetterRowing_" + boat + "_Weathered_" + variant + "_" + group;
        if (material.HasProperty("_MainTex")) {
          material.SetTexture("_MainTex", wood); material.SetTextureScale("_MainTex", Vector2.one);
          // Offsets the grain per part: variant × 0.27 + group × 0.11, e.g. variant 2, group 3
          // gives 0.87.
          material.SetTextureOffset("_MainTex", new Vector2(0, variant * 0.27f + group * 0.11f));
        }
        // Normal, metallic and emission maps are replaced with flat built-in textures and their
        // keywords turned off, leaving a matte look set by _Color.
        if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", Texture2D.normalTexture);
        if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
        if (material.HasProperty("_MetallicTex")) material.SetTexture("_MetallicTex", Texture2D.blackTexture);
        if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.blackTexture);
        material.DisableKeyword("_NORMALMAP"); material.DisableKeyword("_EMISSION"); material.DisableKeyword("_METALLICGLOSSMAP");
        if (material.HasProperty("_Color")) material.SetColor("_Color", palette[group]);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.04f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_MetallicAlphaGloss")) material.SetFloat("_MetallicAlphaGloss", 0f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        materials[group] = material;
      }
      return materials;
    }
  }

  internal static class RowingOrientation
  {
    /// <summary>
    /// The hand's forward axis follows the forearm, falling back to the character's forward when
    /// the forearm is near zero. The shaft, or the character's right if the shaft is parallel, is
    /// flipped by handSide and crossed with the forearm. The result is turned toward up's side and
    /// then blended toward up. Multiplying by the inverse of localFrame maps this world frame onto
    /// the bone's own axes.
    /// </summary>
    internal static Quaternion OverhandGrip(Vector3 shaft, int handSide, Quaternion localFrame, Vector3 forearm, Transform character, Vector3 up) {
      Vector3 along = forearm.normalized;
      if (along.sqrMagnitude < 0.01f) along = character.forward;
      Vector3 across = Vector3.ProjectOnPlane(shaft * handSide, along);
      if (across.sqrMagnitude < 0.01f) across = Vector3.ProjectOnPlane(character.right * handSide, along);
      Vector3 guard = Vector3.Cross(across, along).normalized;
      if (Vector3.Dot(guard * handSide, up) < 0f) guard = -guard;
      Vector3 palmarDirection = Vector3.ProjectOnPlane(up, along).normalized * handSide;
      if (palmarDirection.sqrMagnitude > 0.5f) {
        // Weight is alignment squared: a guard already matching palmarDirection is kept, while a
        // perpendicular or opposite guard is replaced by palmarDirection. For example, alignment
        // 0.5 keeps only 25% of guard.
        float alignment = Mathf.Clamp01(Vector3.Dot(palmarDirection, guard));
        guard = Vector3.Lerp(palmarDirection, guard, alignment * alignment).normalized;
      }
      return Quaternion.LookRotation(along, guard) * Quaternion.Inverse(localFrame);
    }
    /// <summary>
    /// Forward is perpendicular to shaft and up, and the up axis is across × shaft, which makes
    /// local +x point along the shaft. When shaft is parallel to up, world forward replaces up.
    /// </summary>
    internal static Quaternion Align(Vector3 shaft, Vector3 up) {
      shaft.Normalize();
      Vector3 across = Vector3.Cross(shaft, up).normalized;
      if (across.sqrMagnitude < 0.5f) across = Vector3.Cross(shaft, Vector3.forward).normalized;
      return Quaternion.LookRotation(across, Vector3.Cross(across, shaft));
    }
  }

  internal static class RowingPreviewRules
  {
    public static bool Allowed(bool enabled, bool singlePlayer, bool ownsBoat, bool seated, bool stopped, bool captain) {
      return enabled && singlePlayer && ownsBoat && seated && stopped && !captain;
    }
    /// <summary>
    /// Shifts time back by Epoch and LeadSeconds, then splits it into whole periods (beat) and the
    /// fraction left (phase). For example, epoch 10, period 2 and time 15 + LeadSeconds give beat
    /// 2, phase 0.5. Returns false before the first beat begins.
    /// </summary>
    public static bool Sample(RowingRhythm rhythm, double time, out long beat, out float phase) {
      beat = -1; phase = 0;
      if (!rhythm.Valid || !RowingMath.Finite(time)) return false;
      double elapsed = time - rhythm.Epoch - RowingVisualWire.LeadSeconds;
      if (elapsed < 0) return false;
      beat = (long)Math.Floor(elapsed / rhythm.Period);
      phase = (float)((elapsed - beat * rhythm.Period) / rhythm.Period);
      // The float cast can round a phase just under 1 up to 1, which this rejects.
      return phase >= 0 && phase < 1;
    }
  }
}
