// Stand-in of Valheim, written from the mod's calls: the game's start as the host drives it. The title screen, then on
// "start world" the main scene as server; the seeded world's heights and biomes; the layers; the frame loop; and the
// player's keyboard and mouse for the example and the tests (typed lines instead of keys).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
    /// <summary>One frame of the host's loop, in seconds.</summary>
    public const float FrameTime = 0.05f;
    public const string DefaultWorld = "Example";

    private static readonly string[] Layers =
        { "", "", "", "", "", "", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
          "piece_nonsolid", "character_net", "", "hitbox", "", "Default_small", "WaterVolume", "weapon", "blocker", "", "viewblock", "", "vehicle" };

    private static Transform s_content;

    /// <summary>The game starts: its content is made, the title screen loads.</summary>
    public static void Boot(string saveRoot)
    {
        FileHelpers.SaveRoot = saveRoot;
        Terminal.m_cheat = false;
        // Layers from 8 up are named at boot. Unity names layers in the project's settings and has
        // no call to set them at run time.
        for (int i = 8; i < Layers.Length; i++) if (Layers[i].Length > 0) LayerMask.SetLayerName(i, Layers[i]);
        // Heights and biomes come from Land below, not from the game's own world generator.
        WorldGenerator.HeightFunc = Land.Height;
        WorldGenerator.BiomeFunc = Land.Biome;
        Physics.GroundHeight = (x, z) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : (float?)null;
        SceneManager.Builders["start"] = BuildTitle;
        SceneManager.Builders["main"] = BuildMain;
        SceneManager.LoadScene("start");
        Step();
    }

    /// <summary>The title screen: the menu and its console.</summary>
    private static void BuildTitle()
    {
        if (s_content == null) s_content = Content.Make();
        var menu = new GameObject("FejdStartup");
        menu.SetActive(false);
        menu.AddComponent<FejdStartup>().m_objectDBPrefab = Content.ObjectDB.gameObject;
        menu.SetActive(true);
        new GameObject("Console").AddComponent<Chat>();
    }

    /// <summary>The main scene, as the game builds it for a server.</summary>
    private static void BuildMain()
    {
        new GameObject("_NetSceneRoot").AddComponent<ZNet>();
        var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        zones.m_locations.AddRange(Content.Locations);
        zones.m_vegetation.AddRange(Content.Vegetation);
        ZoneSystem.instance.m_locationProxyPrefab = Content.ProxyPrefab;
        new GameObject("_DungeonDB").AddComponent<DungeonDB>().m_rooms.AddRange(Content.Rooms);
        var scene = new GameObject("_ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.Prefabs);
        scene.SetActive(true);
        var db = new GameObject("_GameMain");
        db.SetActive(false);
        db.AddComponent<ObjectDB>().CopyOtherDB(Content.ObjectDB);
        db.SetActive(true);
        Localization.instance.SetupLanguage("English");
        new GameObject("Chat").AddComponent<Chat>();
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.AddComponent<Heightmap>();
        Physics.Ground = terrain.AddComponent<BoxCollider>();
        ((BoxCollider)Physics.Ground).size = Vector3.zero;
        var env = new GameObject("_EnvMan").AddComponent<EnvMan>();
        foreach (var name in new[] { "Clear", "Misty", "Snow", "Twilight_Clear", "Mistlands_clear", "Mistlands_thunder", "Ashlands_SeaStorm", "InfectedMine" })
            env.m_environments.Add(new EnvSetup { m_name = name });
        env.m_dirLight = Content.Part("Sun", env.transform).AddComponent<Light>();
        env.m_dirLight.type = LightType.Directional;
        new GameObject("Minimap").AddComponent<Minimap>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("Game").AddComponent<Game>();
        if (!ZNet.Dedicated) SpawnPlayer();
    }

    /// <summary>The local player on the first dry ground east of the world's centre.</summary>
    private static void SpawnPlayer()
    {
        var at = new Vector3(0f, 0f, 0f);
        while (Land.Height(at.x, at.z) < 31f && at.x < 1000f) at.x += 10f;
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
    }

    // ---------------------------------------------------------------- the loop ---

    public static void Step(int frames = 1)
    {
        // Each frame is a fixed 0.05 s, unlike Unity, where frame time varies.
        for (int i = 0; i < frames && !Application.quitRequested; i++) Scene.Step(FrameTime);
    }

    /// <summary>Time passes: frames until the seconds are up, or the game quits.</summary>
    public static void Run(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

    /// <summary>"Start world" on the title screen, unless a world is already starting or running.</summary>
    public static void StartWorld(string name = DefaultWorld)
    {
        if (ZNet.instance != null || FejdStartup.instance == null) return;
        FejdStartup.instance.StartWorld(new World(name, name));
        Step(2);
    }

    /// <summary>Joins the world's server as a client, from the title screen; the server's end of the connection, for the host
    /// to play the server on.</summary>
    public static ZRpc JoinServer(string name = DefaultWorld)
    {
        if (ZNet.instance != null || FejdStartup.instance == null) return null;
        ZNet.SetServer(false, false, false, name, "", new World(name, name));
        SceneManager.LoadScene("main");
        Step(2);
        return ZNet.instance.Server;
    }

    /// <summary>Back to the title screen, as logging out does.</summary>
    public static void Leave()
    {
        SceneManager.LoadScene("start");
        Step(2);
    }

    /// <summary>The world ends: back to an empty scene (what is kept for the whole game stays, its content too).</summary>
    public static void Shutdown()
    {
        Scene.Shutdown();
    }

    // ---------------------------------------------------------------- the player's input ---

    /// <summary>A line typed into the console (F5).</summary>
    public static void Console(string line) => Chat.instance?.TryRunCommand(line);

    /// <summary>A button held for the seconds given, or pressed for one frame.</summary>
    public static void Key(string button, float seconds = 0f)
    {
        ZInput.Press(button);
        if (seconds > 0f) Run(seconds); else Step(2);
        ZInput.Release(button);
        Step();
    }

    /// <summary>Turns the view to a world point.</summary>
    public static void Look(Vector3 point)
    {
        var p = Player.m_localPlayer;
        if (p != null) p.SetLookDir(point - p.GetEyePoint());
        Step();
    }

    /// <summary>Turns the view to the nearest object whose name starts with the given name; false when there is none.</summary>
    public static bool Look(string name)
    {
        var p = Player.m_localPlayer;
        if (p == null) return false;
        var target = Scene.Objects().Where(g => g.activeInHierarchy && g.name.StartsWith(name, StringComparison.OrdinalIgnoreCase) && !g.transform.IsChildOf(p.transform))
            .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
        if (target == null) return false;
        var c = target.GetComponentsInChildren<Collider>().Where(k => !k.isTrigger).Select(k => k.bounds.center).DefaultIfEmpty(target.transform.position).First();
        Look(c);
        return true;
    }

    /// <summary>Items into the local player's inventory.</summary>
    public static bool Give(string item, int amount)
    {
        var p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null) return false;
        var prefab = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        for (int left = amount; left > 0;)
        {
            int n = Mathf.Min(left, Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize));
            if (p.GetInventory().AddItem(item, n, 1, 0, 0L, "") == null) return false;
            left -= n;
        }
        Step();
        return true;
    }

    /// <summary>With the hammer equipped, the piece chosen as the build menu would; false when the hammer doesn't offer it.</summary>
    public static bool Build(string piece)
    {
        var p = Player.m_localPlayer;
        var hammer = p?.GetRightItem()?.m_shared.m_buildPieces;
        var prefab = hammer?.m_pieces.FirstOrDefault(g => g != null && g.name == piece);
        if (prefab == null || !p.SetSelectedPiece(prefab.GetComponent<Piece>())) return false;
        Step();
        return true;
    }

    /// <summary>Parses "x y z" in invariant culture.</summary>
    public static bool TryPoint(string[] words, int from, out Vector3 point)
    {
        point = default;
        var inv = CultureInfo.InvariantCulture;
        if (words.Length < from + 3) return false;
        bool ok = float.TryParse(words[from], NumberStyles.Float, inv, out point.x)
                  & float.TryParse(words[from + 1], NumberStyles.Float, inv, out point.y)
                  & float.TryParse(words[from + 2], NumberStyles.Float, inv, out point.z);
        return ok;
    }
}

