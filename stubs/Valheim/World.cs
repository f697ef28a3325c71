// Stand-in of Valheim, written from the mod's calls: the world (height, biomes, zones, locations, terrain ops), the environment and the saves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using SoftReferenceableAssets;

/// <summary>The world's shape. The host sets the height and biome functions; until then the land is flat Meadows.</summary>
public class WorldGenerator
{
    /// <summary>
    /// Heights and biomes come from these host functions rather than the game's seed-driven noise,
    /// so the seed does not shape the land here.
    /// </summary>
    public static Func<float, float, float> HeightFunc = (x, z) => 32f;
    public static Func<float, float, Heightmap.Biome> BiomeFunc = (x, z) => Heightmap.Biome.Meadows;
    public static WorldGenerator instance { get; private set; }
    private readonly World m_world;

    private WorldGenerator(World world) => m_world = world;
    public static void Initialize(World world) => instance = new WorldGenerator(world);
    public static void Deinitialize() => instance = null;
    public int GetSeed() => m_world.m_seed;
    public float GetHeight(float wx, float wy) => HeightFunc(wx, wy);
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    /// <summary>The biome at a point; with waterAlwaysOcean a point under the sea is Ocean whatever the land around says.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
        => waterAlwaysOcean && GetHeight(wx, wy) < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) ? Heightmap.Biome.Ocean : BiomeFunc(wx, wy);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

/// <summary>Zones of 64 m, the global keys, the ground with its terrain ops, and the world's locations.</summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
    }

    /// <summary>Plants and rocks that grow in a biome: up to m_max in each zone.</summary>
    [Serializable]
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_max = 1;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    public GameObject m_locationProxyPrefab;
    /// <summary>Filled by the host with the world's kinds of location before the first frame.</summary>
    internal List<ZoneLocation> m_locations = new List<ZoneLocation>();
    internal List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly HashSet<Vector2s> m_vegetated = new HashSet<Vector2s>();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly List<string> m_globalKeys = new List<string>();
    private readonly List<(Vector3 pos, TerrainOp.Settings settings)> m_terrainOps = new List<(Vector3, TerrainOp.Settings)>();
    private float m_placeTimer;
    public bool LocationsGenerated { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Start() { if (!LocationsGenerated) GenerateLocations(); }

    /// <summary>Locations, and the plants and rocks of the zones, within reach of a player come into the world.</summary>
    private void Update()
    {
        if ((m_placeTimer -= Time.deltaTime) > 0f) return;
        m_placeTimer = 1f;
        var watchers = new List<Vector3>();
        if (Player.m_localPlayer != null) watchers.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null) watchers.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));
        foreach (var key in m_locationInstances.Keys.ToList())
        {
            var l = m_locationInstances[key];
            if (l.m_placed || !watchers.Any(w => new Vector2(w.x - l.m_position.x, w.z - l.m_position.z).magnitude < 160f)) continue;
            var zone = GetZone(l.m_position);
            int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() + zone.x * 73856093 + zone.y * 19349663 : 0;
            SpawnLocation(l.m_location, seed, l.m_position, Quaternion.Euler(0f, Mathf.Abs(seed % 360), 0f), SpawnMode.Full, new List<GameObject>(), false);
            l.m_placed = true;
            m_locationInstances[key] = l;
        }
        foreach (var w in watchers)
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    var zone = GetZone(w + new Vector3(dx * ZoneSize, 0f, dz * ZoneSize));
                    if (m_vegetated.Add(zone)) Vegetate(zone);
                }
    }

    /// <summary>A zone's plants and rocks, where the world's seed puts them on dry ground of their biome.</summary>
    private void Vegetate(Vector2s zone)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return;
        var rng = new System.Random(wg.GetSeed() ^ (zone.x * 73856093) ^ (zone.y * 19349663));
        foreach (var v in m_vegetation)
            for (int n = rng.Next(v.m_max + 1); n > 0; n--)
            {
                var p = new Vector3((zone.x + (float)rng.NextDouble() - 0.5f) * ZoneSize, 0f, (zone.y + (float)rng.NextDouble() - 0.5f) * ZoneSize);
                p.y = GetGroundHeight(p);
                if ((wg.GetBiome(p.x, p.z) & v.m_biome) == 0 || p.y < m_waterLevel) continue;
                Instantiate(v.m_prefab, p, Quaternion.Euler(0f, rng.Next(360), 0f));
            }
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    /// <summary>
    /// Always true in this stub, unlike the game, which reports whether the zone around the point
    /// has been loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public void SetGlobalKey(string name) { if (!GetGlobalKey(name)) m_globalKeys.Add(name); }
    public void RemoveGlobalKey(string name) => m_globalKeys.RemoveAll(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
    public bool GetGlobalKey(string name) => m_globalKeys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>The terrain's height at a point: the world's own, changed by every terrain op applied so far, in order.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : WorldGenerator.HeightFunc(p.x, p.z);
        foreach (var (c, s) in m_terrainOps)
        {
            float dx = p.x - c.x, dz = p.z - c.z, d = s.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
            float target = c.y + s.m_levelOffset;
            if (s.m_level && d <= s.m_levelRadius) h = target;
            if (s.m_raise && d <= s.m_raiseRadius) h += s.m_raiseDelta * (1f - d / s.m_raiseRadius);
            if (s.m_smooth && d <= s.m_smoothRadius) h = Mathf.Lerp(h, target, 1f - Mathf.Pow(d / s.m_smoothRadius, s.m_smoothPower));
        }
        return h;
    }

    internal void ApplyTerrainOp(Vector3 pos, TerrainOp.Settings settings) => m_terrainOps.Add((pos, settings));

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
        => m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    /// <summary>Each enabled kind of location gets its quantity of places, chosen with the world's seed in its biome on dry land, one per zone.</summary>
    public void GenerateLocations()
    {
        var wg = WorldGenerator.instance;
        if (wg != null)
            foreach (var loc in m_locations.Where(l => l.m_enable && l.m_quantity > 0))
            {
                // Locations are placed on a simple random spread within 10000 m, one per zone, not
                // by the game's own placement rules, so positions do not match a real world with
                // the same seed.
                var rng = new System.Random(wg.GetSeed() ^ loc.m_prefabName.GetStableHashCode());
                int placed = m_locationInstances.Values.Count(i => i.m_location == loc);
                for (int tries = 0; tries < 10000 && placed < loc.m_quantity; tries++)
                {
                    double a = rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(rng.NextDouble()) * 10000.0;
                    var p = new Vector3((float)(Math.Cos(a) * r), 0f, (float)(Math.Sin(a) * r));
                    if ((wg.GetBiome(p.x, p.z) & loc.m_biome) == 0 || m_locationInstances.ContainsKey(GetZone(p))) continue;
                    p.y = GetGroundHeight(p);
                    if (p.y < m_waterLevel && (loc.m_biome & Heightmap.Biome.Ocean) == 0) continue;
                    RegisterLocation(loc, p, false);
                    placed++;
                }
            }
        LocationsGenerated = true;
    }

    /// <summary>A location's prefab at a place: fully (under a location proxy), on a client (nothing networked), or as a ghost.</summary>
    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool skipProxy)
    {
        var prefab = location.m_prefab.Held;
        if (prefab == null) throw new InvalidOperationException($"Location {location.m_prefabName} has no prefab");
        UnityEngine.Random.InitState(seed);
        if (mode != SpawnMode.Full)
        {
            ZNetView.m_forceDisableInit = true;
            try
            {
                var ghost = Instantiate(prefab, pos, rot);
                if (mode == SpawnMode.Ghost) spawnedGhostObjects.Add(ghost);
                return ghost;
            }
            finally { ZNetView.m_forceDisableInit = false; }
        }
        var proxy = !skipProxy && m_locationProxyPrefab != null ? Instantiate(m_locationProxyPrefab, pos, rot) : null;
        var go = Instantiate(prefab, pos, rot);
        if (proxy != null) go.transform.SetParent(proxy.transform, true);
        return go;
    }
}

