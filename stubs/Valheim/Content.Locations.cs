// Stand-in of Valheim, written from the mod's calls: the Mistlands locations the mod names, each a small building of
// plain boxes (the dvergr boss entrance with its rune stone), the location proxy they stand under, the dvergr dungeon
// rooms, the lore stones and the ward; and a charred ruin in the Ashlands.
using SoftReferenceableAssets;
using UnityEngine;

public static partial class Content
{
    public static GameObject ProxyPrefab { get; private set; }

    static partial void MakeLocations()
    {
        foreach (var (name, max) in new[] { ("YggaShoot1", 60), ("rock1_mistlands", 10) })
            Vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = Prefabs.Find(p => p.name == name), m_biome = Heightmap.Biome.Mistlands, m_max = max });
        ProxyPrefab = Prefab("LocationProxy", null);
        ProxyPrefab.AddComponent<LocationProxy>();
        foreach (var (name, width, height, quantity) in new[]
                 {
                     ("Mistlands_GuardTower1_new", 6f, 9f, 12), ("Mistlands_GuardTower2_new", 7f, 11f, 12), ("Mistlands_GuardTower3_new", 8f, 7f, 12),
                     ("Mistlands_Lighthouse1_new", 6f, 16f, 3), ("Mistlands_Harbour1", 16f, 4f, 3), ("Mistlands_Excavation1", 14f, 3f, 4),
                     ("Mistlands_Excavation2", 12f, 3f, 4), ("Mistlands_RoadPost1", 4f, 3f, 6), ("Mistlands_DvergrTownEntrance1", 12f, 6f, 3),
                     ("Mistlands_Viaduct1", 20f, 8f, 3), ("Mistlands_DvergrBossEntrance1", 12f, 7f, 2),
                 })
        {
            // In the game each of these locations is its own detailed model; here each is the same
            // box building with a south door, differing only in width and height.
            var go = Building(name, width, height);
            if (name == "Mistlands_DvergrBossEntrance1") RuneStone(go.transform, new Vector3(0f, 0.6f, 3f));
            Locations.Add(new ZoneSystem.ZoneLocation
                { m_name = name, m_prefabName = name, m_prefab = new SoftReference<GameObject>(go), m_biome = Heightmap.Biome.Mistlands, m_quantity = quantity });
        }
        // a charred ruin on the Ashlands shore, for the trailer's voyage south
        var ruin = new ZoneSystem.ZoneLocation { m_name = "CharredRuins1", m_prefabName = "CharredRuins1", m_biome = Heightmap.Biome.AshLands, m_quantity = 3 };
        ruin.m_prefab = new SoftReference<GameObject>(Building(ruin.m_name, 10f, 4f));
        Locations.Add(ruin);
        foreach (var name in new[] { "dvergrtown_hall", "dvergrtown_stair" })
            Rooms.Add(new RoomData { m_prefab = new SoftReference<GameObject>(Building(name, 10f, 5f)) });
        RuneStone(Rooms[0].m_prefab.Held.transform, new Vector3(0f, 0.6f, 2f));
        // the standing stones that tell the world's lore, each networked and read as a rune stone
        foreach (var name in new[] { "RuneStone_Mistlands", "Vegvisir_Mistlands", "LoreStone_Mistlands", "dvergr_text_tablet" })
        {
            var stone = Prefab(name, "static_solid");
            stone.AddComponent<RuneStone>();
            Box("model", stone.transform, new Vector3(0f, 1.2f, 0f), new Vector3(1.4f, 2.4f, 1f));
        }
        Piece("guard_stone", "$piece_guardstone", new Vector3(0.6f, 2f, 0.6f), "Wood", 5).AddComponent<PrivateArea>();
    }

    /// <summary>A square building of boxes: a floor whose top stands 0.6 m up, walls of that height with a 2 m door in the
    /// south wall, and a roof.</summary>
    private static GameObject Building(string name, float width, float height)
    {
        var t = Part(name, s_holder, default, "static_solid").transform;
        float half = width / 2f, side = (width - 2f) / 2f;
        Box("floor", t, new Vector3(0f, 0.3f, 0f), new Vector3(width, 0.6f, width));
        Box("wall_north", t, new Vector3(0f, height / 2f, half), new Vector3(width, height, 0.4f));
        Box("wall_east", t, new Vector3(half, height / 2f, 0f), new Vector3(0.4f, height, width));
        Box("wall_west", t, new Vector3(-half, height / 2f, 0f), new Vector3(0.4f, height, width));
        Box("wall_south_left", t, new Vector3(-half + side / 2f, height / 2f, -half), new Vector3(side, height, 0.4f));
        Box("wall_south_right", t, new Vector3(half - side / 2f, height / 2f, -half), new Vector3(side, height, 0.4f));
        Box("roof", t, new Vector3(0f, height + 0.2f, 0f), new Vector3(width + 0.4f, 0.4f, width + 0.4f));
        return t.gameObject;
    }

    /// <summary>A dvergr rune stone: a thick slab of the "dvergrrunestone" material.</summary>
    private static void RuneStone(Transform parent, Vector3 local)
    {
        var stone = Part("RuneStone", parent, local, LayerMask.LayerToName(parent.gameObject.layer));
        stone.AddComponent<RuneStone>();
        Box("dvergrrunestone", stone.transform, new Vector3(0f, 1.2f, 0f), new Vector3(1.4f, 2.4f, 1f));
    }
}
