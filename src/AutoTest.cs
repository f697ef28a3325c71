/*
 * Runs a self-driving test of the mod inside the game and writes a pass/fail report. CheckTrigger
 * reads a trigger file from the BepInEx root, turns its words into static flags, deletes the file
 * and adds this component to a host object. Start prepares a screenshot folder and starts Watchdog
 * and Run side by side. Run waits for a local player, picks one test body from the flags and steps
 * it by hand, so an exception becomes a failed check. Check and Note append to a shared line list,
 * and Finish writes the final report and quits the game. Static fields such as WalkDir, CamPos and
 * LiftOverride are set while a step runs and cleared afterwards.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Looked for in the BepInEx root. Its presence alone enables the test, and CheckTrigger
    /// deletes it, so the next launch starts normally.
    /// </summary>
    public const string TriggerFile = "skidbladnir_autotest.txt";
    /// <summary>
    /// Goes to the BepInEx root. WriteReport rewrites it whole after every check and once more on
    /// finish.
    /// </summary>
    public const string ReportFile = "SkidbladnirTest.txt";
    private const string WorldName = "SkidTest";
    private const string WorldSeed = "SkidTest1";
    private const string ProfileName = "skidtest";
    /// <summary>
    /// Seconds of real time the Watchdog allows before it fails the run and ends it. Reference and
    /// trailer renders get 2700 instead.
    /// </summary>
    private const float TimeLimit = 900f;

    /// <summary>
    /// Set by CheckTrigger only after the trigger file has been read and deleted, just before the
    /// component is added.
    /// </summary>
    internal static bool Enabled;
    /// <summary>
    /// Index into SkidWorld.Sites used by Steps. If it is out of range, the first check in Steps
    /// fails and the steps stop there.
    /// </summary>
    internal static int SiteIndex;
    internal static bool NoBlueprint;
    internal static string ShotFolder;
    internal static string TourFolder;
    internal static bool WaymarkTest;
    internal static bool LookupTest;
    internal static bool TourCatalog;
    internal static bool TourMist;
    /// <summary>
    /// While set, Tour uses it with CamRot for a fixed camera view. It is reset to null before each
    /// teleport and at the end of the tour.
    /// </summary>
    internal static Vector3? CamPos;
    internal static Quaternion CamRot;
    /// <summary>
    /// Set to 1 and then 0 during the helm flight in Steps, cleared after the bombing, and cleared
    /// again in Finish in case the run stops mid-flight.
    /// </summary>
    internal static float? LiftOverride;
    private int _pass, _fail;
    private string _shotDir;
    private bool _finished;
    private static bool _started;

    /// <summary>
    /// A horizontal unit direction that WalkTo sets on every frame of a walk; null when no walk is
    /// running.
    /// </summary>
    internal static Vector3? WalkDir;
    internal static bool BlockHold;
    internal static bool DodgeOnce;
    internal static string IvaldiFolder;
    internal static bool IvaldiHands;
    internal static bool IvaldiSweep;
    internal static bool IvaldiPoseRef;
    internal static Vector3? IvaldiPose;
    internal static string RefFolder;
    internal static string TrailerFolder;
    internal static float? CamFov;
    private const int Fps = 30;
    private string _frameDir;
    private TowerAnchor _anchor;
    private Vector3 _site;
    private Light _flash;
    private Character _elder;
    private int _framesSaved;
    private float _towerBearing, _elderBearing, _stormBearing;
    private Vector3 _walkDir;
    private float _walkScore;
    private Transform _focus;
    private float _nextSwing;
    private Quaternion _ivaldiFrom;
    private Vector3 _mineDoor;
    internal static bool CrouchHold;
    private GameObject _sea, _flyover, _aimer;
    private Vector3 _ash, _seaStart, _seaDir;
    private ZeppelinFlight _zepFly;
    private Character _troll;

    /// Reads the trigger file: word "tour" plus an optional folder ("catalog" and "mist"
    /// add to the tour), "refs" plus a folder, "ivaldi" plus a folder ("hands", "sweep",
    /// "pose"), word "site" plus an index, then an optional folder, for the tower test at
    /// one site; "lookup" for the lookup test alone; "waymark" on its own, or "waymark" plus
    /// a folder; "trailer" plus a folder; "noblueprint" anywhere. The trigger is consumed.
    internal static void CheckTrigger(GameObject host)
    {
        try
        {
            // The trigger is looked for in the BepInEx root, the same folder the report is written
            // to.
            var f = Path.Combine(Paths.BepInExRootPath, TriggerFile);
            if (!File.Exists(f)) return;
            // Splits on spaces and line breaks and drops empty entries, so "site  2\r\nshots"
            // gives the words site, 2 and shots.
            var words = File.ReadAllText(f).Trim().Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The first word picks the mode. The keyword flags are tested with Any, so "tour mist"
            // sets TourMist and also makes "mist" the folder name.
            if (words.Length > 0 && words[0].ToLowerInvariant() == "tour")
            {
                TourFolder = words.Length > 1 ? words[1] : "tour";
                TourCatalog = words.Any(w => w.ToLowerInvariant() == "catalog");
                TourMist = words.Any(w => w.ToLowerInvariant() == "mist");
            }
            if (words.Length > 0 && words[0].ToLowerInvariant() == "refs")
                RefFolder = words.Length > 1 ? words[1] : "refs";
            if (words.Length > 0 && words[0].ToLowerInvariant() == "ivaldi")
            {
                IvaldiFolder = words.Length > 1 ? words[1] : "ivaldi";
                IvaldiHands = words.Any(w => w.ToLowerInvariant() == "hands");
                IvaldiSweep = words.Any(w => w.ToLowerInvariant() == "sweep");
                IvaldiPoseRef = words.Any(w => w.ToLowerInvariant() == "pose");
                // A pose reference needs the hand view, so "pose" turns the hands flag on as well.
                if (IvaldiPoseRef) IvaldiHands = true;
            }
            // The index must parse as an int. "site two" leaves SiteIndex at its current value and
            // sets no folder.
            if (words.Length > 1 && words[0].ToLowerInvariant() == "site"
                && int.TryParse(words[1], out var idx))
            {
                SiteIndex = idx;
                // With no third word ShotFolder stays null, and Steps then takes no screenshots.
                ShotFolder = words.Length > 2 ? words[2] : null;
            }
            // This is tested for every mode, so "noblueprint" works in any position after any
            // first word.
            NoBlueprint = words.Any(w => w.ToLowerInvariant() == "noblueprint");
            if (words.Length > 0 && words[0].ToLowerInvariant() == "lookup")
            {
                LookupTest = true;
                // Lookup always writes into a fixed "lookup" folder and ignores any further words.
                ShotFolder = "lookup";
            }
            if (words.Length > 0 && words[0].ToLowerInvariant() == "waymark")
            {
                WaymarkTest = true;
                ShotFolder = words.Length > 1 ? words[1] : "waymark";
            }
            if (words.Length > 0 && words[0].ToLowerInvariant() == "trailer")
                TrailerFolder = words.Length > 1 ? words[1] : "v1";
            // Deleted before the component is added. If reading or deleting throws, the catch only
            // logs it, and the test stays off for this launch.
            File.Delete(f);
            Enabled = true;
            // Adding the component lets Unity call Start on it, which launches the watchdog and
            // the test body.
            host.AddComponent<AutoTest>();
            SkidbladnirPlugin.Log.LogInfo(
                "AUTOTEST: trigger found; the game will start the test world by itself");
        }
        catch (Exception e)
        {
            SkidbladnirPlugin.Log.LogError($"AUTOTEST trigger check failed: {e}");
        }
    }

    /// Enter the test world the way the title screen does: the test profile, a fresh
    /// "SkidTest" world recreated over its save on every run, then the main scene as server.
    private static IEnumerator StartWorld(FejdStartup menu)
    {
        // Set before the two-second wait, so the flag is already up while the coroutine is still
        // waiting.
        _started = true;
        yield return new WaitForSeconds(2f); // let the title screen settle
        try
        {
            // A profile that fails to load is given a name. m_firstSpawn is cleared before saving,
            // and only then is it made the active profile.
            var profile = new PlayerProfile(ProfileName, FileHelpers.FileSource.Local);
            if (!profile.Load()) profile.SetName("Skidtest");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile(ProfileName, FileHelpers.FileSource.Local);
            // Removing the old world makes each run generate the world anew from the fixed seed
            // instead of loading the last run's changes.
            World.RemoveWorld(WorldName, FileHelpers.FileSource.Local); // fresh save for the run
            // The world cache is invalidated after the removal and again after the new metadata is
            // written, so later lookups read the current files.
            SaveSystem.InvalidateCache(SaveDataType.World);
            var world = new World(WorldName, WorldSeed)
            { m_fileSource = FileHelpers.FileSource.Local, m_needsDB = false };
            // Save number 0 comes before SaveWorldFWLData, which writes the world's metadata file
            // with the current time.
            SaveSystem.SetSaveNumber(0);
            world.SaveWorldFWLData(DateTime.Now);
            SaveSystem.InvalidateCache(SaveDataType.World);
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            // m_startingWorld is private to FejdStartup, so it is set by reflection before the
            // private TransitionToMainScene is invoked the same way.
            AccessTools.Field(typeof(FejdStartup), "m_startingWorld").SetValue(menu, true);
            SkidbladnirPlugin.Log.LogInfo(
                $"AUTOTEST: starting world {WorldName} (seed {WorldSeed}) as {ProfileName}");
            AccessTools.Method(typeof(FejdStartup), "TransitionToMainScene")
                .Invoke(menu, null);
        }
        catch (Exception e) { SkidbladnirPlugin.Log.LogError($"AUTOTEST could not start the world: {e}"); }
    }

    private void Start()
    {
        // The base is <game root>/Skidbladnir/test. Each folder that is set nests below it in the
        // order tour, refs, ivaldi, shot, and "/" in a folder word becomes the platform separator,
        // so "a/b" nests two levels.
        _shotDir = Path.Combine(Path.Combine(Paths.GameRootPath, "Skidbladnir"), "test");
        if (TourFolder != null) _shotDir = Path.Combine(_shotDir, TourFolder.Replace('/', Path.DirectorySeparatorChar));
        if (RefFolder != null) _shotDir = Path.Combine(_shotDir, RefFolder.Replace('/', Path.DirectorySeparatorChar));
        if (IvaldiFolder != null) _shotDir = Path.Combine(_shotDir, IvaldiFolder.Replace('/', Path.DirectorySeparatorChar));
        if (ShotFolder != null) _shotDir = Path.Combine(_shotDir, ShotFolder.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            Directory.CreateDirectory(_shotDir);
            // Old PNGs are removed so the folder holds only this run's screenshots. Errors here
            // are swallowed, and Shot later reports its own failures.
            foreach (var old in Directory.GetFiles(_shotDir, "*.png")) File.Delete(old);
        }
        catch { }
        // Both coroutines run at once. Whichever ends first calls Finish, and the _finished guard
        // makes the second call do nothing.
        StartCoroutine(Watchdog());
        StartCoroutine(Run());
    }

    private IEnumerator Watchdog()
    {
        // Reference and trailer renders get 45 minutes, the rest keep the fifteen-minute guard.
        var limit = RefFolder != null || TrailerFolder != null ? 2700f : TimeLimit;
        // Real time is used, so a paused game or a changed time scale does not stretch the limit.
        yield return new WaitForSecondsRealtime(limit);
        if (_finished) yield break;
        Check("finished within the time limit", false, $"{limit:F0} s");
        Finish();
    }

    private void Check(string what, bool ok, string detail = "")
    {
        if (ok) _pass++; else _fail++;
        // For example, a failed check reads "FAIL  tower sites picked  (details)". An empty detail
        // adds no brackets.
        var line = (ok ? "PASS" : "FAIL") + "  " + what + (detail.Length > 0 ? "  (" + detail + ")" : "");
        _lines.Add(line);
        SkidbladnirPlugin.Log.LogInfo("AUTOTEST " + line);
        // Written after every check, so a run that gets killed still leaves its result behind.
        WriteReport(false);
    }

    private void Note(string text)
    {
        // Notes are indented by six spaces under the checks and count toward neither pass nor
        // fail.
        _lines.Add("      " + text);
        SkidbladnirPlugin.Log.LogInfo("AUTOTEST " + text);
    }

    private void WriteReport(bool done)
    {
        try
        {
            // The header's second line shows RUNNING with counts so far while the test runs, and
            // RESULT only when done. RESULT is PASS only with zero failures.
            var head = new List<string>
            {
                $"Skidbladnir autotest {SkidbladnirPlugin.Version}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                done
                    ? $"RESULT: {(_fail == 0 ? "PASS" : "FAIL")}  ({_pass} passed, {_fail} failed)"
                    : $"RUNNING  ({_pass} passed, {_fail} failed so far)",
                ""
            };
            // The whole file is rewritten each time: the header, then every check and note line in
            // order.
            File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, ReportFile),
                head.Concat(_lines).ToArray());
        }
        catch (Exception e) { SkidbladnirPlugin.Log.LogWarning("AUTOTEST report write failed: " + e.Message); }
    }

    private void Finish()
    {
        // Both Watchdog and Run call Finish, so the guard keeps the report from being finalized
        // twice or the quit from being started twice.
        if (_finished) return;
        _finished = true;
        // Clears the lift value in case the run ended during the helm flight.
        LiftOverride = null;
        WriteReport(true);
        SkidbladnirPlugin.Log.LogInfo($"AUTOTEST finished: {_pass} passed, {_fail} failed; quitting");
        StartCoroutine(Quit());
    }

    private IEnumerator Quit()
    {
        // Waits two real-time seconds after the final report before quitting the application.
        yield return new WaitForSecondsRealtime(2f);
        Application.Quit();
    }

    /// Grab the whole screen, HUD included.
    private IEnumerator Shot(string name)
    {
        // ReadPixels must run after the frame has been rendered, so the screenshot includes the
        // HUD and whatever camera is active.
        yield return new WaitForEndOfFrame();
        Texture2D tex = null;
        try
        {
            tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            File.WriteAllBytes(Path.Combine(_shotDir, name + ".png"), tex.EncodeToPNG());
            Note("screenshot " + name + ".png");
        }
        catch (Exception e) { Note("screenshot " + name + " failed: " + e.Message); }
        finally { if (tex != null) UnityEngine.Object.Destroy(tex); }
    }

    /// <summary>
    /// Polls once per frame until cond holds or timeout seconds of scaled game time pass. It does
    /// not say which happened, so callers test the condition again afterwards.
    /// </summary>
    private static IEnumerator WaitFor(Func<bool> cond, float timeout)
    {
        var t = 0f;
        while (!cond() && t < timeout)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// Teleport and wait until the client says it has arrived: TeleportTo returns false
    /// while a previous teleport is still pending, so it is retried until accepted.
    private static IEnumerator Tp(Player p, Vector3 pos, bool distant = false)
    {
        var t = 0f;
        // Retries every quarter second for up to 10 s, that is 40 tries. If none is accepted, it
        // still goes on to wait.
        while (!p.TeleportTo(pos, p.transform.rotation, distant) && t < 10f)
        {
            t += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }
        yield return new WaitForSeconds(0.2f);
        // After a short pause, waits up to 120 s for the teleport to finish, then 1.5 s more.
        yield return WaitFor(() => !p.IsTeleporting(), 120f);
        yield return new WaitForSeconds(1.5f);
    }

    private static void Look(Player p, Vector3 at)
    {
        var d = at - p.GetEyePoint();
        // Targets within 0.1 m of the eye (squared length 0.01) are skipped, since normalizing so
        // short a vector gives no usable direction.
        if (d.sqrMagnitude > 0.01f) p.SetLookDir(d.normalized, 0f);
    }

    private IEnumerator Run()
    {
        // Waits up to ten minutes for a local player and a scene that is not still mid-teleport.
        yield return WaitFor(() => Player.m_localPlayer != null && ZNetScene.instance != null
            && !Player.m_localPlayer.IsTeleporting(), 600f);
        var player = Player.m_localPlayer;
        if (player == null)
        {
            Check("world loaded with a player", false);
            Finish();
            yield break;
        }
        yield return new WaitForSeconds(5f);
        // God mode keeps damage from ending the run partway through the steps.
        player.SetGodMode(true);
        Check("world loaded with a player", true, $"{WorldName}, at {player.transform.position}");
        IEnumerator body = null;
        try
        {
            // Only one body runs. If several flags are set, the first in this order wins, and
            // Steps runs when none are set.
            body = LookupTest ? Lookup(player)
                : WaymarkTest ? WaymarkOnly(player)
                : TrailerFolder != null ? Trailer(player)
                : IvaldiFolder != null ? IvaldiTour(player)
                : RefFolder != null ? Refs(player)
                : TourFolder != null ? Tour(player)
                : Steps(player);
        }
        catch (Exception e) { Check("test steps", false, e.ToString()); }
        // The body is stepped by hand because C# does not allow yield return inside a try that has
        // a catch. This way an exception thrown from a step becomes one failed check and the run
        // still reaches Finish.
        if (body != null)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!body.MoveNext()) break;
                    current = body.Current;
                }
                catch (Exception e)
                {
                    Check("no exceptions during the test", false, e.ToString());
                    break;
                }
                yield return current;
            }
        }
        // Reached both on normal completion and after a caught exception.
        Finish();
    }

    /// The quest from end to end at site SiteIndex: the tower rises there and is built on levelled ground, the player
    /// walks up it, gives Ivaldi the hull, the hooks and the toxin, two elder gjall are caught, the ship flies from the
    /// helm and bombs; then the waymark steps. With a folder, a screenshot at each step.
    private IEnumerator Steps(Player player)
    {
        yield return WaitFor(() => SkidWorld.SitesReady, 300f);
        Check("tower sites picked", SkidWorld.Sites.Count > SiteIndex && SiteIndex >= 0, SkidWorld.SiteReport);
        // Stops the steps when the index is out of range; Run then finishes.
        if (SkidWorld.Sites.Count <= SiteIndex || SiteIndex < 0) yield break;
        var site = SkidWorld.Sites[SiteIndex];

        // Teleports 40 m south of the site and 5 m up as a distant teleport, then waits up to 90 s
        // for the first tower instance to report Built.
        yield return Tp(player, site + new Vector3(0f, 5f, -40f), true);
        yield return WaitFor(() => TowerAnchor.Instances.Count > 0 && TowerAnchor.Instances[0].Built, 90f);
        var a = TowerAnchor.Instances.FirstOrDefault();
        // The tower must stand within 1 m of the site horizontally; height is ignored.
        Check("the tower raised at the site and built", a != null && a.Built && Vector2.Distance(new Vector2(Origin(a).x, Origin(a).z), new Vector2(site.x, site.z)) < 1f,
            a != null ? $"at {Origin(a)}, {TowerPrefab.PieceCount} pieces" : "no tower");
        if (a == null) yield break;
        if (ShotFolder != null) yield return Shot("1_tower");

        yield return WaitFor(() => Levelled(a), 120f);
        var tcen = TowerPrefab.TurretCentre;
        // Trees are counted with TreeInFootprint, and any tree left fails the check, as does
        // ground at the base more than 0.5 m off.
        var trees = FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(t => TreeInFootprint(a, t)).ToList();
        var floor = GroundAbove(a, Vector3.zero);
        Check("the ground levelled and the footprint clear of trees", Levelled(a) && trees.Count == 0 && Mathf.Abs(floor) < 0.5f,
            $"ground {floor:F2} m at the base, on the ramp {RampGround(a, tcen, 0)}, {RampGround(a, tcen, 4)} m; {trees.Count} trees in the footprint");

        // to the turret's door, round the spiral stair, over its exit's landing and the walkway onto the deck
        var path = new List<Vector3> { tcen + TowerPrefab.DoorDir * 2.5f };
        // Each spiral point is 1.2 m out from the turret centre in quadrant i, one metre higher
        // per step starting at SpiralBase.
        for (var i = 0; i < TowerPrefab.SpiralSteps; i++)
            path.Add(tcen + TowerPrefab.QuadrantDir(i).normalized * 1.2f + Vector3.up * (TowerPrefab.SpiralBase + i));
        // The exit landing uses the quadrant after the last step, at deck height.
        path.Add(tcen + TowerPrefab.QuadrantDir(TowerPrefab.SpiralSteps) + Vector3.up * TowerPrefab.DeckTop);
        // The last point is 2.5 m along local -x from Ivaldi's home on the deck.
        path.Add(TowerPrefab.IvaldiHome + new Vector3(-2.5f, 0f, 0f));
        // The walk starts near the ramp's end, 2 m short of RampEnd along the door direction, set
        // 0.3 m above the ground there.
        var start = a.World(tcen + TowerPrefab.DoorDir * (a.RampEnd - 2f));
        start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.3f;
        yield return Tp(player, start);
        var walked = true;
        foreach (var p in path)
        {
            // Path points are in the tower's local frame. Each leg gets 15 s, and the walk stops
            // at the first leg that fails.
            yield return WalkTo(player, a, p, 15f, ok => walked = ok);
            if (!walked) break;
        }
        // Height is measured in the tower's local frame, so it compares directly with DeckTop.
        var up = a.transform.InverseTransformPoint(player.transform.position).y;
        Check("walking up onto the tower", walked && up > TowerPrefab.DeckTop - 0.5f, walked ? $"{up:F1} m up" : $"stuck {up:F1} m up: {LastWalkState}");
        // After a failed walk the player is teleported to the last path point, so the later steps
        // can still run.
        if (!walked) yield return Tp(player, a.World(path[path.Count - 1] + Vector3.up * 0.5f));

        IvaldiNpc ivaldi = null;
        // The assignment inside the lambda keeps the NPC found on the frame the wait succeeds.
        yield return WaitFor(() => TowerReady(a) && (ivaldi = FindObjectsByType<IvaldiNpc>(FindObjectsSortMode.None).FirstOrDefault()) != null, 30f);
        Check("Ivaldi there, on the deck", ivaldi != null && Mathf.Abs(a.transform.InverseTransformPoint(ivaldi.transform.position).y - TowerPrefab.DeckTop) < 1f,
            ivaldi != null ? $"at {a.transform.InverseTransformPoint(ivaldi.transform.position)}" : "none");
        if (ivaldi == null) yield break;
        if (ShotFolder != null) yield return Shot("2_ivaldi");

        // what he wants, from the inventory, as the hotbar gives it
        var inv = player.GetInventory();
        // Hands over the first inventory item whose shared name matches. If none matches, UseItem
        // receives null.
        void Give(string name) => ivaldi.UseItem(player, inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name));
        // Adds the listed amount of every hull item, then gives only the first one.
        foreach (var n in Items.Hull) inv.AddItem(n.Item.name, n.Amount, 1, 0, 0L, "", false, false);
        Give(Items.Hull[0].Name);
        yield return WaitFor(() => HasZeppelin(a), 20f);
        Check("the hull given: spent, stage 1, the ship moored", Items.Hull.All(n => Spent(inv, n)) && a.Stage == 1 && HasZeppelin(a), $"stage {a.Stage}");
        AddHooks(inv, TowerAnchor.HooksNeeded);
        Give(Items.QuestHookName);
        yield return new WaitForSeconds(1f);
        Check("the hooks given: spent, stage 2", inv.CountItems(Items.QuestHookName) == 0 && a.Stage == 2, $"stage {a.Stage}, {a.Hooks} hooks");
        foreach (var n in Items.Toxin) inv.AddItem(n.Item.name, n.Amount, 1, 0, 0L, "", false, false);
        Give(Items.Toxin[0].Name);
        yield return new WaitForSeconds(1f);
        Check("the toxin given: spent, stage 3", Items.Toxin.All(n => Spent(inv, n)) && a.Stage == 3, $"stage {a.Stage}");
        var zep = a.Zeppelin;
        if (zep == null) yield break;
        // Armed == true also rules out null, so a ballista with neither an armed nor an unarmed
        // object fails the check.
        yield return WaitFor(() => Ballistas(zep).All(b => b.gameObject.activeSelf && Armed(b) == true), 10f);
        Check("the ballistas shown and loaded", Ballistas(zep).Length > 0 && Ballistas(zep).All(b => b.gameObject.activeSelf && Armed(b) == true), BallistaState(zep));
        if (ShotFolder != null) yield return Shot("3_moored");

        // an elder gjall at each harness, shot and reeled in
        var capture = zep.GetComponent<ZeppelinCapture>();
        // CapturesDone is a static counter, so the capture is measured against this baseline
        // rather than from zero.
        var caught = ZeppelinCapture.CapturesDone;
        for (var side = 0; side < 2; side++)
        {
            var harness = capture.Harness(side);
            // The elder is spawned 12 m out to the ship's left for side 0 and to its right for
            // side 1, 3 m up.
            a.SpawnElder(harness.position + zep.transform.right * (side == 0 ? -12f : 12f) + Vector3.up * 3f);
            // With a baseline of 5, side 0 waits until the counter exceeds 5 and side 1 until it
            // exceeds 6, up to 60 s each.
            var now = caught + side;
            yield return WaitFor(() => ZeppelinCapture.CapturesDone > now, 60f);
        }
        // Exactly two new captures are needed; an extra capture also fails the check.
        Check("elder gjall captured on both sides", ZeppelinCapture.CapturesDone - caught == 2, $"{ZeppelinCapture.CapturesDone - caught} captured, stage {a.Stage}");
        yield return WaitFor(() => zep.Operational && a.Done, 15f);
        Check("the ship operational and the recipe unlocked", zep.Operational && a.Done && TowerAnchor.RecipeUnlocked,
            $"stage {a.Stage}, operational {zep.Operational}, quest done {a.Done}, recipe {TowerAnchor.RecipeUnlocked}");
        if (ShotFolder != null) yield return Shot("4_harnessed");

        // at the helm: full ahead, climbing
        var ship = zep.Ship;
        var helm = ship.m_shipControlls;
        // The player is placed 1.5 m ahead of the helm's attach point and 0.4 m up before using
        // the helm.
        yield return Tp(player, helm.m_attachPoint.position + zep.transform.forward * 1.5f + Vector3.up * 0.4f);
        helm.Interact(player, false, false);
        yield return new WaitForSeconds(0.5f);
        var from = zep.transform.position;
        // Each Forward call steps the speed setting up one notch, so three calls from a stop give
        // full ahead.
        ship.Forward();
        ship.Forward();
        ship.Forward();
        // Full lift for six seconds, then neutral. The ship must climb more than 5 m and move more
        // than 15 m horizontally.
        LiftOverride = 1f;
        yield return new WaitForSeconds(6f);
        LiftOverride = 0f;
        var climbed = zep.transform.position.y - from.y;
        var moved = Vector3.ProjectOnPlane(zep.transform.position - from, Vector3.up).magnitude;
        Check("flight at the helm: climbing and moving", player.IsAttached() && climbed > 5f && moved > 15f,
            $"climbed {climbed:F1} m, moved {moved:F0} m, {ship.GetSpeedSetting()}");
        if (ShotFolder != null) yield return Shot("5_flight");

        // both gjall dosed: their ticks fall and burst on what is below
        int drops = ZeppelinBombing.DropsDone, bursts = ZeppelinBombing.BurstsDone, hits = ZeppelinBombing.HitsDone;
        var bombs = zep.GetComponent<ZeppelinBombing>();
        bombs.Request(0, player);
        bombs.Request(1, player);
        // Waits for two bursts per tick setting, for example 6 bursts with 3 ticks, or 30 s. The
        // check that follows only needs each counter to have risen.
        yield return WaitFor(() => ZeppelinBombing.BurstsDone - bursts >= 2 * SkidbladnirPlugin.BombTicks.Value, 30f);
        Check("a bombing run: the ticks drop, burst and hit", ZeppelinBombing.DropsDone > drops && ZeppelinBombing.BurstsDone > bursts && ZeppelinBombing.HitsDone > hits,
            $"{ZeppelinBombing.DropsDone - drops} drops, {ZeppelinBombing.BurstsDone - bursts} bursts, {ZeppelinBombing.HitsDone - hits} hits");
        LiftOverride = null;
        player.AttachStop();

        yield return WaymarkSteps(player);
    }

    private IEnumerator Tour(Player player)
    {
        yield return WaitFor(() => SkidWorld.SitesReady, 300f);
        if (SkidWorld.Sites.Count == 0)
        {
            Check("tower sites", false);
            yield break;
        }
        // The tour uses the site with the largest Mistlands share, not SiteIndex.
        var site = SkidWorld.Sites.OrderByDescending(s => MistShare(s)).First();
        Note($"tour site {SkidWorld.Sites.IndexOf(site)} at {site}: {MistShare(site):P0} Mistlands within 200 m");
        yield return Tp(player, site + new Vector3(0f, 5f, -40f), true);
        yield return WaitFor(() => TowerAnchor.Instances.Count > 0 && TowerAnchor.Instances[0].Built, 90f);
        var anchor = TowerAnchor.Instances.FirstOrDefault();
        Check("tower raised and built", anchor != null && anchor.Built, $"{TowerPrefab.PieceCount} pieces");
        if (anchor == null) yield break;

        var env = EnvMan.instance;
        // Debug weather and a fixed time of day, where 0.5 is used as the midday value for most
        // views.
        env.m_debugEnv = "Clear";
        env.m_debugTimeOfDay = true;
        env.m_debugTime = 0.5f;
        if (Hud.instance != null) Hud.instance.m_userHidden = true;
        // The player's private m_visual object is hidden so the player model stays out of the
        // shots, and the HUD is hidden too.
        var visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
        if (visual != null) visual.SetActive(false);

        if (TourCatalog)
        {
            var deck = TowerPrefab.DeckTop;
            // A catalog is placed at tower-local (-7, deck, -17), turned -90 degrees, and
            // destroyed after its two shots.
            var cat = TowerPrefab.Catalog(anchor.World(new Vector3(-7f, deck, -17f)),
                anchor.transform.rotation * Quaternion.Euler(0f, -90f, 0f), true);
            yield return Tp(player, anchor.World(new Vector3(0f, deck + 0.5f, 0f)));
            foreach (var (name, z) in new[] { ("0_catalog_a", -9f), ("0_catalog_b", 9f) })
            {
                // Two camera spots 5 m along local x and 3 m above the deck, at z -9 and 9, each
                // looking toward x -7.
                CamPos = anchor.World(new Vector3(5f, deck + 3f, z));
                CamRot = Quaternion.LookRotation(anchor.World(new Vector3(-7f, deck + 1f, z)) - CamPos.Value);
                yield return new WaitForSeconds(4f);
                yield return Shot(name);
            }
            CamPos = null;
            UnityEngine.Object.Destroy(cat);
        }

        // Jumps straight to stage 3 so the ship is moored without the quest steps.
        anchor.SetStage(3);
        yield return WaitFor(() => anchor.Zeppelin != null, 15f);
        Check("ship moored", anchor.Zeppelin != null);
        var turret = TowerPrefab.TurretCentre;
        // Each view gives its name, the camera and target in tower-local coordinates, a debug time
        // of day and whether to clear its line of sight.
        var views = new List<(string name, Vector3 cam, Vector3 target, float time, bool clear)>
        {
            ("1_far", new Vector3(-62f, 42f, -66f), new Vector3(0f, 26f, 0f), 0.5f, true),
            ("2_mid", new Vector3(-30f, 14f, -27f), new Vector3(0f, 24f, 0f), 0.42f, true),
            ("3_base", new Vector3(-16f, 3f, -24f), new Vector3(0f, 9f, 0f), 0.5f, true),
            ("4_stair", turret + new Vector3(1.6f, 2.2f, -1.6f), turret + new Vector3(0f, 22f, 0f), 0.5f, false),
            ("5_deck", new Vector3(16f, 50f, -27f), new Vector3(0f, 42f, 0f), 0.5f, true),
            ("6_night", new Vector3(-30f, 14f, -27f), new Vector3(0f, 24f, 0f), 0.02f, true),
            ("7_turret", new Vector3(38f, 14f, -32f), turret + new Vector3(0f, 22f, 0f), 0.45f, true),
            ("8_side", new Vector3(34f, 10f, 30f), new Vector3(0f, 22f, 0f), 0.4f, true),
        };
        // Layers that can block the linecast from camera to target.
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle");
        foreach (var v in views)
        {
            var cam = anchor.World(v.cam);
            var target = anchor.World(v.target);
            var ground = ZoneSystem.instance.GetGroundHeight(cam);
            var foot = cam;
            foot.y = ground + 0.3f;
            CamPos = null;
            // The player stands 2 m behind the camera's foot point. The ground is read again after
            // the wait, and the camera is kept at least 1.6 m above it.
            yield return Tp(player, foot + anchor.transform.rotation * new Vector3(0f, 0f, -2f));
            yield return new WaitForSeconds(2f);
            ground = ZoneSystem.instance.GetGroundHeight(cam);
            if (cam.y < ground + 1.6f) cam.y = ground + 1.6f;
            if (v.clear)
            {
                var felled = 0;
                var ray = target - cam;
                // A 7 m sphere is swept along the line of sight. Trees, logs and destructibles
                // that are not tower parts are destroyed after ownership is claimed.
                foreach (var hit in Physics.SphereCastAll(cam, 7f, ray.normalized, ray.magnitude))
                {
                    var nview = hit.collider != null ? hit.collider.GetComponentInParent<ZNetView>() : null;
                    if (nview == null || !nview.IsValid() || nview.transform.IsChildOf(anchor.transform)) continue;
                    if (nview.GetComponent<TreeBase>() == null && nview.GetComponent<TreeLog>() == null
                        && nview.GetComponent<Destructible>() == null) continue;
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(nview.gameObject);
                    felled++;
                }
                if (felled > 0)
                {
                    Note($"{v.name}: {felled} trees felled for the view");
                    yield return new WaitForSeconds(0.5f);
                }
            }
            // Raises the camera 5 m at a time, up to 16 times (80 m), until nothing but the tower
            // or ship blocks the view.
            for (var i = 0; v.clear && i < 16; i++)
            {
                if (!Physics.Linecast(cam, target, out var block, mask)
                    || block.collider.transform.IsChildOf(anchor.transform)
                    || anchor.Zeppelin != null && block.collider.transform.IsChildOf(anchor.Zeppelin.transform))
                    break;
                cam.y += 5f;
            }
            if (v.clear) Note($"{v.name}: camera {cam.y - ground:F0} m above ground");
            env.m_debugTime = v.time;
            CamPos = cam;
            CamRot = Quaternion.LookRotation(target - cam);
            // Six seconds let the view settle before the screenshot.
            yield return new WaitForSeconds(6f);
            yield return Shot(v.name);
        }
        CamPos = null;
    }

    /// Share of Mistlands on four rings of sixteen points, 50 to 200 m around the site.
    private static float MistShare(Vector3 p)
    {
        // Four rings at 50, 100, 150 and 200 m, 16 points each at 22.5 degree steps, give 64
        // samples. For example, 16 Mistlands points give 0.25, shown as 25%.
        int all = 0, mist = 0;
        for (var r = 50f; r <= 200f; r += 50f)
        {
            for (var i = 0; i < 16; i++, all++)
            {
                var a = i * Mathf.PI / 8f;
                if (WorldGenerator.instance.GetBiome(p + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r))
                    == Heightmap.Biome.Mistlands)
                    mist++;
            }
        }
        return (float)mist / all;
    }

    private IEnumerator WaymarkOnly(Player player)
    {
        yield return WaitFor(() => SkidWorld.SitesReady, 300f);
        Check("tower sites picked", SkidWorld.Sites.Count > 0, SkidWorld.SiteReport);
        if (SkidWorld.Sites.Count == 0) yield break;
        yield return WaymarkSteps(player);
    }

    private static Vector3 Origin(TowerAnchor a) => a.transform.position;

    /// <summary>
    /// Steers by setting WalkDir and the look direction each frame until within 0.4 m horizontally
    /// or out of time. The result goes through the callback because an iterator cannot return a
    /// value.
    /// </summary>
    private static IEnumerator WalkTo(Player p, TowerAnchor a, Vector3 local, float timeout, Action<bool> done)
    {
        var target = a.World(local);
        var t = 0f;
        var ok = false;
        while (t < timeout)
        {
            var d = target - p.transform.position;
            d.y = 0f;
            if (d.magnitude < 0.4f)
            {
                ok = true;
                break;
            }
            WalkDir = d.normalized;
            Look(p, p.GetEyePoint() + d.normalized);
            t += Time.deltaTime;
            yield return null;
        }
        // Cleared on both success and timeout, so later code does not see a stale direction.
        WalkDir = null;
        if (!ok)
        {
            // On failure, the private m_moveDir and the player's state are kept in LastWalkState
            // for the check's detail text.
            var moveDir = AccessTools.Field(typeof(Character), "m_moveDir").GetValue(p);
            LastWalkState = $"onGround {p.IsOnGround()}, vel {p.GetVelocity().magnitude:F1}, moveDir {moveDir}, " +
                $"attached {p.IsAttached()}, teleporting {p.IsTeleporting()}, encumbered {p.IsEncumbered()}, " +
                $"dead {p.IsDead()}, inWater {p.InWater()}";
        }
        done(ok);
    }

    private static BallistaMount[] Ballistas(ZeppelinFlight zep) =>
        zep.GetComponentsInChildren<BallistaMount>(true);

    /// <summary>
    /// Null when the mount has neither an armed nor an unarmed object. Otherwise the armed object's
    /// visibility decides, or the inverse of the unarmed object's.
    /// </summary>
    private static bool? Armed(BallistaMount b)
    {
        if (b.Armed != null) return b.Armed.activeSelf;
        if (b.Unarmed != null) return !b.Unarmed.activeSelf;
        return null;
    }

    private static string BallistaState(ZeppelinFlight zep) =>
        string.Join(", ",
            Ballistas(zep).Select(b => b.name + ": " +
                (b.gameObject.activeSelf ? "shown" : "hidden") + "/" +
                (Armed(b) == null ? "?" : Armed(b).Value ? "loaded" : "empty")));

    /// <summary>
    /// Adds n hooks one call at a time, each with a stack size of 1.
    /// </summary>
    private static void AddHooks(Inventory inv, int n)
    {
        for (var i = 0; i < n; i++)
            inv.AddItem(Items.QuestHookPrefab, 1, 1, 0, 0L, "", false, false);
    }

    private static bool InFootprint(TowerAnchor a, Vector3 p)
    {
        // The point is taken into the tower's local frame and tested against a 20 by 36 m box
        // centred on the origin.
        var l = a.transform.InverseTransformPoint(p);
        return Mathf.Abs(l.x) < 10f && Mathf.Abs(l.z) < 18f;
    }

    /// <summary>
    /// Returns the first transform with the given name that has no ancestor named attach_skin...,
    /// or null.
    /// </summary>
    private static Transform PlayerBone(Player p, string name) =>
        p.GetComponentsInChildren<Transform>(true).FirstOrDefault(t =>
            t.name == name && !t.GetComponentsInParent<Transform>(true).Any(a =>
                a.name.StartsWith("attach_skin")));
}
