/*
 * Builds a rune-stone waymark piece at runtime and places copies of it in Mistlands guard tower
 * outposts. Its model is copied from the first renderer with a stone material, found by loading
 * Mistlands and dvergr location prefabs one at a time, and then dvergr dungeon rooms if none of
 * those has one. Waymarks that wake before the copy exists wait in _awaiting and get it when Build
 * finishes. Reading a waymark sends a routed RPC; the server answers with the tower or a site, and
 * the client stores that spot and shows it on the map. Tick places waymarks from a per-tower
 * design of spots, and only after ScanExisting has run. SpawnLayout and SaveLayout turn waymarks
 * built around spawned towers into that design.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace Skidbladnir;

/// <summary>A dvergr rune stone that can be read: reading it asks the server where the tower (or the
/// site it will rise at) is, remembers that spot for the character and shows it on the map. The
/// model is copied from the game's own dvergr rune stone, found inside the Mistlands locations.</summary>
internal class Waymark : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Used as the GameObject name in Create and as the prefab name that ScanExisting looks up
    /// among the ZDOs.
    /// </summary>
    public const string PrefabName = "Skidbladnir_Waymark";
    /// <summary>
    /// RegisterRpcs binds both names. The read carries the reader's position; the answer carries a
    /// position and the found and risen flags.
    /// </summary>
    private const string RpcRead = "Skidbladnir_WaymarkRead";
    private const string RpcAnswer = "Skidbladnir_WaymarkAnswer";

    /// <summary>Under Player.m_customData, one per world UID: "x,z" of the spot the stone named.</summary>
    internal const string HintKeyPrefix = "skid_hint_";

    // Material name prefix of the game's dvergr rune stone.
    private const string StoneMaterialPrefix = "dvergrrunestone";

    /// <summary>Scale of the copied stone as shown on the waymark.</summary>
    public const float ModelScale = 0.5f;
    /// <summary>
    /// Made once by Create and kept across scenes. Tick and UpdateHammer do nothing while it is
    /// null.
    /// </summary>
    private static GameObject _prefab;
    private static GameObject _model;                 // the template under Holder: never shown itself
    /// <summary>
    /// Nothing in this class sets it back to 0, so the search runs at most once per process, even
    /// across ResetSession.
    /// </summary>
    private static int _modelState;                   // 0: not looked for yet; 1: looking; 2: done (found or not)
    private static SoftReference<GameObject> _held;   // the location prefab the model was taken from, kept loaded
    private static bool _holding;

    /// <summary>
    /// RequestModel sorts this location to the front of the search.
    /// </summary>
    private const string StoneLocation = "Mistlands_DvergrBossEntrance1";

    /// <summary>
    /// Per waymark, so the two-second limit in Interact applies to each stone on its own.
    /// </summary>
    private float _lastRead;

    /// <summary>
    /// A new ZRoutedRpc instance gets the handlers registered again; the same instance is skipped.
    /// </summary>
    private static ZRoutedRpc _registered;
    /// <summary>
    /// ZNetScene.Awake runs again on later scene loads, so this flag keeps the SettingChanged
    /// handler from being added more than once.
    /// </summary>
    private static bool _hooked;

    internal static GameObject Prefab => _prefab;

    /// <summary>
    /// Reading this also starts the model search. It stays false while the asynchronous loads are
    /// running, and it stays false for good if no stone was found, so Tick places nothing until a
    /// model exists.
    /// </summary>
    internal static bool HasModel
    {
        get
        {
            RequestModel();

            return _model != null;
        }
    }

    /// <summary>
    /// Attaches the model or queues for it. Whether the piece can be removed follows WaymarkDesign
    /// as it stands when this waymark wakes; later changes to the setting don't touch waymarks that
    /// already exist.
    /// </summary>
    private void Awake()
    {
        AttachModel();
        Piece piece = GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_canBeRemoved = SkidbladnirPlugin.WaymarkDesign.Value;
        }
    }

    private void OnDestroy()
    {
        // Keeps a destroyed waymark out of the list that Build walks.
        _awaiting.Remove(this);
    }

    // Puts a copy of the model under this waymark, or waits for it while it is still being looked for.
    private void AttachModel()
    {
        // The child name is the guard: a second call, such as the one Build makes for a queued
        // waymark, adds no second copy.
        if (transform.Find("Model") != null)
        {
            return;
        }

        RequestModel();
        if (_model == null)
        {
            // Queued only while the search is running (state 1). Once the search has finished
            // without a model, the waymark simply stays bare.
            if (_modelState == 1 && !_awaiting.Contains(this))
            {
                _awaiting.Add(this);
            }

            return;
        }

        // The template has its feet on its own origin (see Build). At local zero, scaled by
        // ModelScale, a stone that is 3 m tall at full size stands 1.5 m tall on the waymark's
        // pivot.
        GameObject model = UnityEngine.Object.Instantiate(_model, transform, false);
        model.name = "Model";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one * ModelScale;
        // The copy is activated explicitly, whatever active state the template has.
        model.SetActive(true);
    }

    private static void RequestModel()
    {
        // While ZoneSystem doesn't exist yet, the state stays 0, so a later call can still start
        // the search.
        if (_modelState != 0 || ZoneSystem.instance == null)
        {
            return;
        }

        // Mistlands and dvergr locations, the boss entrance first.
        _modelState = 1;
        List<ZoneSystem.ZoneLocation> locations;
        try
        {
            // Reads the private m_locations list. GroupBy with First keeps one entry per prefab
            // name, and the stable OrderBy moves StoneLocation to the front while the rest keep
            // their list order.
            locations = (Traverse.Create(ZoneSystem.instance).Field("m_locations").GetValue<List<ZoneSystem.ZoneLocation>>()
                         ?? new List<ZoneSystem.ZoneLocation>())
                .Where(l => l != null && l.m_prefabName != null &&
                            (l.m_prefabName.IndexOf("Mistlands", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             l.m_prefabName.IndexOf("dverg", StringComparison.OrdinalIgnoreCase) >= 0))
                .GroupBy(l => l.m_prefabName)
                .Select(g => g.First())
                .OrderBy(l => l.m_prefabName == StoneLocation ? 0 : 1)
                .ToList();
        }
        catch (Exception e)
        {
            // The search ends here with no model, and HasModel stays false from then on.
            SkidbladnirPlugin.Log.LogError($"Waymark model: no locations to look in: {e.Message}");
            _modelState = 2;

            return;
        }

        // Starts a chain with only one load in flight at a time; each callback starts the next
        // load.
        TryLocation(locations, 0);
    }

    /// <summary>
    /// After the last index the chain falls through to TryRooms. A load that throws synchronously
    /// also moves straight on to the next index.
    /// </summary>
    private static void TryLocation(List<ZoneSystem.ZoneLocation> locs, int i)
    {
        if (i >= locs.Count)
        {
            TryRooms();

            return;
        }

        ZoneSystem.ZoneLocation l = locs[i];
        SoftReference<GameObject> reference = l.m_prefab;
        try
        {
            // The callback runs later. Any exception inside FindStone is swallowed and leaves
            // tablet null, so the chain continues instead of stalling with the state stuck at 1.
            reference.LoadAsync((_, result) =>
            {
                Transform tablet = null;
                try
                {
                    if (result == LoadResult.Succeeded && reference.IsValid)
                    {
                        tablet = FindStone(reference.Asset);
                    }
                }
                catch
                {
                }

                if (tablet == null)
                {
                    // Nothing in this location: let go and ask the next one.
                    try
                    {
                        // Releases the location on a miss so it doesn't stay loaded; a failing
                        // release is ignored, so the next location is still tried.
                        reference.Release();
                    }
                    catch
                    {
                    }

                    TryLocation(locs, i + 1);

                    return;
                }

                // On a hit the reference is not released. It is kept in _held along with the built
                // template.
                Build(tablet, l.m_prefabName);
                _held = reference;
                _holding = true;
            });
        }
        catch (Exception e)
        {
            // A load that throws synchronously is logged, and the chain moves on to the next
            // location.
            SkidbladnirPlugin.Log.LogWarning($"Waymark model: couldn't load {l.m_prefabName}: {e.Message}");
            TryLocation(locs, i + 1);
        }
    }

    // Fallback: the dungeon rooms whose name says dvergr.
    private static void TryRooms()
    {
        // Reaches DungeonDB through reflection: first the property "instance", then the field
        // "m_instance", then each room's m_prefab reference with its Name, Load, Asset and Release
        // members. Load is called synchronously here, unlike TryLocation.
        Transform tablet = null;
        string where = null;
        try
        {
            object db = Traverse.Create(typeof(DungeonDB)).Property("instance").GetValue() ??
                        Traverse.Create(typeof(DungeonDB)).Field("m_instance").GetValue();
            var rooms = db != null ? Traverse.Create(db).Field("m_rooms").GetValue() as System.Collections.IEnumerable : null;
            if (rooms != null)
            {
                foreach (object room in rooms)
                {
                    Traverse prefab = Traverse.Create(room).Field("m_prefab");
                    string name = prefab.Property("Name").GetValue<string>() ?? "";
                    if (name.IndexOf("dvergr", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    try
                    {
                        prefab.Method("Load").GetValue();
                        tablet = FindStone(prefab.Property("Asset").GetValue<GameObject>());
                        // A room without the stone is released again; a room with it stays loaded.
                        if (tablet == null) prefab.Method("Release").GetValue();
                    }
                    catch
                    {
                    }

                    if (tablet != null)
                    {
                        where = $"room {name}";

                        break;
                    }
                }
            }
        }
        catch
        {
        }

        // With no stone anywhere, the queued waymarks are dropped and remain without a model.
        if (tablet == null)
        {
            SkidbladnirPlugin.Log.LogWarning("Waymark: no stone with the 'dvergrrunestone' material found");
            _modelState = 2;
            _awaiting.Clear();

            return;
        }

        Build(tablet, where);
    }

    // The first renderer with the stone's material, lifted to the nearest parent with a LODGroup or RuneStone.
    private static Transform FindStone(GameObject asset)
    {
        // Scans inactive children too, and matches any of a renderer's shared materials by
        // case-insensitive prefix.
        bool IsStone(Renderer r) => r.sharedMaterials.Any(m => m != null && m.name.StartsWith(StoneMaterialPrefix, StringComparison.OrdinalIgnoreCase));
        Transform mesh = asset != null ? asset.GetComponentsInChildren<Renderer>(true).FirstOrDefault(IsStone)?.transform : null;
        if (mesh == null)
        {
            return null;
        }

        // Walks up from the matched renderer, starting with the renderer itself, and stops before
        // the asset root, so the root is never returned. For example, in
        // Root/Group/Stone(LODGroup)/LOD0(renderer), Stone is returned. If no LODGroup or
        // RuneStone is found on the way up, the renderer itself is returned.
        for (Transform t = mesh; t != null && t != asset.transform; t = t.parent)
        {
            if (t.GetComponent<LODGroup>() != null || t.GetComponent<RuneStone>() != null)
            {
                return t;
            }
        }

        return mesh;
    }

    /// <summary>Copies the stone under Prefabs.Holder, strips it to model and colliders, stands its
    /// feet on the origin and adds a solid box if all its colliders are triggers.</summary>
    private static void Build(Transform tablet, string where)
    {
        try
        {
            SkidbladnirPlugin.Log.LogInfo($"Waymark model from {where}: {tablet.name}");
            var model = new GameObject("SkidWaymarkModel");
            // Only the returned object and its children are copied, under a fresh container. The
            // container is the template's root and later gets any fallback collider.
            model.transform.SetParent(Prefabs.Holder, false);

            GameObject clone = UnityEngine.Object.Instantiate(tablet.gameObject, model.transform, false);
            clone.name = "DvergrRunestone";
            TowerPrefab.StripToModelAndColliders(clone);
            // The clone's transform is reset before measuring, so the bounds describe the stone at
            // scale one with no offset.
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;

            // Measured over the renderers, leaving out particle emitters.
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is not ParticleSystemRenderer).ToArray();
            // Merges the renderer bounds into one box. With no renderers left, the fallback is a 2
            // m cube centred at height 1, so it rests on y 0.
            Bounds b = renderers.Length > 0
                ? renderers.Select(r => r.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; })
                : new Bounds(Vector3.up, Vector3.one * 2f);
            b.center -= model.transform.position; // renderer bounds are in world space
            // Centres the stone horizontally and lifts its lowest point to the origin. For
            // example, if the centre is 0.2 east and 0.1 south of the container and the bottom is
            // 0.3 below it, the clone moves by (-0.2, 0.3, 0.1).
            clone.transform.localPosition = new Vector3(-b.center.x, -b.min.y, -b.center.z);

            // All is true for an empty set, so a stone with no colliders also gets the box. The
            // box covers the full measured size and is centred at half its height, because the
            // feet now sit on the origin.
            if (clone.GetComponentsInChildren<Collider>(true).All(c => c.isTrigger))
            {
                var box = model.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, b.size.y / 2f, 0f);
                box.size = b.size;
            }

            // Set only after the copy succeeded. An exception leaves _model null, yet the state
            // below still becomes done.
            _model = model;

            int meshes = clone.GetComponentsInChildren<MeshFilter>(true)
                .Select(f => f.sharedMesh).Where(m => m != null).Distinct().Count();
            int materials = renderers.SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct().Count();
            SkidbladnirPlugin.Log.LogInfo(
                $"Waymark model: {b.size:F2} m at full size (shown at {ModelScale:F2}); {renderers.Length} renderers, {meshes} meshes, {materials} materials, {clone.GetComponentsInChildren<Collider>(true).Length} colliders");
        }
        catch (Exception e)
        {
            SkidbladnirPlugin.Log.LogError($"Waymark model failed: {e}");
        }

        // Marked done whether or not the build worked, so no second search starts.
        _modelState = 2;

        // Everything that was waiting for the model gets it now.
        foreach (Waymark m in _awaiting.ToArray())
        {
            if (m != null)
            {
                m.AttachModel();
            }
        }

        _awaiting.Clear();
    }

    private static readonly List<Waymark> _awaiting = new();

    public string GetHoverName()
    {
        return Loc.L("$skid_waymark");
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        return Loc.L("$skid_waymark\n[<color=yellow><b>$KEY_Use</b></color>] $skid_waymark_read");
    }

    /// <summary>Read: ask the server, at most once every two seconds.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores hold-to-use and every user except the local player. The timestamp is taken
        // before the RPC check, so even a read that can't be sent starts the two-second wait.
        if (hold || user != Player.m_localPlayer || Time.time - _lastRead < 2f)
        {
            return false;
        }

        _lastRead = Time.time;

        if (ZRoutedRpc.instance == null)
        {
            return false;
        }

        // Sent with target 0. OnRead returns at once on any peer that is not the server, so only
        // the server answers.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRead, transform.position);

        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>
    /// Has to run again whenever a new ZRoutedRpc instance appears; calling it twice for the same
    /// instance does nothing.
    /// </summary>
    internal static void RegisterRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == _registered)
        {
            return;
        }

        _registered = rpc;
        rpc.Register<Vector3>(RpcRead, OnRead);
        rpc.Register<Vector3, bool, bool>(RpcAnswer, OnAnswer);
    }

    /// <summary>Server side: the risen tower if there is one, otherwise the locked site, or the site
    /// nearest the reader, which then gets locked.</summary>
    private static void OnRead(long sender, Vector3 from)
    {
        // The choice goes tower first, then the locked site, then the nearest site. With nothing
        // ready, an answer with found false and a zero position goes back.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        bool found = false;
        bool risen = false;
        Vector3 at = Vector3.zero;
        if (SkidWorld.Tower != null)
        {
            at = SkidWorld.Tower.GetPosition();
            found = true;
            risen = true;
        }
        else if (SkidWorld.SitesReady && SkidWorld.Sites.Count > 0)
        {
            int i = SkidWorld.LockedSite;
            if (i < 0)
            {
                // Horizontal distance only. For example, with sites at (100, 100) and (-50, 20)
                // and a reader at (0, 0), the distances are about 141 and 54, so index 1 is chosen
                // and passed to LockSite.
                i = Enumerable.Range(0, SkidWorld.Sites.Count)
                    .OrderBy(j => Vector2.Distance(new Vector2(SkidWorld.Sites[j].x, SkidWorld.Sites[j].z), new Vector2(from.x, from.z)))
                    .First();
                SkidWorld.LockSite(i);
            }

            at = SkidWorld.Sites[i];
            found = true;
        }

        // The answer goes back only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, at, found, risen);
    }

    /// <summary>Client side: remembers the spot for this character and world, and shows it on the map.</summary>
    private static void OnAnswer(long sender, Vector3 at, bool found, bool risen)
    {
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return;
        }

        if (!found)
        {
            local.Message(MessageHud.MessageType.Center, Loc.L("$skid_waymark_silent"), icon: null);

            return;
        }

        // Keyed by world UID, so one character keeps a separate hint for each world. The invariant
        // "F1" format keeps the decimal point a dot, so the single comma still separates x from z.
        // The height is not stored.
        local.m_customData[HintKeyPrefix + ZNet.instance.GetWorldUID().ToString()] =
            $"{at.x.ToString("F1", CultureInfo.InvariantCulture)},{at.z.ToString("F1", CultureInfo.InvariantCulture)}";
        SkidWorld.Instance?.RefreshHint();
        local.Message(MessageHud.MessageType.Center,
            Loc.L(risen ? "$skid_waymark_risen" : "$skid_waymark_waits"), icon: null);

        if (Minimap.instance != null)
        {
            Minimap.instance.ShowPointOnMap(at);
        }
    }

    // --- Placing them in the world ---------------------------------------------------------
    // Adds the waymark to the hammer's piece table while design mode is on, and takes it off again.
    private static void UpdateHammer(ObjectDB db)
    {
        // Returns early while ObjectDB has no items yet; ObjectDBAwake and ZNetSceneAwake both
        // call this, so whichever of them runs with everything ready adds the piece.
        if (_prefab == null || db == null || db.m_items == null || db.m_items.Count == 0)
        {
            return;
        }

        ItemDrop hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
        PieceTable table = hammer != null ? hammer.m_itemData.m_shared.m_buildPieces : null;
        if (table == null)
        {
            return;
        }

        bool want = SkidbladnirPlugin.WaymarkDesign.Value;
        bool has = table.m_pieces.Contains(_prefab);
        // Changes the table only when the setting and the table disagree, so repeated calls are
        // harmless.
        if (want == has)
        {
            return;
        }

        if (want)
        {
            table.m_pieces.Add(_prefab);
        }
        else
        {
            table.m_pieces.Remove(_prefab);
        }

        // The cached build piece list has to be rebuilt.
        BuildPiecesCache(db)?.Clear();
    }

    /// <summary>
    /// Builds the prefab under Prefabs.Holder. Its ZNetView is persistent, so placed waymarks are
    /// saved with the world. The icon and place effect are borrowed from black marble pieces, with
    /// an empty effect list as the fallback, and the empty requirements make it free to build.
    /// </summary>
    private static GameObject Create(ZNetScene scene)
    {
        var prefab = new GameObject(PrefabName);
        prefab.transform.SetParent(Prefabs.Holder, false);

        ZNetView nview = prefab.AddComponent<ZNetView>();
        nview.m_persistent = true;
        nview.m_type = ZDO.ObjectType.Default;

        prefab.AddComponent<Waymark>();

        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$skid_waymark";
        piece.m_description = "$skid_waymark_desc";
        piece.m_icon = scene.GetPrefab("blackmarble_head01")?.GetComponent<Piece>()?.m_icon
                       ?? scene.GetPrefab("blackmarble_floor")?.GetComponent<Piece>()?.m_icon;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_resources = new Piece.Requirement[0];
        piece.m_canRotate = true;
        piece.m_allowedInDungeons = true;
        piece.m_groundOnly = false;
        piece.m_noClipping = false;
        piece.m_clipEverything = true;
        piece.m_onlyInBiome = Heightmap.Biome.None;
        piece.m_placeEffect = scene.GetPrefab("blackmarble_head01")?.GetComponent<Piece>()?.m_placeEffect
                              ?? new EffectList();

        SkidbladnirPlugin.Log.LogInfo($"Created {PrefabName}");

        return prefab;
    }

    /// <summary>
    /// Both files live in the BepInEx config folder. The design file holds the per-tower spots; the
    /// layout file holds the positions of towers spawned by SpawnLayout.
    /// </summary>
    internal static string DesignFile => Path.Combine(Paths.ConfigPath, "Skidbladnir_waymarks.txt");
    private static string LayoutFile => Path.Combine(Paths.ConfigPath, "Skidbladnir_waymark_layout.txt");

    /// <summary>
    /// Local is an offset in the tower's frame, and Yaw is in degrees, added on top of the tower's
    /// rotation when a waymark is placed.
    /// </summary>
    private struct Spot
    {
        public Vector3 Local;
        public float Yaw;
    }

    /// <summary>
    /// Null means the next read of Design loads it again. ReloadDesign and ResetSession both set it
    /// to null.
    /// </summary>
    private static Dictionary<string, List<Spot>> _design;

    /// <summary>Waymark spots per guard tower, in the tower's own frame: from the config file if there
    /// is one, otherwise from the embedded resource.</summary>
    private static Dictionary<string, List<Spot>> Design
    {
        get
        {
            if (_design != null)
            {
                return _design;
            }

            // The cache is filled before reading, so an unreadable or missing source leaves an
            // empty design until the next reload, and Tick places nothing meanwhile.
            _design = new Dictionary<string, List<Spot>>();
            string text = null;
            string source = null;
            try
            {
                if (File.Exists(DesignFile))
                {
                    text = File.ReadAllText(DesignFile);
                    source = DesignFile;
                }
                else
                {
                    using Stream stream = typeof(Waymark).Assembly.GetManifestResourceStream("Skidbladnir.waymarks.txt");
                    if (stream != null)
                    {
                        text = new StreamReader(stream).ReadToEnd();
                        source = "built in";
                    }
                }
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogWarning($"Waymark design unreadable: {e.Message}");
            }

            // Each line is "tower;x;y;z;yaw" in invariant format, trimmed so Windows line endings
            // still parse. Lines starting with "#", lines with fewer than five fields and lines
            // with bad numbers are skipped, and extra fields are ignored. For example,
            // "Mistlands_GuardTower1;1.5;2;-3;90" adds one spot, and repeated tower names collect
            // several spots.
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] f = line.Trim().Split(';');
                if (f.Length < 5 || f[0].StartsWith("#") || !float.TryParse(f[1], NumberStyles.Float, Inv, out float x) ||
                    !float.TryParse(f[2], NumberStyles.Float, Inv, out float y) ||
                    !float.TryParse(f[3], NumberStyles.Float, Inv, out float z) ||
                    !float.TryParse(f[4], NumberStyles.Float, Inv, out float yaw))
                {
                    continue;
                }

                if (!_design.TryGetValue(f[0], out List<Spot> l))
                {
                    _design[f[0]] = l = new List<Spot>();
                }

                l.Add(new Spot { Local = new Vector3(x, y, z), Yaw = yaw });
            }

            SkidbladnirPlugin.Log.LogInfo(
                _design.Count == 0
                    ? "No waymark design yet: no waymarks will be placed"
                    : $"Waymark design ({source}): " + string.Join(", ", _design.Select(kv => $"{kv.Key} x{kv.Value.Count}")));

            return _design;
        }
    }

    /// <summary>Replaces the design, for this session only, with a single spot in one tower.</summary>
    internal static void OverrideDesign(string tower, Vector3 local, float yaw)
    {
        // Lasts until ReloadDesign or ResetSession clears the cache.
        _design = new Dictionary<string, List<Spot>>
            { [tower] = new() { new Spot { Local = local, Yaw = yaw } } };
    }

    /// <summary>The next design read rereads the file.</summary>
    internal static void ReloadDesign()
    {
        _design = null;
    }

    /// <summary>
    /// Reading Design here loads the file if it isn't cached yet.
    /// </summary>
    internal static bool HasDesignFor(string tower) =>
        Design.TryGetValue(tower, out List<Spot> spots) && spots.Count > 0;

    private static List<ZoneSystem.ZoneLocation> GuardTowerVariants()
    {
        // Only enabled variants whose name starts with the guard tower prefix, one per name,
        // sorted by name so the spawned row has a stable order.
        return (Traverse.Create(ZoneSystem.instance).Field("m_locations").GetValue<List<ZoneSystem.ZoneLocation>>()
                ?? new List<ZoneSystem.ZoneLocation>())
            .Where(l => l != null && l.m_enable && l.m_prefabName != null &&
                        l.m_prefabName.StartsWith("Mistlands_GuardTower", StringComparison.OrdinalIgnoreCase))
            .GroupBy(l => l.m_prefabName)
            .Select(g => g.First())
            .OrderBy(l => l.m_prefabName)
            .ToList();
    }

    /// <summary>Spawns every guard tower variant in a row ahead of the player and writes their
    /// positions to the layout file, so waymarks can be built in them and saved.</summary>
    internal static string SpawnLayout(Player player)
    {
        ZoneSystem zones = ZoneSystem.instance;
        List<ZoneSystem.ZoneLocation> towers = GuardTowerVariants();
        if (towers.Count == 0)
        {
            return "No guard tower locations in this game.";
        }

        // Calls the private SpawnLocation method with the nested SpawnMode value "Full" through
        // reflection.
        MethodInfo spawn = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        object mode = Enum.Parse(AccessTools.Inner(typeof(ZoneSystem), "SpawnMode"), "Full");
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        forward.Normalize();
        // The forward vector is flattened, and right is up crossed with forward. With three
        // variants, the towers stand 50 m ahead at 0, 55 and 110 m to the right, each on the
        // ground height.
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 start = player.transform.position + forward * 50f;
        var lines = new List<string>();
        for (int i = 0; i < towers.Count; i++)
        {
            ZoneSystem.ZoneLocation tower = towers[i];
            Vector3 at = start + right * (i * 55f);
            at.y = zones.GetGroundHeight(at);
            try
            {
                // The prefab is loaded synchronously first, and each tower gets its own seed, 777
                // plus its index. A spawn that fails writes no line.
                tower.m_prefab.Load();
                spawn.Invoke(zones, new object[] { tower, 777 + i, at, Quaternion.identity, mode, new List<GameObject>(), false });
                lines.Add(string.Format(Inv, "{0};{1:F3};{2:F3};{3:F3}", tower.m_prefabName, at.x, at.y, at.z));
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogWarning($"{tower.m_prefabName}: spawn failed: {(e.InnerException ?? e).Message}");
            }
        }

        // Overwrites any earlier layout, one "name;x;y;z" line per spawned tower.
        File.WriteAllLines(LayoutFile, lines);

        return $"{lines.Count} guard towers in a row ahead of you, left to right: " +
               string.Join(", ", lines.Select(s => s.Split(';')[0])) +
               ". Build a waymark in each (hammer, Misc; [Dev] WaymarkDesign on), then skid_waymark_save.";
    }

    /// <summary>Saves the waymarks built around each tower of the layout, relative to the tower, as the design.</summary>
    internal static string SaveLayout()
    {
        if (!File.Exists(LayoutFile))
        {
            return "No layout yet: run skid_waymark_layout first.";
        }

        Waymark[] waymarks = UnityEngine.Object.FindObjectsByType<Waymark>(FindObjectsSortMode.None);
        var lines = new List<string> { "# tower;x;y;z;yaw - a waymark's spot in the guard tower's own frame (skid_waymark_save)" };
        var counts = new List<string>();
        foreach (string row in File.ReadAllLines(LayoutFile))
        {
            string[] f = row.Split(';');
            if (f.Length < 4)
            {
                continue;
            }

            var origin = new Vector3(float.Parse(f[1], Inv), float.Parse(f[2], Inv), float.Parse(f[3], Inv));
            // A waymark within 27 m horizontally of a tower counts for it; that is less than half
            // the 55 m spacing, so no waymark is claimed by two towers.
            List<Waymark> near = waymarks
                .Where(w => Vector2.Distance(new Vector2(w.transform.position.x, w.transform.position.z), new Vector2(origin.x, origin.z)) < 27f)
                .ToList();
            foreach (Waymark m in near)
            {
                // A plain world difference and a world yaw. This matches Tick's rot * Local only
                // because SpawnLayout spawned every tower with identity rotation.
                Vector3 local = m.transform.position - origin;
                lines.Add(string.Format(Inv, "{0};{1:F3};{2:F3};{3:F3};{4:F1}", f[0], local.x, local.y, local.z, m.transform.eulerAngles.y));
            }

            counts.Add($"{f[0]} {near.Count}");
        }

        // The header line starts with "#", so the design reader skips it; the count below
        // subtracts it.
        File.WriteAllLines(DesignFile, lines);
        ReloadDesign();

        return $"Saved {lines.Count - 1} waymarks to {DesignFile}: " + string.Join(", ", counts);
    }

    /// <summary>
    /// Clears the per-world state. Setting _scanned to false keeps Tick idle until ScanExisting
    /// runs again. The model and the prefab are kept.
    /// </summary>
    internal static void ResetSession()
    {
        Placed.Clear();
        Done.Clear();
        NearSince.Clear();
        ProxyZdos.Clear();
        _outposts = null;
        _scanned = false;
        _design = null;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly AccessTools.FieldRef<ObjectDB, List<Piece>> BuildPiecesCache =
        AccessTools.FieldRefAccess<ObjectDB, List<Piece>>("m_buildPieces");

    /// <summary>Where waymarks stand in this world, the outpost zones already settled, and since when
    /// a player has been near an outpost whose waymark is not placed yet.</summary>
    private static readonly List<Vector3> Placed = new();
    /// <summary>
    /// Zones settled for the session: placed, skipped by design or roll, or already holding a
    /// waymark. Tick never looks at them again.
    /// </summary>
    private static readonly HashSet<Vector2s> Done = new();
    /// <summary>
    /// When a proxy was first matched in each zone. An entry is dropped in any tick where that
    /// proxy isn't matched, which restarts its wait.
    /// </summary>
    private static readonly Dictionary<Vector2s, float> NearSince = new();
    /// <summary>
    /// Starts far in the past, so the first warning isn't held back.
    /// </summary>
    private static float _lastWarn = -100f;

    /// <summary>Position and rotation of every outpost's location proxy known to the dedicated server, by zone.</summary>
    private static readonly Dictionary<Vector2s, (Vector3 pos, Quaternion rot)> ProxyZdos = new();

    /// <summary>Dedicated server only: every fifteen seconds, collects the location proxies standing
    /// in outpost zones.</summary>
    internal static IEnumerator ProxyScan()
    {
        // Ends at once unless this is a dedicated server. The loop runs only while the same ZNet
        // session lasts.
        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
        {
            yield break;
        }

        GameObject proxyPrefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_locationProxyPrefab : null;
        if (proxyPrefab == null)
        {
            yield break;
        }

        string name = proxyPrefab.name;
        ZNet session = ZNet.instance;
        while (ZNet.instance == session && ZDOMan.instance != null)
        {
            // The outpost zones are recomputed each round, so locations that appeared since the
            // last round are included.
            var outposts = new HashSet<Vector2s>(ZoneSystem.instance.GetLocationList().Where(IsOutpost)
                .Select(l => ZoneSystem.GetZone(l.m_position)));
            var found = new List<ZDO>();
            int index = 0;
            // Collects the proxy ZDOs in chunks, yielding a frame between chunks.
            while (ZDOMan.instance != null && // gone at server shutdown
                   !ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index))
            {
                yield return null;
            }

            foreach (ZDO z in found)
            {
                Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
                if (outposts.Contains(zone))
                {
                    // Keeps the latest position and rotation per outpost zone. Entries stay until
                    // ResetSession, even if the proxy goes away.
                    ProxyZdos[zone] = (z.GetPosition(), z.GetRotation());
                }
            }

            yield return new WaitForSeconds(15f);
        }
    }

    /// <summary>Once per session, the waymarks already in the world, so none is placed twice.</summary>
    internal static IEnumerator ScanExisting()
    {
        var found = new List<ZDO>();
        int index = 0;
        // If ZDOMan disappears mid-scan, the loop ends early and _scanned is still set with what
        // was found.
        while (ZDOMan.instance != null && // gone at server shutdown
               !ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, found, ref index))
        {
            yield return null;
        }

        Placed.AddRange(found.Select(z => z.GetPosition()));
        _scanned = true;
        SkidbladnirPlugin.Log.LogInfo($"{Placed.Count} dvergr waymarks in this world so far");
    }

    private static bool _scanned;
    private static List<ZoneSystem.LocationInstance> _outposts;

    /// <summary>An outpost is a Mistlands guard tower location.</summary>
    internal static bool IsOutpost(ZoneSystem.LocationInstance l) =>
        l.m_location != null && l.m_location.m_prefabName != null &&
        l.m_location.m_prefabName.StartsWith("Mistlands_GuardTower", StringComparison.OrdinalIgnoreCase);

    /// <summary>A number in [0, 1) that depends only on the world seed and the position.</summary>
    internal static float Roll(Vector3 at)
    {
        // The seed falls back to 0 when there is no world generator.
        int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        unchecked
        {
            // The position is rounded to whole metres, so the same outpost always gets the same
            // value for a given seed.
            int h = seed * unchecked((int)0x9E3779B1) ^ Mathf.RoundToInt(at.x) * 73856093 ^ Mathf.RoundToInt(at.z) * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0x5bd1e995);
            // The low 24 bits are divided by 2^24, so the result lies in [0, 1); for example, bits
            // 0x800000 give 0.5.
            return (float)((uint)((h ^ (int)((uint)h >> 15)) & 0x00ffffff)) / 16777216f;
        }
    }

    /// <summary>Places a waymark in an outpost once its location proxy has stood near a player for six
    /// seconds, if the design has a spot for that tower, the roll allows it and none is there yet.</summary>
    internal static void Tick(List<Vector3> watchers)
    {
        // Waits for ScanExisting, the prefab, the Waymarks setting and a finished model.
        if (!_scanned || _prefab == null || !SkidbladnirPlugin.Waymarks.Value || !HasModel)
        {
            return;
        }

        Dictionary<string, List<Spot>> design = Design;
        if (design.Count == 0)
        {
            return;
        }

        ZoneSystem zones = ZoneSystem.instance;
        // Cached until ResetSession. In here, a later outpost in the same zone replaces an earlier
        // one.
        _outposts ??= zones.GetLocationList().Where(IsOutpost).ToList();
        Dictionary<Vector2s, ZoneSystem.LocationInstance> here = new();
        foreach (ZoneSystem.LocationInstance l in _outposts)
        {
            here[ZoneSystem.GetZone(l.m_position)] = l;
        }

        // Proxies come from the loaded scene and, on a dedicated server, from the scanned ZDOs.
        HashSet<Vector2s> loaded = new();
        var targets = new List<(Vector3 pos, Quaternion rot)>();
        // The scene search runs only when some unsettled outpost is within 120 m of a watcher.
        // Scanned proxies on a dedicated server are taken within 90 m instead.
        if (_outposts.Any(l => !Done.Contains(ZoneSystem.GetZone(l.m_position)) &&
                               watchers.Any(w => Vector2.Distance(new Vector2(w.x, w.z), new Vector2(l.m_position.x, l.m_position.z)) < 120f)))
        {
            foreach (LocationProxy p in UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None))
            {
                if (p != null)
                {
                    targets.Add((p.transform.position, p.transform.rotation));
                }
            }
        }

        foreach (KeyValuePair<Vector2s, (Vector3 pos, Quaternion rot)> kv in ProxyZdos)
        {
            if (watchers.Any(w => Vector2.Distance(new Vector2(w.x, w.z), new Vector2(kv.Value.pos.x, kv.Value.pos.z)) < 90f))
            {
                targets.Add(kv.Value);
            }
        }

        foreach ((Vector3 pos, Quaternion rot) in targets)
        {
            Vector2s zone = ZoneSystem.GetZone(pos);
            if (Done.Contains(zone) || !here.TryGetValue(zone, out ZoneSystem.LocationInstance l))
            {
                continue;
            }

            // Only the proxy standing on the outpost itself.
            Vector2 center = new Vector2(l.m_position.x, l.m_position.z);
            // Proxies from other locations in the same zone are skipped; only one within 3 m of
            // the outpost centre counts.
            if (Vector2.Distance(new Vector2(pos.x, pos.z), center) > 3f)
            {
                continue;
            }

            loaded.Add(zone);
            string tower = l.m_location.m_prefabName;
            if (!design.TryGetValue(tower, out List<Spot> spots) || spots.Count == 0)
            {
                Done.Add(zone);
                SkidbladnirPlugin.Log.LogInfo($"A {tower} loaded: no waymark spot designed for it");

                continue;
            }

            // The roll is fixed per outpost and seed. For example, with a chance of 0.25 and a
            // roll of 0.31, the outpost is settled with no waymark for the session.
            if (Roll(l.m_position) >= SkidbladnirPlugin.WaymarkChance.Value)
            {
                Done.Add(zone);
                SkidbladnirPlugin.Log.LogInfo($"A {tower} loaded: no waymark in this one");

                continue;
            }

            // A waymark within 30 m, whether found by ScanExisting or placed earlier, settles the
            // zone.
            if (Placed.Any(p => Vector2.Distance(new Vector2(p.x, p.z), center) < 30f))
            {
                Done.Add(zone);
                SkidbladnirPlugin.Log.LogInfo($"A {tower} loaded: its waymark is already there");

                continue;
            }

            // Wait a few seconds before placing anything.
            if (!NearSince.TryGetValue(zone, out float seen))
            {
                // The first match only starts the timer; a later tick at least six seconds on does
                // the placing.
                NearSince[zone] = Time.time;
            }
            else if (Time.time - seen >= 6f)
            {
                // A second roll, taken 17 m off on each axis, picks the spot, clamped to the last
                // index. For example, with 3 spots and a roll of 0.7, index 2 is used.
                Spot spot = spots[Mathf.Min(spots.Count - 1, (int)(Roll(l.m_position + Vector3.one * 17f) * spots.Count))];
                // The spot is turned by the proxy's rotation, and its yaw is added to that
                // rotation.
                Vector3 at = pos + rot * spot.Local;
                UnityEngine.Object.Instantiate(_prefab, at, rot * Quaternion.Euler(0f, spot.Yaw, 0f));
                Placed.Add(at);
                Done.Add(zone);
                SkidbladnirPlugin.Log.LogInfo($"A dvergr waymark was set in the {tower}");
            }
        }

        // Zones whose proxy wasn't matched this tick lose their timer, so the six seconds have to
        // pass again.
        foreach (Vector2s z in NearSince.Keys.Where(z => !loaded.Contains(z)).ToList())
        {
            NearSince.Remove(z);
        }

        // At most one warning every 30 s, for the first unsettled outpost with a watcher within 30
        // m whose proxy wasn't matched.
        if ((Time.time - _lastWarn) > 30f)
        {
            foreach (ZoneSystem.LocationInstance l in _outposts)
            {
                Vector2s zone = ZoneSystem.GetZone(l.m_position);
                if (Done.Contains(zone) || loaded.Contains(zone) ||
                    !watchers.Any(w => Vector2.Distance(new Vector2(w.x, w.z), new Vector2(l.m_position.x, l.m_position.z)) < 30f))
                {
                    continue;
                }

                _lastWarn = Time.time;
                SkidbladnirPlugin.Log.LogWarning(
                    $"A player is in a {l.m_location.m_prefabName}, but its location proxy isn't known yet ({targets.Count} near players, {ProxyZdos.Count} saved)");

                break;
            }
        }
    }

    /// <summary>
    /// Runs after other patches on each ZNetScene. The prefab is created once and registered with
    /// every new scene, and the hammer is updated; the settings hook is added only once.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetSceneAwake
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                if (_prefab == null)
                {
                    _prefab = Create(__instance);
                }

                Prefabs.Register(__instance, _prefab);
                UpdateHammer(ObjectDB.instance);
                if (!_hooked)
                {
                    _hooked = true;
                    SkidbladnirPlugin.WaymarkDesign.SettingChanged += (_, _) => UpdateHammer(ObjectDB.instance);
                }
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogError($"Registering the waymark failed: {e}");
            }
        }
    }

    /// <summary>While design mode is on, wards let everyone through.</summary>
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
    private static class WardsLetDesignersIn
    {
        /// <summary>
        /// Skips the original check and grants access while design mode is on; otherwise the
        /// original check runs unchanged.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!SkidbladnirPlugin.WaymarkDesign.Value)
            {
                return true;
            }

            __result = true;

            return false;
        }
    }

    /// <summary>
    /// Covers an ObjectDB that wakes after the prefab exists; if it wakes first, UpdateHammer
    /// returns and the ZNetScene postfix adds the piece instead.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDBAwake
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ObjectDB __instance)
        {
            UpdateHammer(__instance);
        }
    }
}