/// <summary>The world's shape from its seed: Meadows at the centre, the biomes in wide sectors around it with the sea
/// between them, Mistlands on broad flat plateaus well above the water, Ashlands far out in the south.</summary>
public static class Land
{
    private static int Seed => WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
    private static float Noise(float x, float z, float scale, int salt)
        => Mathf.PerlinNoise(x / scale + (Seed & 0xffff) * 0.013f + salt * 17.31f, z / scale + (Seed >> 16 & 0xffff) * 0.017f + salt * 5.77f);

    public static Heightmap.Biome Biome(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        if (r > 10000f) return Heightmap.Biome.Ocean;
        if (r < 900f) return Heightmap.Biome.Meadows;
        if (Noise(x, z, 700f, 1) < 0.3f) return Heightmap.Biome.Ocean;
        float turn = Mathf.Repeat(Mathf.Atan2(z, x) * Mathf.Rad2Deg + (Seed & 0xff) + 40f * (Noise(x, z, 2000f, 2) - 0.5f), 360f) / 360f;
        if (turn > 0.65f && turn < 0.85f && r > 7000f) return Heightmap.Biome.AshLands;
        if (turn < 0.3f) return Heightmap.Biome.Mistlands;
        if (turn < 0.42f) return Heightmap.Biome.Plains;
        if (turn < 0.52f) return Heightmap.Biome.Mountain;
        if (turn < 0.65f) return Heightmap.Biome.BlackForest;
        if (turn < 0.85f) return Heightmap.Biome.Swamp;
        return Heightmap.Biome.Meadows;
    }

    public static float Height(float x, float z)
    {
        float n = Noise(x, z, 150f, 3);
        switch (Biome(x, z))
        {
            case Heightmap.Biome.Ocean: return 10f + 10f * n;
            case Heightmap.Biome.Mistlands: return 60f + 16f * Mathf.Floor(Noise(x, z, 500f, 4) * 4f) + 0.4f * n;
            case Heightmap.Biome.Mountain: return 110f + 80f * n;
            case Heightmap.Biome.Plains: return 40f + 1f * n;
            case Heightmap.Biome.Swamp: return 31f + 1.5f * n;
            default: return 33f + 4f * n;
        }
    }
}
