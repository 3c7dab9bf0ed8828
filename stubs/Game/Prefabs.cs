// Plain stand-in for the game's content (host-side), not the real thing: the world's singletons and
// the prefabs Raft, Karve, VikingShip, VikingShip_Ashlands and Player, built as Instantiate would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Prefabs
{
    public static readonly string[] Boats = { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };

    sealed class Layout
    {
        public float HalfWidth, Length, Mass; public Vector3 Helm; public Vector3[] Seats;
    }

    // Ship-local: the hull floats with y 0.5 at the water line; walls rise from 0 to 1.5 at x = ±HalfWidth.
    static readonly Dictionary<string, Layout> Layouts = new Dictionary<string, Layout>
    {
        ["Raft"] = new Layout { HalfWidth = 1.5f, Length = 3f, Mass = 300f, Helm = new Vector3(0, 0.8f, -1.2f), Seats = new[] { new Vector3(-0.7f, 0.8f, 0.3f), new Vector3(0.7f, 0.8f, 0.3f) } },
        ["Karve"] = new Layout { HalfWidth = 1.3f, Length = 8f, Mass = 600f, Helm = new Vector3(0, 1f, -3.2f),
            Seats = new[] { new Vector3(-0.8f, 0.8f, 0.5f), new Vector3(0.8f, 0.8f, 0.5f), new Vector3(0, 0.8f, -1f) } },
        ["VikingShip"] = new Layout { HalfWidth = 1.9f, Length = 18f, Mass = 1500f, Helm = new Vector3(0, 1.2f, -7.5f),
            Seats = new[] { new Vector3(-1.2f, 0.8f, 3f), new Vector3(1.2f, 0.8f, 3f), new Vector3(-1.2f, 0.8f, 1f), new Vector3(1.2f, 0.8f, -4f), new Vector3(1.2f, 0.8f, 1f) } },
        ["VikingShip_Ashlands"] = new Layout { HalfWidth = 2.1f, Length = 22f, Mass = 2000f, Helm = new Vector3(0, 1.4f, -9.5f),
            Seats = new[] { new Vector3(-1.4f, 0.8f, 5f), new Vector3(1.4f, 0.8f, 5f), new Vector3(-1.4f, 0.8f, 3f), new Vector3(1.4f, 0.8f, 3f),
                new Vector3(-1.4f, 0.8f, 1f), new Vector3(1.4f, 0.8f, 1f), new Vector3(-1.4f, 0.8f, -1f), new Vector3(1.4f, 0.8f, -1f), new Vector3(0, 0.9f, -6f) } },
    };

    /// <summary>An open box: two side walls, bow and stern in 1 m panels from y 0 to 1.5, and a floor at 0.2.</summary>
    static Mesh Hull(float w, float length)
    {
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = vertices.Count; vertices.AddRange(new[] { a, b, c, d });
            triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        float half = length / 2;
        for (float z = -half; z < half - 1e-3f; z += 1f)
        {
            float z1 = Mathf.Min(z + 1f, half);
            Quad(new Vector3(-w, 0, z), new Vector3(-w, 1.5f, z), new Vector3(-w, 1.5f, z1), new Vector3(-w, 0, z1));
            Quad(new Vector3(w, 0, z1), new Vector3(w, 1.5f, z1), new Vector3(w, 1.5f, z), new Vector3(w, 0, z));
        }
        Quad(new Vector3(-w, 0, half), new Vector3(-w, 1.5f, half), new Vector3(w, 1.5f, half), new Vector3(w, 0, half));
        Quad(new Vector3(w, 0, -half), new Vector3(w, 1.5f, -half), new Vector3(-w, 1.5f, -half), new Vector3(-w, 0, -half));
        Quad(new Vector3(-w, 0.2f, -half), new Vector3(-w, 0.2f, half), new Vector3(w, 0.2f, half), new Vector3(w, 0.2f, -half));
        Mesh mesh = new Mesh { name = "hull" };
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.uv = vertices.Select(v => new Vector2(v.z, v.y)).ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>The scene's singletons: ZNet, Hud, Minimap, AudioMan and a camera.</summary>
    public static void World()
    {
        new GameObject("_NetScene").AddComponent<ZNet>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("_GameMain").AddComponent<AudioMan>();
        new GameObject("Main Camera").AddComponent<Camera>();
        GameObject map = new GameObject("Minimap");
        map.SetActive(false);
        Minimap minimap = map.AddComponent<Minimap>();
        GameObject small = new GameObject("small"); small.transform.SetParent(map.transform, false);
        GameObject canvas = new GameObject("Canvas"); canvas.AddComponent<Canvas>(); small.transform.SetParent(canvas.transform, false);
        GameObject image = new GameObject("map");
        RectTransform rect = image.AddComponent<RectTransform>(); rect.SetParent(small.transform, false);
        rect.sizeDelta = new Vector2(256, 256); rect.position = new Vector3(Screen.width - 148, Screen.height - 148, 0);
        GameObject wind = new GameObject("WindIndicator");
        RectTransform windRect = wind.AddComponent<RectTransform>(); windRect.SetParent(small.transform, false);
        windRect.sizeDelta = new Vector2(40, 40); windRect.position = new Vector3(Screen.width - 148, Screen.height - 296, 0);
        minimap.m_smallRoot = small; minimap.m_mapImageSmall = image.AddComponent<RawImage>(); minimap.m_windMarker = windRect;
        map.SetActive(true);
    }

    static GameObject Child(Transform parent, string name, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false); go.transform.localPosition = local;
        return go;
    }

    /// <summary>Instantiates a boat afloat at the position; validView false gives a view without a ZDO.</summary>
    public static Ship Ship(string prefab, Vector3 position, bool validView = true)
    {
        Layout layout = Layouts[prefab];
        GameObject root = new GameObject(prefab + "(Clone)");
        root.SetActive(false);
        root.transform.position = new Vector3(position.x, Floating.SeaLevel - 0.5f, position.z);
        root.AddComponent<ZNetView>();
        Rigidbody body = root.AddComponent<Rigidbody>(); body.mass = layout.Mass;
        GameObject hull = Child(root.transform, "hull", Vector3.zero);
        hull.AddComponent<MeshFilter>().sharedMesh = Hull(layout.HalfWidth, layout.Length);
        Material wood = new Material(Shader.Find("Standard")) { name = prefab + "_wood" };
        wood.SetColor("_Color", Color.white); wood.SetTexture("_MainTex", Texture2D.whiteTexture);
        hull.AddComponent<MeshRenderer>().sharedMaterial = wood;
        GameObject mask = Child(root.transform, "watermask", new Vector3(0, 0.25f, 0));
        Mesh box = Hull(layout.HalfWidth - 0.05f, layout.Length - 0.1f); box.name = "watermask";
        mask.AddComponent<MeshFilter>().sharedMesh = box;
        mask.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/WaterMask")) { name = "water_mask", renderQueue = 2999 };
        Transform interactive = Child(root.transform, "interactive", Vector3.zero).transform;
        GameObject helm = Child(interactive, "rudder_button", layout.Helm);
        ShipControlls controls = helm.AddComponent<ShipControlls>();
        controls.m_attachPoint = Child(helm.transform, "attachpoint", new Vector3(0, 0, -0.4f)).transform;
        for (int i = 0; i < layout.Seats.Length; i++)
        {
            GameObject seat = Child(interactive, "sit_box (" + (i + 1) + ")", layout.Seats[i]);
            Chair chair = seat.AddComponent<Chair>();
            chair.m_attachPoint = Child(seat.transform, "attachpoint", new Vector3(0, 0.1f, 0)).transform;
        }
        Ship ship = root.AddComponent<Ship>();
        ZNetView.SpawnInvalid = !validView;
        root.SetActive(true);
        return ship;
    }

    static readonly (string path, HumanBodyBones? bone, Vector3 local)[] Rig =
    {
        ("Armature", null, new Vector3(0, 0, 0)),
        ("Armature/Hips", HumanBodyBones.Hips, new Vector3(0, 0.25f, 0)),
        ("Armature/Hips/Spine", HumanBodyBones.Spine, new Vector3(0, 0.12f, 0)),
        ("Armature/Hips/Spine/Spine1", null, new Vector3(0, 0.14f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2", null, new Vector3(0, 0.14f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/Neck", null, new Vector3(0, 0.12f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/Neck/Head", null, new Vector3(0, 0.1f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder", null, new Vector3(-0.08f, 0.08f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm", HumanBodyBones.LeftUpperArm, new Vector3(-0.12f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm", HumanBodyBones.LeftLowerArm, new Vector3(-0.28f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand", HumanBodyBones.LeftHand, new Vector3(-0.26f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandIndex1", HumanBodyBones.LeftIndexProximal, new Vector3(-0.09f, 0, 0.03f)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandMiddle1", HumanBodyBones.LeftMiddleProximal, new Vector3(-0.095f, 0, 0.01f)),
        ("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandPinky1", HumanBodyBones.LeftLittleProximal, new Vector3(-0.08f, 0, -0.03f)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder", null, new Vector3(0.08f, 0.08f, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm", HumanBodyBones.RightUpperArm, new Vector3(0.12f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm", HumanBodyBones.RightLowerArm, new Vector3(0.28f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand", HumanBodyBones.RightHand, new Vector3(0.26f, 0, 0)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand/RightHandIndex1", HumanBodyBones.RightIndexProximal, new Vector3(0.09f, 0, 0.03f)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand/RightHandMiddle1", HumanBodyBones.RightMiddleProximal, new Vector3(0.095f, 0, 0.01f)),
        ("Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand/RightHandPinky1", HumanBodyBones.RightLittleProximal, new Vector3(0.08f, 0, -0.03f)),
    };

    /// <summary>Instantiates a player owned by the peer, with a humanoid rig under Visual/Armature.</summary>
    public static Player Player(long id, string name, long peer, Vector3 position, int model = 0)
    {
        GameObject root = new GameObject("Player(Clone)");
        root.SetActive(false);
        root.transform.position = position;
        ZNetView view = root.AddComponent<ZNetView>();
        Player player = root.AddComponent<Player>();
        player.m_playerID = id; player.m_playerName = name; player.m_modelIndex = model;
        GameObject visual = Child(root.transform, "Visual", Vector3.zero);
        Animator animator = visual.AddComponent<Animator>();
        animator.avatar = new Avatar { name = "PlayerAvatar" }; animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "PlayerController" };
        foreach (var (path, bone, local) in Rig)
        {
            int slash = path.LastIndexOf('/');
            Transform parent = slash < 0 ? visual.transform : visual.transform.Find(path.Substring(0, slash));
            GameObject go = Child(parent, path.Substring(slash + 1), local);
            if (bone.HasValue) animator.MapBone(bone.Value, go.transform);
        }
        // The controller's seated rest pose leans the spine forward a little.
        visual.transform.Find("Armature/Hips/Spine").localRotation = Quaternion.AngleAxis(8f, Vector3.right);
        animator.CaptureRest();
        root.SetActive(true);
        view.GetZDO().SetOwner(peer);
        return player;
    }
}
