// Stand-in of Valheim, written from the mod's calls: the game's own content, a plain set made in code. Each prefab,
// item and location the mod looks up by name, with the components, children and fields it reads; no art, a
// placeholder box where it needs a size.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public static partial class Content
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static readonly List<RoomData> Rooms = new List<RoomData>();
    public static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new List<ZoneSystem.ZoneVegetation>();
    public static ObjectDB ObjectDB { get; private set; }
    private static Transform s_holder;

    /// <summary>Makes the set under a kept, inactive holder (so none of it wakes), once a session.</summary>
    public static Transform Make()
    {
        Prefabs.Clear();
        Locations.Clear();
        Rooms.Clear();
        Vegetation.Clear();
        var holder = new GameObject("_GameContent");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        s_holder = holder.transform;
        ObjectDB = Part("ObjectDB", s_holder).AddComponent<ObjectDB>();
        MakeItems();
        MakePlayer();
        MakeTower();
        MakeIvaldi();
        MakeShip();
        MakeLocations();
        return s_holder;
    }

    // each part of the set, in its own file
    static partial void MakeTower();
    static partial void MakeIvaldi();
    static partial void MakeShip();
    static partial void MakeLocations();
    static partial void MakeItems();

    // ---------------------------------------------------------------- helpers ---

    /// <summary>An empty object under a parent, at a local position.</summary>
    public static GameObject Part(string name, Transform parent, Vector3 local = default, string layer = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    /// <summary>A placeholder box: a mesh of that size, drawn, with a box collider unless told not to.</summary>
    public static GameObject Box(string name, Transform parent, Vector3 local, Vector3 size, bool collide = true)
    {
        var go = Part(name, parent, local, parent != null ? LayerMask.LayerToName(parent.gameObject.layer) : null);
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size, name);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        if (collide) go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>A networked prefab, registered with the scene.</summary>
    public static GameObject Prefab(string name, string layer)
    {
        var go = Part(name, s_holder, default, layer);
        go.AddComponent<ZNetView>();
        Prefabs.Add(go);
        return go;
    }

    // ---------------------------------------------------------------- the set ---

    private static void MakePlayer()
    {
        var go = Prefab("Player", "character");
        var body = go.AddComponent<Rigidbody>();
        body.mass = 80f;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        Part("EyePos", go.transform, new Vector3(0f, 1.7f, 0f));
        var visual = Part("Visual", go.transform);
        Box("body", visual.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f), false);
        var vis = go.AddComponent<VisEquipment>();
        var hips = Part("Hips", visual.transform, new Vector3(0f, 1.0f, 0f)).transform;
        Part("Head", hips, new Vector3(0f, 0.65f, 0f));
        var arm = Part("RightForeArm", Part("RightArm", hips, new Vector3(0.25f, 0.45f, 0f)).transform, new Vector3(0.05f, -0.3f, 0.05f));
        vis.m_rightHand = Part("RightHand", arm.transform, new Vector3(0.05f, -0.15f, 0.15f)).transform;
        Part("RightHandMiddle1", vis.m_rightHand, new Vector3(0f, -0.08f, 0.03f));
        vis.m_leftHand = Part("LeftHand", visual.transform, new Vector3(-0.35f, 1.0f, 0.2f)).transform;
        var player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        player.m_health = 100f;
    }
}
