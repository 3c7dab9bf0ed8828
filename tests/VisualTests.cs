/*
 * Tests for the oar visuals: the stroke animation on a seated player, cutting oar ports into hull
 * meshes and swapping the water mask, splashes and wakes, and the pure helpers behind them. Stroke
 * seats a local player, taps beat 0 and runs the clock to a chosen phase of the stroke, and
 * several integration tests share it. Tests that build GameObjects, materials or effect pools
 * directly call Engine.Reset before and after so world state does not leak between tests.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterRowing.Tests;

public class VisualTests
{
    /// <summary>
    /// Finds a descendant by name, including inactive ones, and throws if none matches.
    /// </summary>
    static Transform Child(Transform t, string name) => t.GetComponentsInChildren<Transform>(true).First(c => c.name == name);

    /// <summary>A stroke of the local rower on the seat, run to the given phase.</summary>
    static (Ship ship, Player player) Stroke(Host host, string boat, int seat, float phase)
    {
        var (ship, player) = host.Seated(boat, seat);
        Engine.Frame();
        RowingRhythm rhythm = Host.Rhythm(ship);
        // Taps on beat 0 of the ship's published rhythm.
        Host.Tap(rhythm.At(0));
        // The stroke starts 0.15 after the tap, the same delay as in the rule tests, so phase p
        // lies at clock + 0.15 + p × period.
        Host.RunUntil(Engine.Clock + 0.15 + phase * rhythm.Period);
        return (ship, player);
    }

    [Fact]
    public void StrokeGivesTheCentreRowerTwoOarsAndMovesTheBoneLayer()
    {
        using Host host = new Host();
        // Seat 2 of the Karve must show two active oars, each with the weathered mesh swapped in.
        var (ship, player) = Stroke(host, "Karve", 2, 0.5f);
        var oars = ship.GetComponentsInChildren<MeshFilter>(true).Where(f => f.name == "BetterRowing_OriginalOar").ToList();
        Assert.Equal(2, oars.Count(o => o.gameObject.activeSelf));
        Assert.All(oars, o => Assert.Equal("BetterRowing_WeatheredOar", o.sharedMesh.name));
        Quaternion spine = player.transform.Find("Visual/Armature/Hips/Spine").localRotation;
        // The spine must differ from an 8° pitch about x by more than 0.05, showing that the bone
        // layer moved it.
        Assert.True(Mathf.Abs(spine.x - Quaternion.AngleAxis(8f, Vector3.right).x) > 0.05f);
    }

    [Fact]
    public void PortsCutTheHullAndSwapTheMaskUntilAnimatedOarsGoesOff()
    {
        using Host host = new Host();
        Ship ship = Prefabs.Ship("VikingShip", Vector3.zero);
        MeshFilter hull = Child(ship.transform, "hull").GetComponent<MeshFilter>();
        MeshRenderer mask = Child(ship.transform, "watermask").GetComponent<MeshRenderer>();
        Mesh original = hull.sharedMesh; Material water = mask.sharedMaterial;
        // One frame lets the ship's ports be installed.
        Engine.Frame();
        Assert.Equal("hull_BetterRowingPorts", hull.sharedMesh.name);
        Assert.True(hull.sharedMesh.triangles.Length > original.triangles.Length);
        // The hull gains extra triangles around the cuts and the mask material reports 4 ports.
        Assert.Equal(4, mask.sharedMaterial.Get("_PortCount"));
        // Turning AnimatedOars off must restore the very same mesh and material instances and
        // remove the port object.
        host.Plugin.AnimatedOars.Value = false;
        Engine.Frame();
        Assert.Same(original, hull.sharedMesh);
        Assert.Same(water, mask.sharedMaterial);
        Assert.DoesNotContain(ship.GetComponentsInChildren<Transform>(), t => t.name == "BetterRowing_OarPorts");
    }

    [Fact]
    public void BladeEnteringTheWaterSplashes()
    {
        using Host host = new Host();
        Stroke(host, "VikingShip", 0, 0.3f);
        // At phase 0.3 the blade has entered the water, so rings and drops are active.
        Assert.True(RowingWaterEffectsWorld.Current.ActiveRings > 0 && RowingWaterEffectsWorld.Current.ActiveDrops > 0);
    }

    /// <summary>
    /// A 2 × 2 square at depth z facing -z, with area 4.
    /// </summary>
    static Mesh Quad(float z)
    {
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-1, -1, z), new Vector3(-1, 1, z), new Vector3(1, 1, z), new Vector3(1, -1, z) };
        mesh.normals = Enumerable.Repeat(Vector3.back, 4).ToArray();
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        return mesh;
    }

    static float Area(Mesh mesh)
    {
        Vector3[] v = mesh.vertices; int[] t = mesh.triangles; float area = 0;
        // Each triangle adds half the length of the cross product of its two edges.
        for (int i = 0; i < t.Length; i += 3) area += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2;
        return area;
    }

    [Fact]
    public void PortCutRemovesTheHoleAndRevealsBackfaces()
    {
        // A unit cube at the origin cuts a 1 × 1 hole from the quad at z 0: 4 - 1 = 3.
        Bounds[] port = { new Bounds(Vector3.zero, Vector3.one) };
        Assert.Equal(3f, Area(OarPortMesh.Cut(Quad(0), Matrix4x4.identity, port)), 4);
        Mesh revealed = OarPortMesh.Cut(Quad(0), Matrix4x4.identity, port, true);
        // With backfaces revealed, the cut surface is doubled to 6 and normals split evenly
        // between +z and -z.
        Assert.Equal(6f, Area(revealed), 4);
        Assert.Equal(revealed.normals.Count(n => n.z > 0), revealed.normals.Count(n => n.z < 0));
        Mesh missed = OarPortMesh.Cut(Quad(5), Matrix4x4.identity, port, true);
        // The quad at z 5 misses the cube, so it keeps its two triangles, its area of 4 and its -z
        // normals even with reveal on.
        Assert.Equal((2, 4f), (missed.triangles.Length / 3, Area(missed)));
        Assert.All(missed.normals, n => Assert.True(n.z < 0));
    }

    /// <summary>
    /// A left-side Karve port at x -1, sized 0.3 × 0.4 × 0.6.
    /// </summary>
    static readonly RowingPortData Port = new RowingPortData { boat = "Karve", seat = "interactive/sit_box (1)/attachpoint", side = -1, position = new Vector3(-1, 0, 0), size = new Vector3(0.3f, 0.4f, 0.6f) };

    [Fact]
    public void PortVisualsLeaveMissedMeshesAloneAndRollBackAFailedInstall()
    {
        Engine.Reset();
        GameObject boat = new GameObject("boat");
        MeshFilter Part(string name, float z)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(boat.transform, false);
            MeshFilter f = go.AddComponent<MeshFilter>(); f.sharedMesh = Quad(z);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Turning 90° about y puts local z -1 at world x -1, so "wall" crosses the port at x
            // -1 while "far" lands at x 5 and misses it.
            f.transform.rotation = Quaternion.AngleAxis(90, Vector3.up);
            return f;
        }
        MeshFilter wall = Part("wall", -1), far = Part("far", 5);
        Mesh wallMesh = wall.sharedMesh, farMesh = far.sharedMesh;
        OarPortVisuals visuals = new OarPortVisuals(boat.transform);
        visuals.Show(new[] { Port }, null);
        Assert.True(visuals.Installed);
        // Only the mesh the port touches is replaced, and Hide restores the original.
        Assert.NotSame(wallMesh, wall.sharedMesh);
        Assert.Same(farMesh, far.sharedMesh);
        visuals.Hide();
        Assert.Same(wallMesh, wall.sharedMesh);

        // Adding a part named watermask makes Show throw; it must then report not installed and
        // have put the wall mesh back.
        MeshFilter mask = Part("watermask", 9);
        Assert.Throws<InvalidOperationException>(() => visuals.Show(new[] { Port }, null));
        Assert.False(visuals.Installed);
        Assert.Same(wallMesh, wall.sharedMesh);
        Engine.Reset();
    }

    [Fact]
    public void WaterMaskTakesOneToEightPortsWithHalfSizes()
    {
        Engine.Reset();
        Shader shader = AssetBundle.LoadFromMemory(System.Text.Encoding.UTF8.GetBytes(OarPortWaterMask.ShaderPath + " " + OarPortWaterMask.ShaderName)).LoadAsset<Shader>(OarPortWaterMask.ShaderPath);
        Transform t = new GameObject("mask").transform;
        // Zero or nine ports are refused, so the mask takes one to eight.
        Assert.Throws<InvalidOperationException>(() => OarPortWaterMask.Create(null, shader, t, t, new RowingPortData[0]));
        Assert.Throws<InvalidOperationException>(() => OarPortWaterMask.Create(null, shader, t, t, Enumerable.Repeat(Port, 9).ToArray()));
        Material m = OarPortWaterMask.Create(null, shader, t, t, new[] { Port });
        Assert.Equal((1, 2899), ((int)m.Get("_PortCount"), m.renderQueue));
        Vector4 size = ((Vector4[])m.Get("_PortSizes"))[0];
        // The port size of 0.4 and 0.6 in y and z is stored halved, as 0.2 and 0.3.
        Assert.Equal((0.2f, 0.3f), (size.x, size.y));
        // The w component carries the port's side, -1.
        Assert.Equal(-1f, ((Vector4[])m.Get("_PortCentres"))[0].w);
        Engine.Reset();
    }

    [Fact]
    public void OarStyleAndPortCutters()
    {
        int variant = RowingOarStyle.Variant("Karve", Port.seat, -1);
        Assert.InRange(variant, 0, 2);
        // Sides -1 and -5 give the same variant.
        Assert.Equal(variant, RowingOarStyle.Variant("Karve", Port.seat, -5));
        Color[] palette = RowingOarStyle.Palette("VikingShip", 1);
        Assert.Equal(4, palette.Length);
        // The second palette colour is the first with red scaled by 1.07.
        Assert.Equal(palette[0].r * 1.07f, palette[1].r, 4);
        Assert.Equal(0.71f * 0.94f, RowingOarStyle.Palette("VikingShip", 0)[0].r, 4);
        float[] box = { 3.1f, 0, 0, 3.5f, 0, 0, 3.5f, 0, 1, 0, 0, 0, 1, 0, 0, 1, 1, 0 };
        Mesh mesh = RowingOarStyle.BuildMesh(box, new[] { 0, 2, 1, 3, 4, 5 }, new[] { 0, 2 });
        Assert.Equal(4, mesh.subMeshCount);
        // Submesh 0 receives no triangles, while submeshes 2 and 3 each get one.
        Assert.Equal((0, 3, 3), (mesh.GetTriangles(0).Length, mesh.GetTriangles(3).Length, mesh.GetTriangles(2).Length));
        Assert.Equal((3.1f + 0.29f) / 4.29f, mesh.uv[0].x, 4);

        // A Karve port yields one cutter; the Ashlands port with a cut slope yields eight, the
        // last set higher than the second.
        Assert.Single(Port.Cutters);
        RowingPortData ashlands = new RowingPortData { boat = "VikingShip_Ashlands", side = 1, position = Vector3.zero, size = Vector3.one, cutSlope = 0.5f };
        Bounds[] cutters = ashlands.Cutters.ToArray();
        Assert.Equal(8, cutters.Length);
        Assert.True(cutters[1].center.x < 0 && cutters[7].center.y > cutters[1].center.y);
    }

    [Fact]
    public void ProfileInterpolatesOarsAndPoses()
    {
        RowingOarFrame A(float x) => new RowingOarFrame { position = new Vector3(x, 0, 0), rotation = Quaternion.identity, secondRotation = Quaternion.identity };
        RowingAnimationProfile profile = new RowingAnimationProfile
        {
            forwardOars = new[] { A(0), A(1), A(2), A(3), A(4) }, reverseOars = new[] { A(10), A(20) },
            forwardPoses = new[] { new RowingBoneFrame { rotations = new[] { Quaternion.identity } }, new RowingBoneFrame { rotations = new[] { Quaternion.AngleAxis(90, Vector3.up) } } },
        };
        // Five forward frames span phase 0 to 1, so 0.6 lands at 2.4; phase 3 clamps to the last
        // frame at 4; two reverse frames at 10 and 20 give 15 halfway.
        Assert.Equal(2.4f, profile.Oars(0.6f, false).position.x, 4);
        Assert.Equal(4f, profile.Oars(3f, false).position.x, 4);
        Assert.Equal(15f, profile.Oars(0.5f, true).position.x, 4);
        Quaternion[] rotations = new Quaternion[1];
        profile.Pose(0.5f, false, rotations);
        // Halfway between identity and 90° about y the pose is 45°.
        Assert.Equal(Quaternion.AngleAxis(45, Vector3.up).y, rotations[0].y, 4);
    }

    [Fact]
    public void WaterContactEntersPullsExitsWakesAndRejoins()
    {
        RowingWaterContact blade = new RowingWaterContact();
        // Runs one step of the shared blade for stroke 1 with the given phase, clearance and
        // speed.
        RowingWaterContact.Result Step(float phase, float clearance, float speed = 2, double stroke = 1) => blade.Step(stroke, phase, clearance, speed, 0.02f, true);
        Assert.False(Step(0.05f, 0.1f).Entry);
        // Going 0.01 below the surface is not yet wet; entry needs a deeper dip such as -0.05.
        Assert.False(Step(0.06f, -0.01f).Wet);
        Assert.True(Step(0.07f, -0.05f).Entry);
        // Once in, a clearance of 0.01 above the surface still counts as wet.
        Assert.True(Step(0.09f, 0.01f).Wet);
        int wakes = 0;
        for (float phase = 0.1f; phase <= 0.5f; phase += 0.02f) if (Step(phase, -0.1f).Wake) wakes++;
        // Steady pulling from phase 0.1 to 0.5 must raise exactly four wakes.
        Assert.Equal(4, wakes);
        Assert.False(Step(0.52f, -0.1f).Exit);
        // The blade exits only when it rises above the water, and it cannot enter again within the
        // same stroke.
        Assert.True(Step(0.54f, 0.05f).Exit);
        Assert.False(Step(0.56f, -0.05f).Entry);

        RowingWaterContact dip = new RowingWaterContact();
        dip.Step(2, 0.6f, 0.1f, 0, 0.02f, true);
        dip.Step(2, 0.62f, -0.1f, 0, 0.02f, true);
        // A dip that starts at phase 0.6 with zero speed raises no Exit.
        Assert.False(dip.Step(2, 0.64f, 0.1f, 0, 0.02f, true).Exit);

        RowingWaterContact rejoin = new RowingWaterContact();
        rejoin.Step(3, 0.1f, 0.1f, 2, 0.02f, true);
        RowingWaterContact.Result jumped = rejoin.Step(3, 0.5f, -0.1f, 2, 0.02f, true);
        // A jump from phase 0.1 to 0.5 straight into the water rejoins as wet without an entry
        // splash.
        Assert.True(jumped.JoinedWet && !jumped.Entry);
    }

    [Fact]
    public void WaterSoundsBlendsAndMotion()
    {
        // Sample lengths are fixed, and generating the same sound twice gives equal samples.
        Assert.Equal((10080, 38400, 6720), (RowingWaterAudio.Samples(0).Length, RowingWaterAudio.Samples(1).Length + 1200, RowingWaterAudio.Samples(2).Length));
        Assert.Equal(RowingWaterAudio.Samples(0), RowingWaterAudio.Samples(0));
        Assert.Equal((0f, 1f, 0f), (RowingBlend.Weight(1, 1, 1), RowingBlend.Weight(1.5, 1, 1), RowingBlend.Weight(2, 1, 1)));
        // The weight is 0 at the start, 1 in the middle and 0 at the end, and already reaches 0.5
        // at 1.06; a zero last argument gives no weight.
        Assert.Equal(0.5f, RowingBlend.Weight(1.06, 1, 1), 4);
        Assert.Equal(0f, RowingBlend.Weight(1.5, 1, 0));
        RowingPose start = RowingMotion.Sample(0, 1), pull = RowingMotion.Sample(0.5f, 1), back = RowingMotion.Sample(0.5f, -1);
        // At phase 0 the oar sweeps 28, is lifted 26 and leans -5; at mid pull the sweep and lean
        // flip and the lift is 0; reverse rowing mirrors the sweep.
        Assert.Equal((28f, 26f, -5f), (start.Sweep, start.Lift, start.Lean));
        Assert.Equal((-28f, 0f, 5f), (pull.Sweep, pull.Lift, pull.Lean));
        Assert.Equal((28f, 0f), (back.Sweep, back.Lift));
        // Phase 1.5 gives the start sweep of 28 again.
        Assert.Equal(28f, RowingMotion.Sample(1.5f, 1).Sweep);
    }

    [Fact]
    public void EffectsPoolWrapsAndAgesOut()
    {
        Engine.Reset();
        // Creating the owner provides RowingWaterEffectsWorld.Current, and disposing it at the end
        // tears that down.
        RowingWaterEffects owner = new RowingWaterEffects();
        RowingWaterEffectsWorld world = RowingWaterEffectsWorld.Current;
        Flat water = new Flat();
        for (int i = 0; i < 20; i++) world.Splash(Vector3.zero, Vector3.forward, water, 0, 1);
        world.Tick(0.01f);
        // Twenty splashes give twenty rings, but drops stop at DropLimit.
        Assert.Equal((20, RowingWaterEffectsWorld.DropLimit), (world.ActiveRings, world.ActiveDrops));
        for (int i = 0; i < 40; i++) world.Wake(Vector3.zero, Vector3.forward, water, 0, 1);
        world.Tick(0.01f);
        // Forty further wakes push rings up to RingLimit and no further.
        Assert.Equal(RowingWaterEffectsWorld.RingLimit, world.ActiveRings);
        // Drops are gone after 0.71 seconds; rings take until 1.31.
        world.Tick(0.7f);
        Assert.Equal(0, world.ActiveDrops);
        world.Tick(0.6f);
        Assert.Equal(0, world.ActiveRings);
        owner.Dispose();
        Engine.Reset();
    }

    /// <summary>
    /// Flat water at height 0 for every point and oar.
    /// </summary>
    sealed class Flat : IRowingWater { public float Height(Vector3 point, int oar) => 0; }

    [Fact]
    public void WaveAdapterRefusesSeatsWithoutFittedPorts()
    {
        using Host host = new Host();
        Player player = Prefabs.Player(1, "Rower", 1, Vector3.zero);
        Ship ship = Prefabs.Ship("Karve", Vector3.zero);
        RowingAnimationProfile profile = RowingAnimationAssets.Find("Karve", "interactive/sit_box (3)/attachpoint", "male");
        Animator animator = player.GetComponentInChildren<Animator>();
        // The adapter throws when given only the left-side ports or no ports, and accepts the
        // Karve's full set.
        Assert.Throws<InvalidOperationException>(() => new RowingWaveAdapter(animator, ship.transform, profile, RowingAnimationAssets.Ports("Karve").Where(p => p.side < 0).ToArray()));
        Assert.Throws<InvalidOperationException>(() => new RowingWaveAdapter(animator, ship.transform, profile, new RowingPortData[0]));
        new RowingWaveAdapter(animator, ship.transform, profile, RowingAnimationAssets.Ports("Karve")).Dispose();
    }
}
