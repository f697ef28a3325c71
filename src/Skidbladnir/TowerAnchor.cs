/*
 * Keeps one tower's quest progress on its network object's ZDO and runs that tower's upkeep. Awake
 * registers the delivery RPC and adds the anchor to Instances. Each frame, every client shows or
 * hides the tower's geometry and boarding piece. The owner then runs its upkeep once a second: it
 * builds the tower once the ground is loaded (facing, seating, clearing, residents) and clears
 * again after a reload. The server relinks or respawns Ivaldi and the zeppelin. The quest is
 * marked done once the zeppelin's two gjall flags are set, and elder gjalls may be rolled. Seat,
 * MoveBy and Align move or turn the tower and carry the moored zeppelin and Ivaldi with it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Skidbladnir.SkidbladnirPlugin;
using static Skidbladnir.TowerPrefab;

namespace Skidbladnir;

/// <summary>Ivaldi's tower's cornerstone: its ZDO holds the quest's progress (the hull's delivered bill,
/// the hooks, the toxin) and its upkeep seats and clears the site, keeps Ivaldi and the zeppelin around
/// and sends elder gjalls.</summary>
internal class TowerAnchor : MonoBehaviour
{
    /// <summary>
    /// Never less than one, so a hook amount configured as 0 or negative still needs one hook.
    /// </summary>
    public static int HooksNeeded => Mathf.Max(1, HookAmount.Value);
    /// <summary>
    /// Live anchors: an anchor joins only in Awake and only when it has a ZDO, and leaves in
    /// OnDestroy. Nearest and ForResident search only this list.
    /// </summary>
    internal static readonly List<TowerAnchor> Instances = [];

    /// <summary>
    /// KeyHullItem is a prefix completed by the bill index, so "skid_hull_2" counts the third hull
    /// item delivered.
    /// </summary>
    public const string KeyBuilt = "skid_built", KeyZeppelin = "skid_zep", KeyIvaldi = "skid_ivaldi", KeyHooks = "skid_hooks", KeyToxin = "skid_toxin",
        KeySite = "skid_site", KeyTower = "skid_tower", KeyHull = "skid_hull", KeyHullItem = "skid_hull_", KeyDone = "skid_done", RecipeKey = "skid_zeppelin_recipe";
    /// <summary>
    /// Registered in Awake with two int arguments, the delivery kind and the amount.
    /// </summary>
    private const string RpcDeliver = "skid_deliver";

    /// <summary>
    /// Reflection into ZNetScene's map from ZDO to live view, so ClearFootprint can walk every
    /// instantiated object.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    /// <summary>
    /// Reflection into ZDOMan's map of all ZDOs by id, so Relink also finds residents that have no
    /// live instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    private ZNetView _nview;
    /// <summary>
    /// Counts down to the next owner upkeep, which runs once a second.
    /// </summary>
    private float _tick;
    /// <summary>
    /// Counts down independently of _tick and is reset to ElderInterval after each elder roll.
    /// </summary>
    private float _elderTimer;
    /// <summary>
    /// Time of Awake; building and the post-reload clear both wait 4 seconds past it.
    /// </summary>
    private float _spawnTime;

    /// <summary>How far out along the door axis the ramp meets the land.</summary>
    public float RampEnd { get; private set; } = 23f;

    /// <summary>
    /// Delivery kinds from 100 up name hull bill entries, so kind 102 is bill index 2; this keeps
    /// them apart from DeliveryKind's 0 and 1.
    /// </summary>
    public const int HullKind = 100;

    public const string KeyUnlocked = "skid_unlocked";
    /// <summary>
    /// Paces the visibility check to every half second; it runs on every client, not only the
    /// owner.
    /// </summary>
    private float _lookTick;

    /// <summary>How thoroughly this tower's footprint was cleared: 0 = never, 1 = at build, 2 = again
    /// after a reload.</summary>
    public const string KeyClears = "skid_clears";

    /// <summary>
    /// False while ZoneSystem isn't up, so callers that set the key treat that case as locked.
    /// </summary>
    public static bool RecipeUnlocked => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(RecipeKey);

    /// <summary>
    /// Set by Build or by the post-reload clear, so the footprint is cleared at most once more per
    /// session.
    /// </summary>
    private bool _recleared;

    public bool Done => Zdo?.GetBool(KeyDone) ?? false;

    /// <summary>
    /// Session-only flags, each guarding a one-time action: the retroactive recipe unlock, the
    /// squaring check and the first zeppelin search.
    /// </summary>
    private bool _recipeHealed;
    private bool _alignChecked;
    private bool _zepSearched;

    public int Hooks => Zdo?.GetInt(KeyHooks) ?? 0;
    public bool Toxin => Zdo?.GetBool(KeyToxin) ?? false;
    public bool Built => Zdo?.GetBool(KeyBuilt) ?? false;
    /// <summary>
    /// Needs both the full hook count and the toxin; either alone leaves the tower at stage 2 or 1.
    /// </summary>
    public bool Armed => Hooks >= HooksNeeded && Toxin;

    // ------------- lifecycle

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // Without a view or ZDO the anchor registers no RPC and never enters Instances.
        if (_nview == null || _nview.GetZDO() == null) return;
        _nview.Register<int, int>(RpcDeliver, RPC_Deliver);
        _spawnTime = Time.time;
        // The first elder roll comes after half an interval, not a full one.
        _elderTimer = ElderInterval.Value * 0.5f;
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    // ------------- geometry

    public Vector3 World(Vector3 local) => transform.TransformPoint(local);

    /// <summary>
    /// Linear scan over Instances: a tower counts only when it is strictly nearer than within, and
    /// on equal distances the first one found is kept. Returns null when none qualifies.
    /// </summary>
    public static TowerAnchor Nearest(Vector3 p, float within = 120f)
    {
        TowerAnchor best = null; float bestD = within;
        foreach (TowerAnchor t in Instances)
        {
            float d = Vector3.Distance(t.transform.position, p);
            if (d < bestD) { bestD = d; best = t; }
        }
        return best;
    }

    // ------------- zdo accessors

    public ZDO Zdo { get { return (_nview != null && _nview.IsValid()) ? _nview.GetZDO() : null; } }

    /// <summary>
    /// Resolves the component only when the zeppelin is instantiated on this client; unlike
    /// ZeppelinZdo, this is null for a zeppelin whose ZDO exists but isn't loaded here.
    /// </summary>
    public ZeppelinFlight Zeppelin
    {
        get
        {
            var z = Zdo;
            if (z == null) return null;
            ZDOID id = z.GetZDOID(KeyZeppelin);
            if (id.IsNone()) return null;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return go != null ? go.GetComponent<ZeppelinFlight>() : null;
        }
    }

    /// <summary>
    /// Reads both gjall flags from the zeppelin's ZDO, so it works even when the zeppelin isn't
    /// loaded locally.
    /// </summary>
    public bool ZeppelinOperational => Zdo is { } z && ZDOMan.instance is { } zm && zm.GetZDO(z.GetZDOID(KeyZeppelin)) is { } zep && zep.GetBool("skid_gjall_p") && zep.GetBool("skid_gjall_s");

    /// <summary>
    /// The zeppelin's flags are checked before the tower's own: both gjalls give 5, one gives 4.
    /// Otherwise a missing hull gives 0, hull plus hooks plus toxin gives 3, and hull plus full
    /// hooks without toxin gives 2. The hull alone gives 1.
    /// </summary>
    public int Stage
        => ZeppelinOperational ? 5
           : ZeppelinZdo is { } z && (z.GetBool("skid_gjall_p") || z.GetBool("skid_gjall_s")) ? 4
           : !HullDone ? 0 : Armed ? 3 : Hooks >= HooksNeeded ? 2 : 1;

    public bool HullDone => Zdo?.GetBool(KeyHull) ?? false;
    public int HullHave(int i) => Zdo?.GetInt(KeyHullItem + i) ?? 0;

    /// <summary>
    /// Looks the zeppelin up by the stored id in ZDOMan, whether or not it is instantiated on this
    /// client.
    /// </summary>
    public ZDO ZeppelinZdo => Zdo != null && ZDOMan.instance is { } m ? m.GetZDO(Zdo.GetZDOID(KeyZeppelin)) : null;

    /// <summary>The tower that owns a resident (by its id on the resident's ZDO); nearest only for a
    /// ZDO built before KeyTower existed.</summary>
    public static TowerAnchor ForResident(ZDO resident, Vector3 near)
    {
        if (resident != null)
        {
            ZDOID id = resident.GetZDOID(KeyTower);
            // Matches the resident's stored tower id against each live anchor's uid; a null
            // resident or an unmatched id falls through to the nearest tower within 80 m.
            var byId = Instances.FirstOrDefault(t => t.Zdo != null && t.Zdo.m_uid == id);
            if (byId != null) return byId;
        }
        return Nearest(near, 80f);
    }

    public static Vector3 MoorLocal
    {
        get
        {
            // Places the hull's bottom at 41.1 m above the tower's origin: HullCenter.y 3 and
            // HullExtents.y 2 put the bottom at 1, so MoorLocal.y is 40.1. Without the prefab, the
            // bottom is taken as -2, giving 43.1.
            ZeppelinFlight fl = ZeppelinPrefab.Prefab != null ? ZeppelinPrefab.Prefab.GetComponent<ZeppelinFlight>() : null;
            float bottom = fl != null ? fl.HullCenter.y - fl.HullExtents.y : -2f;
            return new Vector3(0f, 41.1f - bottom, 0f);   // DeckLocal.y - MoorLocal.y == HullExtents.y exactly
        }
    }

    // ------------- deliveries

    public void Deliver(int kind, int amount)
    {
        // Does nothing on an invalid view; the RPC's handler applies the delivery only on the
        // owner.
        if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcDeliver, kind, amount);
    }

    private void RPC_Deliver(long sender, int kind, int amount)
    {
        // Every receiver except the owner ignores the call, so only one peer writes the counts.
        if (!_nview.IsOwner()) return;
        ZDO z = _nview.GetZDO();
        if (kind == (int)DeliveryKind.Hooks)
        {
            // Negative amounts add nothing and the total is capped: with 2 of 3 hooks, delivering
            // 5 leaves 3.
            z.Set(KeyHooks, Mathf.Min(HooksNeeded, z.GetInt(KeyHooks) + Mathf.Max(0, amount)));
        }
        else if (kind == (int)DeliveryKind.Toxin)
        {
            // The toxin is a flag, so the amount plays no part.
            z.Set(KeyToxin, true);
        }
        else if (kind >= HullKind)
        {
            var bill = Items.Hull;
            int i = kind - HullKind;
            // An index beyond the bill writes nothing; otherwise each item is capped at its bill
            // amount, so an overdelivery of 30 against a need of 20 stores 20.
            if (i < bill.Count) z.Set(KeyHullItem + i, Mathf.Min(bill[i].Amount, z.GetInt(KeyHullItem + i) + Mathf.Max(0, amount)));
            // Checks every bill entry against its amount. The hull flag is set only once, and a
            // zeppelin is spawned only if none is linked yet.
            if (!z.GetBool(KeyHull) && bill.Select((n, k) => z.GetInt(KeyHullItem + k) >= n.Amount).All(b => b))
            {
                z.Set(KeyHull, true);
                if (ZeppelinZdo == null) SpawnZeppelin(z);
                Log.LogInfo("Ivaldi built the hull: the zeppelin is moored on the deck");
            }
        }
        // Logged for every kind, including ones that changed nothing.
        Log.LogInfo($"Ivaldi received {amount} of delivery {kind}: hull {z.GetBool(KeyHull)}, hooks {z.GetInt(KeyHooks)}/{HooksNeeded}, toxin {z.GetBool(KeyToxin)}");
    }

    // ------------- dev: set the build's stage

    internal void SetStage(int stage)
    {
        ZDO z = _nview.GetZDO();
        // Ownership is claimed so the writes below land on the owner's copy of the ZDO.
        _nview.ClaimOwnership();
        var bill = Items.Hull;
        // Writes every field to match the stage: stage 2 gives the full hull bill, full hooks and
        // no toxin. Done is cleared so upkeep recomputes it.
        for (int i = 0; i < bill.Count; i++) z.Set(KeyHullItem + i, stage >= 1 ? bill[i].Amount : 0);
        z.Set(KeyHull, stage >= 1);
        z.Set(KeyHooks, stage >= 2 ? HooksNeeded : 0);
        z.Set(KeyToxin, stage >= 3);
        z.Set(KeyDone, false);
        ZDO zep = ZeppelinZdo;
        if (stage == 0)
        {
            // Only a moored zeppelin is removed: through its live instance when it is loaded here,
            // otherwise by taking ownership and destroying its ZDO directly.
            if (zep != null && zep.GetVec3("skid_moor_pos", Vector3.zero) != Vector3.zero)
            {
                GameObject zgo = ZNetScene.instance.FindInstance(zep.m_uid);
                if (zgo != null) { zgo.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(zgo); }
                else { zep.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zep); }
            }
            // Unlinks the zeppelin so Stage reads 0 and EnsureResidents won't count it.
            z.Set(KeyZeppelin, ZDOID.None);
            return;
        }
        // Every stage from 1 up needs a zeppelin, so one is spawned if none is linked; if that
        // fails, the gjall flags are left alone.
        if (zep == null) { SpawnZeppelin(z); zep = ZeppelinZdo; }
        if (zep == null) return;
        GameObject go = ZNetScene.instance.FindInstance(zep.m_uid);
        if (go != null) go.GetComponent<ZNetView>().ClaimOwnership();
        // Stage 4 sets only the port flag and stage 5 both, matching how Stage reads them back.
        zep.Set("skid_gjall_p", stage >= 4);
        zep.Set("skid_gjall_s", stage >= 5);
    }

    // ------------- per-tick

    private void Update()
    {
        if (_nview == null || !_nview.IsValid()) return;

        _lookTick -= Time.deltaTime;
        if (_lookTick <= 0f)
        {
            // The visibility work below runs on every client, so each client's view follows the
            // shared ZDO.
            _lookTick = 0.5f;
            // The tower's own geometry shows only while it isn't unlocked.
            Transform geometry = transform.Find("Geometry");
            bool locked = !_nview.GetZDO().GetBool(KeyUnlocked);
            // SetActive is called only when the state differs from the wanted one.
            if (geometry != null && geometry.gameObject.activeSelf != locked) geometry.gameObject.SetActive(locked);
            // The boarding piece is on only while there is a zeppelin.
            Transform board = transform.Find("Boarding");
            bool moored = ZeppelinZdo != null;
            if (board != null && board.gameObject.activeSelf != moored) board.gameObject.SetActive(moored);
        }

        // From here on only the owner acts, since everything below writes the shared ZDO or spawns
        // objects.
        if (!_nview.IsOwner()) return;

        // Square older towers to the world once per session.
        if (!_alignChecked && ZNet.instance != null && ZNet.instance.IsServer())
        {
            _alignChecked = true;
            // Squares only on the server, once per session, and only when the yaw isn't already a
            // multiple of 90, the tower isn't unlocked and no blueprint config file exists.
            if (!Square && !_nview.GetZDO().GetBool(KeyUnlocked) && !File.Exists(Blueprint.ConfigFile))
            {
                AlignResult ar = Align(false);
                Log.LogInfo($"Tower squared to the world: yaw {ar.OldYaw:F1} -> {ar.NewYaw:F0}");
            }
        }
        // Both timers count down every frame, but the upkeep below runs only when _tick expires,
        // once a second.
        _tick -= Time.deltaTime;
        _elderTimer -= Time.deltaTime;
        if (_tick > 0f) return;
        _tick = 1f;

        try
        {
            if (!Built)
            {
                // Building waits at least 4 seconds after spawn and for every footprint zone to be
                // loaded, and is retried each second until then.
                if (Time.time - _spawnTime > 4f && FootprintLoaded()) Build();
                return;
            }
            // Clear the footprint once more after a reload, when it has streamed in.
            if (!_recleared && _nview.GetZDO().GetInt(KeyClears) < 2 && Time.time - _spawnTime > 4f && FootprintLoaded())
            {
                _recleared = true;
                _nview.GetZDO().Set(KeyClears, 2);
                Log.LogInfo($"Tower zone reloaded: cleared again ({ClearFootprint()})");
            }

            // Residents are checked only on the server.
            if (ZNet.instance != null && ZNet.instance.IsServer()) EnsureResidents();
            // Done, once set, stops Complete from running again.
            if (!Done && ZeppelinOperational) Complete();
            else if (Done && !RecipeUnlocked && !_recipeHealed)
            {
                // A world that completed the quest before the key existed: unlock the recipe retroactively.
                _recipeHealed = true;
                ZoneSystem.instance.SetGlobalKey(RecipeKey);
                Log.LogInfo("The quest was already complete: the ship recipe is unlocked for the world");
            }

            if (_elderTimer <= 0f)
            {
                _elderTimer = ElderInterval.Value;
                // An elder is rolled only from stage 3 on, only before the zeppelin is
                // operational, and only while fewer than ElderMax are within 400 m. With
                // ElderChance 0.25, about one roll in four spawns one.
                if (Stage >= 3 && !ZeppelinOperational && EldersNearby() < ElderMax.Value && UnityEngine.Random.value < ElderChance.Value)
                    SpawnElder();
            }
        }
        catch (Exception e) { Log.LogError($"Tower upkeep failed: {e}"); }
    }

    private void Complete()
    {
        // Marks the quest done and unlocks the recipe as a world-wide global key, so it holds for
        // every player.
        _nview.GetZDO().Set(KeyDone, true);
        if (!RecipeUnlocked) ZoneSystem.instance.SetGlobalKey(RecipeKey);
        Log.LogInfo("The quest is complete: Skidbladnir flies, and the ship recipe is unlocked for the world");
    }

    /// <summary>Ivaldi's tower proper: face it, seat it, clear the footprint, place the residents.</summary>
    private void Build()
    {
        // Facing must come before seating, since Seat samples the ground under the already rotated
        // footprint.
        if (!_nview.GetZDO().GetBool(KeyUnlocked)) FaceDownhill();   // once per tower: towers already standing keep their look
        TowerAnchor.SeatResult sr = Seat(true);
        int cleared = ClearFootprint();
        ZDO z = _nview.GetZDO();
        // KeyClears 1 records the build-time clear, so the next session's upkeep clears once more.
        z.Set(KeyClears, 1);
        _recleared = true;
        // A zeppelin is spawned at build only if the hull was already delivered.
        if (z.GetBool(KeyHull)) SpawnZeppelin(z);
        SpawnIvaldi(z);
        // Built is written last; until it is set, upkeep calls Build again each second.
        z.Set(KeyBuilt, true);
        Log.LogInfo($"Ivaldi's tower is ready at {transform.position}: {sr}; {cleared} trees and rocks cleared, Ivaldi on the deck");
    }

    /// <summary>Of the four square yaws, the one with the least height spread under the footprint and
    /// the least relief along the door's approach.</summary>
    private void FaceDownhill()
    {
        ZoneSystem zs = ZoneSystem.instance;
        Quaternion start = transform.rotation;
        float bestScore = float.MaxValue;
        float bestYaw = transform.eulerAngles.y;
        var report = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            // Starts from the nearest square yaw and adds quarter turns: at 97° it tries 90, 180,
            // 270 and 360.
            transform.rotation = Quaternion.Euler(0f, Mathf.Round(start.eulerAngles.y / 90f) * 90f + i * 90f, 0f);
            var heights = Footprint(false).Select(p => zs.GetGroundHeight(World(p))).OrderBy(v => v).ToList();
            // Median of all footprint sample heights, used as the reference level for the door's
            // relief.
            float median = heights[heights.Count / 2];
            float door = 0f;
            // Samples the door's approach at 10, 14, 18 and 22 m from the turret and keeps the
            // largest deviation from the median.
            for (float m = 10f; m <= 22f; m += 4f)
                door = Mathf.Max(door, Mathf.Abs(zs.GetGroundHeight(World(TurretCentre + DoorDir * m)) - median));
            float spread = heights[heights.Count - 1] - heights[0];
            // Door relief weighs double: spread 6 with door 2 scores 10 and beats spread 4 with
            // door 4, which scores 12.
            float score = spread + 2f * door;
            report.Add($"{transform.eulerAngles.y:F0}°: spread {spread:F1}, door {door:F1}");
            // Strictly less, so on a tie the earlier yaw is kept.
            if (score < bestScore) { bestScore = score; bestYaw = transform.eulerAngles.y; }
        }
        transform.rotation = Quaternion.Euler(0f, bestYaw, 0f);
        // Written to the ZDO so other peers see the new facing.
        _nview.GetZDO().SetRotation(transform.rotation);
        Log.LogInfo($"Tower faces {bestYaw:F0}° ({string.Join("; ", report)})");
    }

    /// <summary>Sample points under the tower (local): the core disk and the turret's; without
    /// <paramref name="core"/> also the yard and the door's approach.</summary>
    internal static List<Vector3> Footprint(bool core)
    {
        var pts = new List<Vector3>();
        for (float x = -13f; x <= 13f; x += 2f)
            for (float z = -13f; z <= 13f; z += 2f)
                if (x * x + z * z <= 182.25f) pts.Add(new Vector3(x, 0f, z));
        Vector3 tc = TurretCentre;
        for (float x = -7f; x <= 7f; x += 1.75f)
            for (float z = -7f; z <= 7f; z += 1.75f)
                if (x * x + z * z <= 49f) pts.Add(tc + new Vector3(x, 0f, z));
        // The core is the two disks only; Seat takes its median from this set.
        if (core) return pts;
        // Adds the yard, a rectangle from x -21 to -9 and z -5 to 11.
        for (float x = -21f; x <= -9f; x += 2f)
            for (float z = -5f; z <= 11f; z += 2f)
                pts.Add(new Vector3(x, 0f, z));
        // Adds the approach: three lanes 2 m apart sideways, sampled from 6 to 12 m out along the
        // door.
        Vector3 side = Vector3.Cross(Vector3.up, DoorDir);
        for (float d = 6f; d <= 12f; d += 2f)
            foreach (float s in new[] { -2f, 0f, 2f })
                pts.Add(tc + DoorDir * d + side * s);
        return pts;
    }

    private bool FootprintLoaded()
    {
        // True only when every sample point's zone is loaded; FaceDownhill and Seat read ground
        // heights at these same points.
        return ZoneSystem.instance != null && Footprint(false).All(p => ZoneSystem.instance.IsZoneLoaded(World(p)));
    }

    internal SeatResult Seat(bool move, string why = null)
    {
        var r = new SeatResult { OldBase = transform.position.y, Why = why };
        ZoneSystem zs = ZoneSystem.instance;
        var samples = Footprint(false).Select(p => zs.GetGroundHeight(World(p))).ToList();
        var floors = Footprint(true).Select(p => zs.GetGroundHeight(World(p))).OrderBy(h => h).ToList();
        r.Samples = samples.Count;
        r.Min = samples.Min();
        r.Max = samples.Max();
        r.Median = floors[floors.Count / 2];
        // The base is the core's median, but no higher than the lowest sample plus 4 m minus the
        // sink depth. With min 10, max 20, median 14 and sink 1, that is min(14, 13) = 13.
        float y = Mathf.Min(r.Median, r.Min + 4f - Mathf.Max(0f, SinkDepth.Value));
        // When the spread is at most 15.6 m, the base is kept within 7.8 m of both extremes; the
        // example's spread of 10 clamps to 12.2..17.8 and keeps 13. Wider ground takes the
        // midpoint: min 10 with max 30 gives 20.
        if (r.Max - r.Min <= 15.6f) y = Mathf.Clamp(y, r.Max - 7.8f, r.Min + 7.8f);
        else y = (r.Max + r.Min) * 0.5f;
        r.NewBase = r.OldBase;
        r.Moved = move;
        // Moves only when asked to and when the change exceeds 2 cm.
        if (move && Mathf.Abs(y - r.OldBase) > 0.02f)
        {
            MoveBy(new Vector3(0f, y - r.OldBase, 0f));
            r.NewBase = y;
        }
        // Levelling always runs to the base that results, moved or not; Ops is the number of
        // planned terrain ops, not the number applied.
        r.Ops = LevelGround(r.NewBase);
        Log.LogInfo("Tower seated: " + r);
        return r;
    }

    /// <summary>/skidbladnir reseat: (re)sit the footprint on the ground and clear clutter.</summary>
    internal string Reseat()
    {
        // Refuses until the ground is loaded, because seating and clearing sample and walk that
        // ground.
        if (!FootprintLoaded()) return "The ground round the tower isn't loaded yet; come closer and try again.";
        _nview.ClaimOwnership();
        string why = null;
        bool unlocked = _nview.GetZDO().GetBool(KeyUnlocked);
        if (unlocked) why = "the tower is unlocked";
        else { int down = Blueprint.BuiltPieces(this).Count; if (down > 0) why = $"{down} of your pieces are built on or around it"; }
        // Moves the tower only when it is neither unlocked nor carrying built pieces; otherwise it
        // levels to the current base and says why. The footprint is cleared in either case.
        SeatResult r = Seat(why == null, why);
        int cleared = ClearFootprint();
        return $"Tower reseated: {r}; {cleared} rocks, trees and roots cleared (details in the log).";
    }

    internal struct SeatResult
    {
        public float Min, Max, Median, OldBase, NewBase;
        public int Samples, Ops;
        public bool Moved;
        public string Why;
        /// <summary>
        /// Appends the reason only when the tower wasn't moved, as in "(not moved: the tower is
        /// unlocked)".
        /// </summary>
        public override string ToString() => $"terrain under the footprint {Min:F2}..{Max:F2} m (median {Median:F2}, {Samples} samples), base {OldBase:F2} -> {NewBase:F2}"
                                           + (Moved ? "" : " (not moved" + (string.IsNullOrEmpty(Why) ? "" : ": " + Why) + ")") + $", {Ops} terrain ops";
    }

    private void MoveBy(Vector3 d)
    {
        _nview.ClaimOwnership();
        transform.position += d;
        // The new position is written to the ZDO so it persists and reaches other peers.
        _nview.GetZDO().SetPosition(transform.position);
        ZDO zep = ZeppelinZdo;
        // The mooring point follows the tower. The ship itself is shifted only when it is loaded
        // and within 60 m of the old point, so one flying farther off keeps its place.
        if (zep != null && zep.GetVec3("skid_moor_pos", Vector3.zero) != Vector3.zero)
        {
            Vector3 fromMoor = zep.GetVec3("skid_moor_pos", Vector3.zero);   // mooring line moves with the tower
            zep.Set("skid_moor_pos", World(MoorLocal));
            ZeppelinFlight fl = Zeppelin;
            if (fl != null && Vector3.Distance(fl.transform.position, fromMoor) < 60f)
            {
                ZNetView fnv = fl.GetComponent<ZNetView>();
                fnv.ClaimOwnership();
                Place(fnv, fl.transform.position + d, fl.transform.rotation);
            }
        }
        // Each Ivaldi that belongs to this anchor is shifted by the same offset.
        foreach (IvaldiNpc n in UnityEngine.Object.FindObjectsByType<IvaldiNpc>(FindObjectsSortMode.None))
        {
            if (n.Anchor != this) continue;
            ZNetView nv = n.GetComponent<ZNetView>();
            nv.ClaimOwnership();
            Place(nv, n.transform.position + d, n.transform.rotation);
        }
    }

    /// <summary>
    /// True while the levelling coroutine is running.
    /// </summary>
    public bool Leveling => _leveling != null;

    private Coroutine _leveling;

    private int LevelGround(float y)
    {
        // A new levelling stops the one still running, so two never write the ground at once.
        if (_leveling != null) StopCoroutine(_leveling);
        _leveling = StartCoroutine(LevelSlowly(y));
        return TerrainOps.Plan.Count;
    }

    private IEnumerator LevelSlowly(float y)
    {
        // 25 degrees in radians.
        const float RampPitch = 0.43633232f;   // 25 degrees
        Vector3 tc = TurretCentre, door = DoorDir;
        int step = 0;

        // Height of the ground above the base at distance t from the turret along the door.
        float Relief(float t) => ZoneSystem.instance.GetGroundHeight(World(tc + door * t)) - y;
        // A ramp starting 0.4 m above the base at 10 m out can climb tan 25° times the run; at t
        // 16, about 0.47 times 6, or 2.8 m of relief.
        bool MeetsLand(float t) => Mathf.Abs(Relief(t) - 0.4f) <= Mathf.Tan(RampPitch) * (t - 10f);

        // How far out the door's ramp must run to meet level-enough land.
        float end = 23f;
        float groundT = 0f;
        // Stops at the first distance from 16 to 40 m where the ramp reaches the land and the next
        // three 2 m steps each change by no more than about 0.93 m. Without a match, end stays 40
        // and groundT holds the relief there.
        for (float t = 16f; t <= 40f; t += 1f)
        {
            end = t;
            groundT = Relief(t);
            float elev = Mathf.Tan(RampPitch) * 2f;
            if (MeetsLand(t) && Mathf.Abs(Relief(t + 2f) - groundT) <= elev && Mathf.Abs(Relief(t + 4f) - Relief(t + 2f)) <= elev && Mathf.Abs(Relief(t + 6f) - Relief(t + 4f)) <= elev) break;
        }
        foreach (TerrainOps.Op op in TerrainOps.Plan)
        {
            Vector3 w = World(op.Where());
            w.y = y + op.Height;
            if (TerrainOps.Apply(op, w)) step++;
            // One op a second spreads the terrain edits over time.
            yield return new WaitForSeconds(1f);
        }
        RampEnd = end;
        // Ramp steps every metre from 13 m to end: at end 20 and t 15, f is 0.5, so the step sits
        // halfway between 0.4 m and groundT.
        for (float t = 13f; t < end + 1f; t += 1f)
        {
            float f = (t - 10f) / (end - 10f);
            Vector3 w = World(tc + door * t);
            w.y = y + Mathf.Lerp(0.4f, groundT, f);
            if (TerrainOps.Apply(TerrainOps.RampStep, w)) step++;
            yield return new WaitForSeconds(1f);
        }
        // A smoothing pass every 2 m over the whole ramp, run after the ramp steps.
        for (float t = 10f; t <= end + 1f; t += 2f)
        {
            Vector3 w = World(tc + door * t);
            w.y = y;
            if (TerrainOps.Apply(TerrainOps.RampSmooth, w)) step++;
            yield return new WaitForSeconds(1f);
        }
        Log.LogInfo($"Tower ground levelled: {step} terrain ops to {y:F2} m; the door's ramp meets the land {end - 10f:F0} m out, {groundT:F1} m from the base");
        // Clearing the handle turns Leveling false.
        _leveling = null;
    }

    internal int ClearFootprint()
    {
        if (ZNetScene.instance == null) return 0;
        // The main box reaches 8 m past the turret along x and 22 m either way along z.
        float hx = TurretCentre.x + 8f, hz = 22f;
        Vector3 tc = TurretCentre, door = DoorDir;

        // A point is in the footprint when it is in the main box with x not below -23, in the yard
        // box, or on the door's approach strip.
        bool InFootprint(Vector3 l) =>
            (Mathf.Abs(l.x) <= hx && Mathf.Abs(l.z) <= hz && l.x >= -23f)
            || (l.x >= -23f && l.x <= -7f && l.z >= -7f && l.z <= 13f)
            || Approach(l - tc, door);
        // Horizontal distance only: within 14 m of the tower's centre or 8 m of the turret's.
        bool NearCore(Vector3 l) =>
            new Vector2(l.x, l.z).magnitude <= 14f || new Vector2(l.x - tc.x, l.z - tc.z).magnitude <= 8f;

        var cleared = new Dictionary<string, int>();
        int removed = 0;
        // ToList takes a snapshot, because the loop destroys objects while walking.
        foreach (ZNetView nv in SceneInstances.Invoke(ZNetScene.instance).Values.ToList())
        {
            if (nv == null || nv == _nview || !nv.IsValid()) continue;
            GameObject go = nv.gameObject;
            // Characters, pieces, ships, item drops, other towers and zeppelins are never removed.
            if (go.GetComponent<Character>() != null || go.GetComponent<Piece>() != null || go.GetComponent<Ship>() != null ||
                go.GetComponent<ItemDrop>() != null || go.GetComponent<TowerAnchor>() != null || go.GetComponent<ZeppelinFlight>() != null) continue;
            string name = Utils.GetPrefabName(go);
            string lower = name.ToLowerInvariant();
            bool destructible = go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null || go.GetComponent<Destructible>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null || go.GetComponent<Pickable>() != null;
            bool landburden = lower.Contains("rock") || lower.Contains("cliff") || lower.Contains("ygg") || lower.Contains("root") || lower.Contains("stone") || lower.Contains("boulder") || lower.Contains("giant_") || lower.Contains("stub") || lower.Contains("log");
            // Only objects with a destructible or resource component, or whose prefab name holds
            // one of the listed terrain words, are candidates.
            if (!destructible && !landburden) continue;
            if (lower.StartsWith("skid")) continue;   // the mod's own pieces
            Vector3 l = transform.InverseTransformPoint(go.transform.position);
            // The object's centre must lie within 50.5 m above the base and inside the footprint.
            bool inFoot = l.y <= 50.5f && InFootprint(l);
            // Centre outside the footprint: a large object overlapping the core is judged by its
            // bounds' nearest point to the tower's or the turret's centre.
            if (!inFoot)
            {
                Bounds bounds = Bulk(go);
                // Only bounds under 80 m wide and reaching below the base plus 8 m are tested, at
                // the height of the bounds' centre, for a closest point near either centre.
                if (bounds.size.sqrMagnitude > 0f && bounds.size.x < 80f && bounds.size.z < 80f && bounds.min.y < transform.position.y + 8f)
                    foreach (Vector3 centre in new[] { Vector3.zero, tc })
                    {
                        Vector3 w = World(centre);
                        w.y = bounds.center.y;
                        if (NearCore(transform.InverseTransformPoint(bounds.ClosestPoint(w)))) { inFoot = true; break; }
                    }
            }
            if (!inFoot) continue;
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            // Removals are tallied by prefab name for the log, largest count first.
            cleared[name] = cleared.TryGetValue(name, out int c) ? c + 1 : 1;
            removed++;
        }
        Log.LogInfo($"Tower footprint cleared: {removed}" + (removed > 0 ? " (" + string.Join(", ", cleared.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} x{kv.Value}")) + ")" : ""));
        return removed;
    }

    /// <summary>Is this point (relative to the turret) on the door's approach strip?</summary>
    private static bool Approach(Vector3 fromTurret, Vector3 door)
    {
        fromTurret.y = 0f;
        float along = Vector3.Dot(fromTurret, door);
        // Height is ignored: the strip runs 16 m out from the turret along the door and 3 m to
        // each side.
        if (along >= 0f && along <= 16f) return (fromTurret - door * along).magnitude <= 3f;
        return false;
    }

    /// <summary>The solid colliders' bounds, or the renderers' if there are none.</summary>
    private static Bounds Bulk(GameObject go)
    {
        // An object with neither solid colliders nor renderers gets zero-size bounds, which
        // ClearFootprint skips.
        Bounds b = default;
        bool any = false;
        foreach (Collider c in go.GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        if (!any)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
        }
        return b;
    }

    // ------------- residents

    private void SpawnZeppelin(ZDO tower)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Skidbladnir");
        if (prefab == null) { Log.LogError("Zeppelin prefab missing"); return; }
        Vector3 pos = World(MoorLocal);
        // The zeppelin spawns at the mooring point with the tower's rotation, and its ZDO and the
        // tower's each store the other's id.
        ZDO zep = Instantiate(prefab, pos, transform.rotation).GetComponent<ZNetView>().GetZDO();
        zep.Set("skid_moor_pos", pos);
        zep.Set("skid_moor_rot", transform.rotation.eulerAngles);
        zep.Set(KeyTower, tower.m_uid);
        tower.Set(KeyZeppelin, zep.m_uid);
    }

    private void SpawnIvaldi(ZDO tower)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Skidbladnir_Ivaldi");
        if (prefab == null) { Log.LogError("Ivaldi prefab missing"); return; }
        // Ivaldi stands at his home point, turned a quarter turn left of the tower's facing.
        ZDO ivaldi = Instantiate(prefab, World(IvaldiHome), transform.rotation * Quaternion.Euler(0f, -90f, 0f)).GetComponent<ZNetView>().GetZDO();
        ivaldi.Set(KeyTower, tower.m_uid);
        tower.Set(KeyIvaldi, ivaldi.m_uid);
    }

    private void EnsureResidents()
    {
        ZDO z = _nview.GetZDO();
        // Ivaldi is respawned only when his linked ZDO is gone and no matching orphan could be
        // relinked.
        if (ZDOMan.instance.GetZDO(z.GetZDOID(KeyIvaldi)) == null && !Relink(z, KeyIvaldi, "Skidbladnir_Ivaldi", null))
        {
            Log.LogWarning("Ivaldi was missing; he's back");
            SpawnIvaldi(z);
        }
        bool hasZep = ZDOMan.instance.GetZDO(z.GetZDOID(KeyZeppelin)) != null;
        // The zeppelin search runs every upkeep while the hull is delivered, but only once per
        // session before that.
        if (!hasZep && (z.GetBool(KeyHull) || !_zepSearched))
        {
            _zepSearched = true;
            hasZep = Relink(z, KeyZeppelin, "Skidbladnir", Progress);
        }
        // A zeppelin found without a delivered hull marks the whole bill as delivered, so the
        // later stages stay reachable.
        if (hasZep && !z.GetBool(KeyHull))
        {
            z.Set(KeyHull, true);
            var bill = Items.Hull;
            for (int i = 0; i < bill.Count; i++) z.Set(KeyHullItem + i, bill[i].Amount);
            Log.LogInfo("This tower's zeppelin predates the hull step: hull counted as delivered");
        }
        // Still no zeppelin after the search while the hull is delivered: a new one is spawned.
        if (!hasZep && z.GetBool(KeyHull))
        {
            Log.LogWarning("The zeppelin was missing; Ivaldi built another");
            SpawnZeppelin(z);
        }
    }

    /// <summary>
    /// Counts the zeppelin's gjalls, from 0 to 2.
    /// </summary>
    private static int Progress(ZDO zep) => (zep.GetBool("skid_gjall_p") ? 1 : 0) + (zep.GetBool("skid_gjall_s") ? 1 : 0);

    /// <summary>Relink a resident after a world reload: keeps the most advanced of the found ZDOs
    /// (by <paramref name="progress"/>, if given) and removes the duplicates without progress.</summary>
    private bool Relink(ZDO tower, string key, string prefab, Func<ZDO, int> progress)
    {
        int hash = prefab.GetStableHashCode();
        // Candidates share the prefab and either already name this tower or name a tower whose ZDO
        // no longer exists.
        List<ZDO> orphans = ZdosById.Invoke(ZDOMan.instance).Values.Where(o => o != null && o.GetPrefab() == hash
            && (o.GetZDOID(KeyTower) == tower.m_uid || ZDOMan.instance.GetZDO(o.GetZDOID(KeyTower)) == null)).ToList();
        // For the zeppelin, only candidates with a mooring point count.
        if (progress != null) orphans = orphans.Where(o => o.GetVec3("skid_moor_pos", Vector3.zero) != Vector3.zero).ToList();
        if (orphans.Count == 0) return false;
        // Ivaldi keeps the first found. The zeppelin keeps the one with the most gjalls;
        // OrderByDescending is stable, so ties go to the earlier one.
        ZDO keep = progress == null ? orphans[0] : orphans.OrderByDescending(progress).First();
        keep.Set(KeyTower, tower.m_uid);
        tower.Set(key, keep.m_uid);
        int removed = 0;
        foreach (ZDO o in orphans)
        {
            if (o == keep) continue;
            // A duplicate zeppelin with any gjall is left in place, not destroyed.
            if (progress != null && progress(o) > 0) continue;
            // A loaded duplicate is destroyed through the scene; an unloaded one is destroyed by
            // taking ownership of its ZDO.
            GameObject go = ZNetScene.instance.FindInstance(o.m_uid);
            if (go != null)
            {
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else
            {
                o.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(o);
            }
            removed++;
        }
        Log.LogInfo($"Relinked {prefab} to the tower after a reload ({orphans.Count} found, {removed} duplicate(s) removed)");
        return true;
    }

    // ------------- squaring to the world

    public bool Square
    {
        get
        {
            float yaw = transform.eulerAngles.y;
            // Square when the yaw lies within 0.01 degrees of a multiple of 90.
            return Mathf.Abs(yaw - Mathf.Round(yaw / 90f) * 90f) < 0.01f;
        }
    }

    internal AlignResult Align(bool all)
    {
        var r = new AlignResult { OldYaw = transform.eulerAngles.y };
        // At 358°, rounding gives 360 and % 360 gives 0, so the turn delta is +2°.
        r.NewYaw = Mathf.Round(r.OldYaw / 90f) * 90f % 360f;
        Quaternion delta = Quaternion.Euler(0f, r.NewYaw - r.OldYaw, 0f);
        Vector3 pivot = transform.position;
        var turn = new HashSet<ZNetView>();
        foreach (ZNetView nv in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            // Tower pieces are recognised by their skid_towerpiece flag and must be within 150 m.
            if (nv != null && nv.IsValid() && nv.GetZDO().GetInt("skid_towerpiece") == 1 && Vector3.Distance(nv.transform.position, pivot) < 150f)
            {
                turn.Add(nv);
                r.TowerPieces++;
            }
        }
        if (all)
        {
            // With all set, the player's built pieces turn too; the HashSet keeps any piece from
            // turning twice.
            foreach (Piece p in Blueprint.BuiltPieces(this))
                if (turn.Add(p.GetComponent<ZNetView>())) r.BuiltPieces++;
        }
        _nview.ClaimOwnership();
        // The tower turns in place about its own position, which is the pivot for everything else.
        transform.rotation = Quaternion.Euler(0f, r.NewYaw, 0f);
        _nview.GetZDO().SetRotation(transform.rotation);
        foreach (ZNetView nv in turn) Turn(nv, pivot, delta);
        ZDO zep = ZDOMan.instance.GetZDO(_nview.GetZDO().GetZDOID(KeyZeppelin));
        // The mooring point and its rotation follow the turn, and a loaded zeppelin within 60 m of
        // the old point is rotated about the pivot.
        if (zep != null && zep.GetVec3("skid_moor_pos", Vector3.zero) != Vector3.zero)
        {
            Vector3 fromMoor = zep.GetVec3("skid_moor_pos", Vector3.zero);
            zep.Set("skid_moor_pos", World(MoorLocal));
            zep.Set("skid_moor_rot", transform.rotation.eulerAngles);
            ZeppelinFlight fl = Zeppelin;
            if (fl != null && Vector3.Distance(fl.transform.position, fromMoor) < 60f) Turn(fl.GetComponent<ZNetView>(), pivot, delta);
            r.Zeppelin = 1;
        }
        foreach (IvaldiNpc n in FindObjectsByType<IvaldiNpc>(FindObjectsSortMode.None))
        {
            if (n.Anchor != this) continue;
            ZNetView nv = n.GetComponent<ZNetView>();
            nv.ClaimOwnership();
            // Ivaldi is put back at his home point rather than rotated about the pivot.
            Place(nv, World(IvaldiHome), delta * n.transform.rotation);
            r.Ivaldi++;
        }
        return r;
    }

    private static void Turn(ZNetView nv, Vector3 pivot, Quaternion delta)
    {
        if (nv == null || !nv.IsValid()) return;
        nv.ClaimOwnership();
        Place(nv, pivot + delta * (nv.transform.position - pivot), delta * nv.transform.rotation);
    }

    private static void Place(ZNetView nv, Vector3 pos, Quaternion rot)
    {
        // Sets the transform, then the rigidbody's pose and zeroes its velocity, so physics
        // doesn't carry the object on; last it writes the ZDO.
        nv.transform.SetPositionAndRotation(pos, rot);
        Rigidbody body = nv.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = pos;
            body.rotation = rot;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        nv.GetZDO().SetPosition(pos);
        nv.GetZDO().SetRotation(rot);
    }

    internal struct AlignResult
    {
        public float OldYaw, NewYaw;
        public int Zeppelin, Ivaldi, TowerPieces, BuiltPieces;
    }

    // ------------- elders

    internal int EldersNearby() => ElderGjall.Instances.Count(e => e != null && Vector3.Distance(e.transform.position, transform.position) < 400f);

    internal Character SpawnElder(Vector3? at = null)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Skidbladnir_ElderGjall");
        // Without the prefab nothing spawns and null is returned.
        if (prefab == null) return null;
        Vector3 pos;
        if (at.HasValue) pos = at.Value;
        else
        {
            // A random point on a ring 110 to 170 m out, 30 m above the ground or the water,
            // whichever is higher. Unloaded zones use the world generator's height.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float dist = UnityEngine.Random.Range(110f, 170f);
            pos = transform.position + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            float ground = ZoneSystem.instance.IsZoneLoaded(pos) ? ZoneSystem.instance.GetGroundHeight(pos) : WorldGenerator.instance.GetHeight(pos.x, pos.z);
            pos.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 30f;
        }
        GameObject go = Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Log.LogInfo($"An elder gjall appeared at {pos}");
        return go.GetComponent<Character>();
    }

    /// <summary>
    /// Stages 0 to 4 each map to a hint; stage 5 and anything else map to the flying text.
    /// </summary>
    public string StageText => Stage switch { 0 => Loc.L("$skid_hint_skin"), 1 => Loc.L("$skid_hint_teeth"), 2 => Loc.L("$skid_hint_stone"), 3 => Loc.L("$skid_hint_drifters"), 4 => Loc.L("$skid_hint_onemore"), _ => Loc.L("$skid_hint_flies") };
}

/// <summary>What Ivaldi is given beside the hull's bill, as Deliver's kind.</summary>
internal enum DeliveryKind { Hooks = 0, Toxin = 1 }
