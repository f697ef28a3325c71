/*
 * Drives the tower through real game sessions. Raised starts or takes a Session, turns on
 * devcommands, optionally acts on site 0's position, and teleports there. It then steps the game
 * until the log says the tower is ready. The tests then find the tower's single ZDO with Tower and
 * check its placement, ground, clearing, Ivaldi, console commands, stonework pieces, blueprint
 * fallback, damage immunity and map pin. Each instance collects every BepInEx log message into
 * _log from construction until Dispose. Checks match on these lines by prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Skidbladnir.Tests;

public class TowerTests : IDisposable
{
    private readonly List<string> _log = new();
    private readonly Action<LogLevel, string, string> _listen;

    public TowerTests()
    {
        // Only the message is kept; level and source are dropped, so checks match on text alone.
        _listen = (level, source, message) => _log.Add(message);
        Logger.LogEvent += _listen;
    }

    public void Dispose() => Logger.LogEvent -= _listen;

    /// <summary>
    /// Reads every "index: (x, y, z)" entry of a skid_sites reply in order. For example, "0: (-120,
    /// 45, 3300)" gives (-120, 45, 3300). Only whole numbers match.
    /// </summary>
    private static List<Vector3> Sites(string report) => Regex.Matches(report, @"\d+: \((-?\d+), (-?\d+), (-?\d+)\)")
        .Select(m => new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value))).ToList();

    /// <summary>A world whose tower was found at site 0 and built; what to do first, once the sites are known.</summary>
    private Session Raised(Session s = null, Action<Session, Vector3> before = null)
    {
        // With no session given, a fresh one with a started world is used. The extra 3 s lets the
        // sites be picked before they are listed.
        s ??= new Session();
        GameHost.Run(3f);
        s.Console("devcommands");
        // before runs while site 0 is only known, before skid_tp brings the player there and the
        // tower is raised. This lets a check set config or place objects in advance.
        before?.Invoke(s, Sites(s.Console("skid_sites"))[0]);
        s.Console("skid_tp 0");
        // Steps at most 12 one-second frames, stopping as soon as the ready line is logged. If it
        // never appears, the session is returned anyway and the caller's checks fail.
        for (int i = 0; i < 12 && !_log.Any(l => l.StartsWith("Ivaldi's tower is ready")); i++) GameHost.Run(1f);
        return s;
    }

    private static GameObject Tower()
    {
        var found = new List<ZDO>();
        int i = 0;
        // The iterative lookup returns false until it has walked all ZDOs, advancing i each call.
        // The empty loop runs it to the end.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Skidbladnir_Tower", found, ref i)) { }
        // Single throws unless exactly one tower ZDO exists, so callers also assert there is only
        // one tower.
        return ZNetScene.instance.FindInstance(found.Single());
    }

    /// <summary>The plugin makes the tower's prefab once a game process: it makes it anew, as in a new process.</summary>
    private static void NewProcess() => AccessTools.Field(typeof(SkidbladnirPlugin).Assembly.GetType("Skidbladnir.TowerPrefab"), "_prefab").SetValue(null, null);

    private static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    [Fact]
    public void SitesAreUpToTenFlatMistlandsPlacesFarApart()
    {
        using var s = new Session();
        GameHost.Run(3f);
        s.Console("devcommands");
        var answer = s.Console("skid_sites");
        Assert.Contains("No tower raised yet.", answer);
        var sites = Sites(answer);
        // skid_sites reports between one and ten sites. Each must be Mistlands, at least 6 m above
        // water level, and at least 1000 m on the ground plane from every other site.
        Assert.InRange(sites.Count, 1, 10);
        foreach (var p in sites)
        {
            Assert.Equal(Heightmap.Biome.Mistlands, WorldGenerator.instance.GetBiome(p.x, p.z));
            Assert.True(p.y >= ZoneSystem.instance.m_waterLevel + 6f);
            Assert.All(sites.Where(q => q != p), q => Assert.True(Vector2.Distance(new(p.x, p.z), new(q.x, q.z)) >= 1000f));
        }
    }

    [Fact]
    public void NearingASiteRaisesTheTowerThereAndSkidTpGoesToIt()
    {
        using var s = new Session();
        GameHost.Run(3f);
        s.Console("devcommands");
        // Teleporting to site 3 rather than 0 shows the tower rises at whichever site the player
        // nears.
        s.Console("skid_tp 3");
        GameHost.Run(3f);
        var site = Sites(s.Console("skid_sites"))[3];
        Assert.Contains("(site 3)", s.Console("skid_sites"));
        var tower = Tower().transform.position;
        // Only x and z are compared, to within 1 m, because the tower is seated into the ground
        // rather than at the site's reported height.
        Assert.True(Vector2.Distance(new(tower.x, tower.z), new(site.x, site.z)) < 1f);
        s.Console("skid_tp");
        GameHost.Run(1f);
        Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, tower) < 20f);
    }

    [Fact]
    public void BuildSeatsTheTowerLevelsItsGroundClearsItsFootprintAndSpawnsIvaldi()
    {
        var nature = new List<GameObject>();
        GameObject far = null;
        using var s = Raised(before: (s, site) =>
        {
            // Set before the tower is built, so the build reads it. The check below expects the
            // seat 6 m under the generated height.
            s.Config[new ConfigDefinition("Tower", "SinkDepth")].BoxedValue = 10f;
            foreach (var (name, x, z) in new[] { ("YggaShoot1", 3f, 4f), ("YggaShoot_log", -6f, 2f), ("MineRock_Copper", 5f, -5f), ("rock1_mistlands", -2f, -8f), ("Pickable_Mushroom_JotunPuffs", 1f, 1f) })
                nature.Add(Spawn(name, site + new Vector3(x, 0f, z)));
            // 80 m out, this shoot must survive, showing the clearing stays local to the
            // footprint.
            far = Spawn("YggaShoot1", site + new Vector3(0f, 0f, 80f));
        });
        var tower = Tower().transform;
        float ground = WorldGenerator.instance.GetHeight(tower.position.x, tower.position.z);
        Assert.Equal(ground - 6f, tower.position.y, 0.1f);
        // Yaw must be a multiple of 90°. Repeat maps, for example, 270.0 to 0.
        Assert.Equal(0f, Mathf.Repeat(tower.eulerAngles.y, 90f), 0.01f);
        Assert.All(nature, n => Assert.True(n == null));
        Assert.True(far != null);
        // Splitting "Tower footprint cleared: N ..." on spaces puts the count N at index 3. At
        // least five covers the five spawned objects.
        Assert.Contains(_log, l => l.StartsWith("Tower footprint cleared: ") && int.Parse(l.Split(' ')[3]) >= 5); // the forest's own too

        var ivaldi = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(v => v.name.StartsWith("Skidbladnir_Ivaldi")).transform;
        // Ivaldi must stand within 7 m of the point (7.8, 40.6, -10) in tower space, high on the
        // tower.
        Assert.True(Vector3.Distance(ivaldi.position, tower.TransformPoint(new Vector3(7.8f, 40.6f, -10f))) < 7f);

        GameHost.Run(12f);
        // After 12 s of terrain work, ground at the centre and two offset points in tower space
        // must sit 5 cm below the tower's base.
        foreach (var local in new[] { Vector3.zero, new Vector3(10f, 0f, 5f), new Vector3(17f, 0f, -10f) })
            Assert.Equal(tower.position.y - 0.05f, ZoneSystem.instance.GetGroundHeight(tower.TransformPoint(local)), 0.01f);
    }

    [Fact]
    public void ASecondTowerRaisesItsOwnIvaldiAndLeavesTheFirstTowersShipAndIvaldi()
    {
        using var s = Raised();
        s.Console("skid_stage 1");
        var first = Tower().GetComponent<ZNetView>().GetZDO();
        // A second tower made straight from the prefab at site 1. After 7 s it must have no hull,
        // and the first zeppelin must still point back to the first tower.
        var second = Spawn("Skidbladnir_Tower", Sites(s.Console("skid_sites"))[1]).GetComponent<ZNetView>().GetZDO();
        GameHost.Run(7f);
        Assert.False(second.GetBool("skid_hull"));
        Assert.Equal(first.m_uid, ZDOMan.instance.GetZDO(first.GetZDOID("skid_zep")).GetZDOID("skid_tower"));

        // the first tower's Ivaldi goes: it brings him back, and the second tower keeps its own
        var theirs = second.GetZDOID("skid_ivaldi");
        // Destroying the first Ivaldi's instance must make the first tower record a new one within
        // 2 s. That Ivaldi must differ from the second tower's, which keeps pointing at the second
        // tower.
        ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(first.GetZDOID("skid_ivaldi")));
        GameHost.Run(2f);
        Assert.NotNull(ZDOMan.instance.GetZDO(first.GetZDOID("skid_ivaldi")));
        Assert.NotEqual(theirs, first.GetZDOID("skid_ivaldi"));
        Assert.Equal(second.m_uid, ZDOMan.instance.GetZDO(theirs).GetZDOID("skid_tower"));
    }

    [Fact]
    public void ReseatAndAlignAnswerAndTurnTheTowerWithIvaldiAndYourPieces()
    {
        using var s = Raised();
        var tower = Tower().transform;
        Assert.Contains("Tower reseated: terrain under the footprint", s.Console("skid_tower_reseat"));
        Assert.StartsWith("Already square (yaw ", s.Console("skid_tower_align"));

        // A floor 25 m out in tower space, credited to the local player, makes reseat refuse to
        // move the tower.
        var mine = Spawn("wood_floor", tower.TransformPoint(new Vector3(0f, 0f, 25f)));
        mine.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), default);
        Assert.Contains("(not moved: 1 of your pieces are built on or around it)", s.Console("skid_tower_reseat"));
        float yaw = tower.eulerAngles.y;
        tower.rotation = Quaternion.Euler(0f, yaw + 10f, 0f);
        // The expected reply prints the old yaw with one decimal and the new with none. For
        // example, from 90, "Tower turned from 100.0° to 90°" follows. Ivaldi counts 1 and the
        // floor 1.
        Assert.Equal($"Tower turned from {yaw + 10f:F1}° to {yaw:F0}°: zeppelin 0, Ivaldi 1, editable tower pieces 0, your pieces 1.", s.Console("skid_tower_align all"));
        Assert.Equal(yaw, tower.eulerAngles.y, 0.01f);
        // Aligning all turns the player's piece with the tower, so the floor's yaw goes from 0 to
        // -10.
        Assert.Equal(-10f, Mathf.DeltaAngle(0f, mine.transform.eulerAngles.y), 0.01f);
    }

    [Fact]
    public void UnlockSaveAndClearbuildTurnTheStoneworkIntoPiecesAndBack()
    {
        using var s = Raised();
        var geometry = Tower().transform.Find("Geometry");
        // Exactly three banners and lanterns hang above 40 m in the generated stonework.
        Assert.Equal(3, geometry.Cast<Transform>().Count(t => t.name is "dvergrprops_banner" or "dvergrprops_lantern" && t.localPosition.y > 40f));

        var n = int.Parse(Regex.Match(s.Console("skid_tower_unlock"), @"Unlocked: (\d+) editable pieces").Groups[1].Value);
        // Unlock must make at least one editable piece per Geometry child. A second unlock only
        // answers, and the static Geometry is hidden a second later.
        Assert.True(n >= geometry.childCount);
        Assert.Equal("Already unlocked (skid_tower_clearbuild undoes it).", s.Console("skid_tower_unlock"));
        var pieces = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.GetZDO().GetInt("skid_towerpiece") == 1).ToList();
        Assert.Equal(n, pieces.Count);
        GameHost.Run(1f);
        Assert.False(geometry.gameObject.activeSelf);

        var saved = int.Parse(Regex.Match(s.Console("skid_tower_save"), @"Saved (\d+) pieces").Groups[1].Value);
        var lines = File.ReadAllLines(Path.Combine(s.Game, "BepInEx", "config", "Skidbladnir_tower.txt"));
        // The file holds one line per saved piece plus one header line. Lines read "prefab;" and
        // then the values.
        Assert.Equal(saved + 1, lines.Length);
        Assert.Contains(lines, l => l.StartsWith("blackmarble_2x2x2;"));
        Assert.Equal($"Removed {saved} pieces.", s.Console("skid_tower_clearbuild"));
        GameHost.Run(1f);
        // clearbuild removes exactly the saved pieces; the rest stay. Geometry shows again.
        Assert.Equal(n - saved, pieces.Count(p => p != null));
        Assert.True(geometry.gameObject.activeSelf);
    }

    [Fact]
    public void WithoutTheGeneratedTowerItIsBuiltFromTheSavedBlueprintAndTheHoists()
    {
        var game = Directory.CreateTempSubdirectory("skid").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", SkidbladnirPlugin.Guid + ".cfg"), "[Tower]\nUseGeneratedTower = false\n");
        // Three blueprint lines after a comment. The one naming a missing prefab must be left out,
        // so the log counts 2 and Geometry holds just the two marble pieces.
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "Skidbladnir_tower.txt"),
            "# saved\nblackmarble_2x2x2;0;0;0;0;0;0;1\nblackmarble_floor;0;40.5;0;0;0;0;1\nno_such_piece;0;1;0;0;0;0;1\n");
        // Reset both before and after, so this session builds the prefab from the blueprint and
        // later ones don't inherit it.
        NewProcess();
        try
        {
            using var s = Raised(new Session(game));
            Assert.Contains(_log, l => l.Contains("generated stonework off, 2 blueprint pieces"));
            var tower = Tower().transform;
            Assert.Equal(new[] { "blackmarble_2x2x2", "blackmarble_floor" }, tower.Find("Geometry").Cast<Transform>().Select(t => t.name));
            // The hoist's hook and chain under Boarding must be present even without generated
            // stonework.
            Assert.NotNull(tower.Find("Boarding/dvergrprops_hooknchain"));
            Assert.Contains("Ivaldi on the deck", string.Join("\n", _log));
        }
        finally { NewProcess(); }
    }

    [Fact]
    public void TowerPiecesTakeNoWearAndNoDamageWhileOtherPiecesDo()
    {
        using var s = Raised();
        s.Console("skid_tower_unlock");
        var tower = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).First(w => w.GetComponent<ZNetView>().GetZDO().GetInt("skid_towerpiece") == 1);
        var other = Spawn("blackmarble_2x2x2", tower.transform.position + new Vector3(0f, 0f, 200f));
        foreach (var w in new[] { tower, other.GetComponent<WearNTear>() })
        {
            w.transform.position += Vector3.up * 300f;
            // Both pieces are lifted 300 m, then take 30 blunt damage. After 6 s the unlocked
            // tower piece must still be at 100, while the other marble block ends at 60.
            w.Damage(new HitData { m_damage = { m_blunt = 30f } });
        }
        GameHost.Run(6f);
        Assert.Equal(100f, tower.m_health);
        Assert.Equal(60f, other.GetComponent<WearNTear>().m_health);
    }

    [Fact]
    public void NearTheTowerThePlayerIsToldOnceAndGetsAPinKeptInHisCustomData()
    {
        var shown = new List<string>();
        Action<MessageHud.MessageType, string> onShown = (type, text) => shown.Add(text);
        MessageHud.Shown += onShown;
        try
        {
            using var s = Raised();
            s.Console("skid_tp");
            GameHost.Run(2f);
            // m_pins is private, so a field-ref accessor reads the minimap's live pin list. Later
            // checks see pins added after this line.
            var pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins")(Minimap.instance);
            var name = Localization.instance.Localize("$skid_tower_pin");
            var pin = pins.Single(p => p.m_type == Minimap.PinType.Icon3);
            Assert.Equal(name, pin.m_name);
            Assert.Equal("IvaldisTower", pin.m_icon.name);
            var tower = Tower().transform.position;
            Assert.True(Vector2.Distance(new(pin.m_pos.x, pin.m_pos.z), new(tower.x, tower.z)) < 0.1f);
            // The pin is remembered in the player's custom data, keyed by "skid_pin_" plus the
            // world UID.
            Assert.Contains(Player.m_localPlayer.m_customData, kv => kv.Key == "skid_pin_" + ZNet.instance.GetWorldUID());

            Minimap.instance.RemovePin(pin);
            // Swaps the pin for a plain one with the same name and no icon. After 3 s exactly one
            // such pin must have an icon again, and the found message must have shown only once.
            Minimap.instance.AddPin(pin.m_pos, Minimap.PinType.Icon3, name, false, false);
            GameHost.Run(3f);
            Assert.Single(pins, p => p.m_name == name && p.m_icon != null);
            Assert.Single(shown, t => t == Localization.instance.Localize("$skid_tower_found"));
        }
        finally { MessageHud.Shown -= onShown; }
    }
}