/// <summary>Stands where a location was spawned.</summary>
public class LocationProxy : MonoBehaviour { }

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

/// <summary>Changes the ground where it is placed, once, then goes.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 10f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 10f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 10f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 10f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public AnimationCurve m_paintCurve;
        public bool m_rotation;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    private void Awake()
    {
        if (ZoneSystem.instance == null) return;
        // Only the level, raise and smooth settings change heights here; the paint settings and
        // m_rotation are ignored, whereas the game also paints the ground.
        ZoneSystem.instance.ApplyTerrainOp(transform.position, m_settings);
        m_onPlacedEffect?.Create(transform.position, Quaternion.identity);
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class RoomData
{
    public SoftReference<GameObject> m_prefab;
}

public class DungeonDB : MonoBehaviour
{
    private static DungeonDB m_instance;
    public static DungeonDB instance => m_instance;
    /// <summary>Filled by the host.</summary>
    internal List<RoomData> m_rooms = new List<RoomData>();
    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
}

/// <summary>Weather and time of day; the wind is steady, as the host sets it. The sun turns once a day (a day fraction
/// of 0.25 rises it in the east, 0.5 stands it overhead), or stands at m_debugTime while m_debugTimeOfDay is on.</summary>
public class EnvMan : MonoBehaviour
{
    public const double DayLength = 1800.0;
    public static EnvMan instance { get; private set; }
    public string m_debugEnv = "";
    public float m_debugTime = 0.5f;
    public bool m_debugTimeOfDay;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    public float m_windIntensity = 0.5f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update()
    {
        if (m_dirLight == null) return;
        float day = m_debugTimeOfDay ? m_debugTime : (float)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / DayLength % 1.0);
        m_dirLight.transform.rotation = Quaternion.Euler((day - 0.25f) * 360f, -90f, 0f);
        m_dirLight.intensity = Mathf.Max(0f, Mathf.Sin((day - 0.25f) * 2f * Mathf.PI));
    }
    public Vector3 GetWindDir() => m_windDir.normalized;
    public float GetWindIntensity() => m_windIntensity;
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
    /// <summary>Host side: where the saves go.</summary>
    public static string SaveRoot = Path.Combine(Path.GetTempPath(), "valheim-standin");
    internal static string Folder(FileSource source, string kind)
        => Path.Combine(SaveRoot, source == FileSource.Cloud ? "cloud" : "local", kind);
}

public enum SaveDataType { World, Character }

public static class SaveSystem
{
    private static readonly Dictionary<SaveDataType, string[]> s_cache = new Dictionary<SaveDataType, string[]>();
    private static int s_saveNumber;
    /// <summary>The save files of a kind, listed once until the cache is invalidated.</summary>
    public static string[] GetSaves(SaveDataType type, FileHelpers.FileSource source = FileHelpers.FileSource.Local)
    {
        // The source is not part of the cache key, so after a first call for a type, later calls
        // for the other source return the same list until InvalidateCache.
        if (s_cache.TryGetValue(type, out var files)) return files;
        var dir = FileHelpers.Folder(source, type == SaveDataType.World ? "worlds" : "characters");
        return s_cache[type] = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
    }
    public static void InvalidateCache(SaveDataType type) => s_cache.Remove(type);
    public static void SetSaveNumber(int number) => s_saveNumber = number;
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public bool m_needsDB;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
        m_uid = ((long)name.GetStableHashCode() << 32) | (uint)m_seed;
    }

    private static string PathOf(string name, FileHelpers.FileSource source, string ext) => Path.Combine(FileHelpers.Folder(source, "worlds"), name + ext);
    public static void RemoveWorld(string name, FileHelpers.FileSource fileSource)
    {
        foreach (var ext in new[] { ".fwl", ".db" })
            if (File.Exists(PathOf(name, fileSource, ext))) File.Delete(PathOf(name, fileSource, ext));
    }
    public void SaveWorldFWLData(DateTime now)
    {
        var path = PathOf(m_name, m_fileSource, ".fwl");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The .fwl written here is plain text lines, not the game's binary world file format, so
        // it cannot be read by the game.
        File.WriteAllLines(path, new[] { m_name, m_seedName, m_seed.ToString(), m_uid.ToString(), now.ToString("o") });
    }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    private readonly string m_filename;
    private readonly FileHelpers.FileSource m_fileSource;
    private string m_playerName = "Stranger";

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
    }
    private string FilePath => Path.Combine(FileHelpers.Folder(m_fileSource, "characters"), m_filename + ".fch");
    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        var lines = File.ReadAllLines(FilePath);
        if (lines.Length > 0) m_playerName = lines[0];
        if (lines.Length > 1) m_firstSpawn = lines[1] == "True";
        return true;
    }
    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // The .fch holds just the name and first-spawn flag as text lines, not the game's binary
        // character file.
        File.WriteAllLines(FilePath, new[] { m_playerName, m_firstSpawn.ToString() });
        return true;
    }
    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static bool isModded;
    public static string m_profileFilename;
    public static FileHelpers.FileSource m_profileFileSource;
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profileFilename = filename;
        m_profileFileSource = fileSource;
    }
}

namespace SoftReferenceableAssets
{
    public enum LoadResult { Succeeded, Failed }

    /// <summary>A reference to an asset that is loaded on demand; here the asset is held directly and loads are counted.</summary>
    [Serializable]
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private static readonly Dictionary<UnityEngine.Object, int> s_loads = new Dictionary<UnityEngine.Object, int>(ReferenceEqualityComparer.Instance);
        [SerializeField] private T m_asset;

        public SoftReference(T asset) => m_asset = asset;
        internal T Held => m_asset;
        public string Name => m_asset != null ? m_asset.name : null;
        public bool IsValid => m_asset != null;
        public bool IsLoaded => IsValid && s_loads.TryGetValue(m_asset, out int n) && n > 0;
        public T Asset => IsLoaded ? m_asset : null;
        public void Load() { if (IsValid) s_loads[m_asset] = (s_loads.TryGetValue(m_asset, out int n) ? n : 0) + 1; }
        /// <summary>
        /// onLoaded is called before this returns, unlike the game's load, which completes
        /// asynchronously.
        /// </summary>
        public void LoadAsync(Action<T, LoadResult> onLoaded)
        {
            Load();
            onLoaded?.Invoke(Asset, IsLoaded ? LoadResult.Succeeded : LoadResult.Failed);
        }
        public void Release() { if (IsLoaded) s_loads[m_asset]--; }
        public override string ToString() => Name ?? "";
    }
}

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly string m_userID;
        public PlatformUserID(string userID) => m_userID = userID;
        public bool Equals(PlatformUserID o) => m_userID == o.m_userID;
        public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
        public override int GetHashCode() => m_userID?.GetHashCode() ?? 0;
        public override string ToString() => m_userID ?? "";
    }
    public interface IUser { PlatformUserID PlatformUserID { get; } }
    public interface IDistributionPlatform { IUser LocalUser { get; } }
    public sealed class LocalUser : IUser
    {
        public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Local_" + Environment.UserName);
    }
    public sealed class LocalPlatform : IDistributionPlatform
    {
        public IUser LocalUser { get; set; } = new LocalUser();
    }
    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new LocalPlatform();
    }
}
