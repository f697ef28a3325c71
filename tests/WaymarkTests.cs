/*
 * Drives the dvergr waymarks through real sessions. Start writes a config and optional design into
 * a new game folder, starts the session, turns on devcommands, and waits for sites and waymark
 * scans. The tests cover where the model comes from, placement in guard towers, what reading a
 * stone locks and pins, and building and saving designs. They also check that design lines which
 * do not parse are dropped. Each instance records every BepInEx log message in _log until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Log = BepInEx.Logging.Logger;

namespace Skidbladnir.Tests;

public class WaymarkTests : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Vector3 Spot = new(1.5f, 0.6f, 1.5f); // the shipped design's spot in each guard tower
    private readonly List<string> _log = new();
    /// <summary>
    /// The config folder of the last Start, used to read and match the files the plugin writes
    /// there.
    /// </summary>
    private string _config;

    public WaymarkTests() => Log.LogEvent += OnLog;
    public void Dispose() => Log.LogEvent -= OnLog;
    private void OnLog(BepInEx.Logging.LogLevel level, string source, string message) => _log.Add(message);

    /// <summary>The game in a new folder with these settings (and design).</summary>
    private Session Start(string settings = "", string design = null, bool world = true)
    {
        var game = Directory.CreateTempSubdirectory("skid").FullName;
        _config = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
        // Always written, even when empty, so the plugin starts from the given settings rather
        // than earlier ones.
        File.WriteAllText(Path.Combine(_config, SkidbladnirPlugin.Guid + ".cfg"), settings);
        if (design != null) File.WriteAllText(Path.Combine(_config, "Skidbladnir_waymarks.txt"), design);
        var s = new Session(game, world);
        s.Console("devcommands");
        if (world) GameHost.Run(4f); // the sites are picked, the waymarks scanned
        return s;
    }

    /// <summary>The plugin looks for the model once a game process: it looks again, as in a new process.</summary>
    private static void NewProcess() => typeof(SkidbladnirPlugin).Assembly.GetType("Skidbladnir.Waymark")!
        .GetField("_modelState", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);

    /// <summary>
    /// Waymarks are found by their piece name, whatever object they were spawned on.
    /// </summary>
    private static Piece[] Waymarks() => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.m_name == "$skid_waymark").ToArray();
    private static Vector2 XZ(Vector3 v) => new(v.x, v.z);

    [Fact]
    public void ModelIsTheBossEntrancesRuneStoneOrElseADvergrRooms()
    {
        NewProcess();
        using (var s = Start())
        {
            Assert.Contains("Waymark model from Mistlands_DvergrBossEntrance1: RuneStone", _log);
            Assert.NotNull(ZNetScene.instance.GetPrefab("Skidbladnir_Waymark"));
            s.Console("skid_waymark");
            var model = Waymarks().Single().transform.Find("Model");
            // The model is expected at half scale and to use a dvergr runestone material.
            Assert.Equal(0.5f, model.localScale.x, 3);
            Assert.StartsWith("dvergrrunestone", model.GetComponentInChildren<Renderer>().sharedMaterial.name);
        }
        NewProcess();
        // Started without a world so the boss entrance can be removed before world start. The log
        // must then name a dvergr room as the model's source. The entrance is put back for later
        // sessions in this process.
        var entrance = Content.Locations.Find(l => l.m_prefabName == "Mistlands_DvergrBossEntrance1");
        using (Start(world: false))
        {
            Content.Locations.Remove(entrance);
            GameHost.StartWorld();
            GameHost.Run(5f);
            Content.Locations.Add(entrance);
            Assert.Contains("Waymark model from room dvergrtown_hall: RuneStone", _log);
        }
    }

    [Fact]
    public void GuardTowerGetsOneWaymarkAtItsDesignedSpotWhenAPlayerComesNear()
    {
        using var s = Start("[Quest]\nWaymarkChance = 1\n");
        // goto must answer that it put the player into that tower. The 18 s lets the location load
        // and its waymark appear.
        Assert.Contains("into a Mistlands_GuardTower2_new", s.Console("goto Mistlands_GuardTower2_new"));
        GameHost.Run(18f);
        var me = Player.m_localPlayer.transform.position;
        var proxy = UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None).OrderBy(p => Vector3.Distance(p.transform.position, me)).First().transform;
        Assert.Equal("Mistlands_GuardTower2_new(Clone)", proxy.GetChild(0).name);
        var at = Assert.Single(Waymarks()).transform.position;
        // Spot is in the location's own frame, so it is turned by the proxy's rotation before
        // comparing.
        Assert.True(Vector3.Distance(proxy.position + proxy.rotation * Spot, at) < 0.01f);
        var floor = proxy.GetChild(0).Find("floor").GetComponent<Collider>().bounds; // the spot stands on the tower's floor
        Assert.True(floor.Contains(at + Vector3.down * 0.01f) && Mathf.Abs(floor.max.y - at.y) < 0.01f);
        Assert.Contains("A dvergr waymark was set in the Mistlands_GuardTower2_new", _log);
    }

    [Fact]
    public void ReadingLocksTheNearestSiteAndPinsItUntilTheTowerPinStandsNearIt()
    {
        using var s = Start();
        // Groups 2 and 4 are x and z of each site, parsed invariantly.
        var sites = Regex.Matches(s.Console("skid_sites"), @"(\d+): \((-?\d+), (-?\d+), (-?\d+)\)")
            .Select(m => new Vector2(float.Parse(m.Groups[2].Value, Inv), float.Parse(m.Groups[4].Value, Inv))).ToList();
        s.Console("skid_waymark");
        Assert.True(GameHost.Look("Skidbladnir_Waymark"));
        GameHost.Key("Use");
        var from = XZ(Waymarks().Single().transform.position);
        // The expected site is the one nearest the stone on the ground plane.
        int site = sites.IndexOf(sites.OrderBy(p => Vector2.Distance(p, from)).First());
        Assert.Contains((MessageHud.MessageType.Center, "The stone's gaze turns to a place where a tower waits to rise."), MessageHud.instance.m_messages);
        // Exactly one site key may be set: the locked one.
        Assert.Equal(new[] { "skid_tower_site_" + site }, ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith("skid_tower_site_")));
        Assert.Contains($"the tower rises only at site {site}.", s.Console("skid_sites"));
        var map = Minimap.instance;
        Assert.Equal(Minimap.MapMode.Large, map.m_mode);
        Assert.True(Vector2.Distance(XZ(map.m_mapCenter), sites[site]) < 1f);
        GameHost.Run(2.5f);
        Assert.Single(map.Pins, p => Vector2.Distance(XZ(p.m_pos), sites[site]) < 1f);

        // read again far away: the stone still names the locked site
        int other = site == 0 ? 1 : 0;
        s.Console("skid_tp " + other);
        GameHost.Run(2f);
        map.m_mapCenter = Vector3.zero;
        s.Console("skid_waymark");
        Assert.True(GameHost.Look("Skidbladnir_Waymark"));
        GameHost.Key("Use");
        Assert.True(Vector2.Distance(XZ(map.m_mapCenter), sites[site]) < 1f);
        Assert.Single(ZoneSystem.instance.GetGlobalKeys(), k => k.StartsWith("skid_tower_site_"));
        GameHost.Run(2.5f);

        // the tower's pin comes to stand 30 m from the hint (as when the player finds the tower there): the hint pin goes
        var data = Player.m_localPlayer.m_customData;
        string uid = ZNet.instance.GetWorldUID().ToString();
        Assert.True(data.ContainsKey("skid_hint_" + uid));
        // Stored as "x,z" with one decimal, 30 m east of the site. For example, site x 1200 gives
        // "1230.0,…". That is close enough that the hint key and its pin are removed.
        data["skid_pin_" + uid] = string.Format(Inv, "{0:F1},{1:F1}", sites[site].x + 30f, sites[site].y);
        GameHost.Run(2.5f);
        Assert.False(data.ContainsKey("skid_hint_" + uid));
        Assert.DoesNotContain(map.Pins, p => Vector2.Distance(XZ(p.m_pos), sites[site]) < 1f);
    }

    [Fact]
    public void DesignModeBuildsTheWaymarkInsideAWardAndSavesItsSpotInTheLaidOutTower()
    {
        using var s = Start("[Dev]\nWaymarkDesign = true\n");
        Assert.Contains("3 guard towers in a row", s.Console("skid_waymark_layout"));
        var row = File.ReadAllLines(Path.Combine(_config, "Skidbladnir_waymark_layout.txt"));
        Assert.Equal(3, row.Length);
        var f = row[0].Split(';');
        Assert.Equal("Mistlands_GuardTower1_new", f[0]);
        var tower = new Vector3(float.Parse(f[1], Inv), float.Parse(f[2], Inv), float.Parse(f[3], Inv));
        // A ward that is not the player's, 6 m off the first tower, so building must still work
        // inside a ward.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), tower + new Vector3(6f, 0f, -6f), Quaternion.identity); // someone else's ward
        // Goes 7 m south of the laid-out tower before building.
        s.Console(string.Format(Inv, "goto {0} {1}", tower.x, tower.z - 7f));
        GameHost.Run(1f);
        GameHost.Give("Hammer", 1);
        GameHost.Key("Hotbar1");
        // Equip the hammer, choose the waymark, place it at the spot, and unequip. Save must then
        // write one line at that spot within 5 cm.
        Assert.True(GameHost.Build("Skidbladnir_Waymark"));
        GameHost.Look(tower + Spot);
        GameHost.Key("Attack");
        GameHost.Key("Hotbar1");
        Assert.Contains("Saved 1 waymarks", s.Console("skid_waymark_save"));
        var saved = File.ReadAllLines(Path.Combine(_config, "Skidbladnir_waymarks.txt"));
        Assert.StartsWith("#", saved[0]);
        var spot = saved[1].Split(';');
        Assert.Equal("Mistlands_GuardTower1_new", spot[0]);
        Assert.True(Vector3.Distance(Spot, new Vector3(float.Parse(spot[1], Inv), float.Parse(spot[2], Inv), float.Parse(spot[3], Inv))) < 0.05f, saved[1]);
        GameHost.Run(2.5f);
        // A second and a half later the log must report the design read back from this folder, one
        // waymark in that tower.
        Assert.Contains(_log, l => l.StartsWith("Waymark design (" + _config) && l.EndsWith("Mistlands_GuardTower1_new x1"));

        GameHost.Key("Hotbar1");
        GameHost.Look(tower + Spot);
        // The hammer's remove must take the placed waymark away again.
        GameHost.Key("Remove");
        GameHost.Key("Hotbar1");
        Assert.Empty(Waymarks());
    }

    [Fact]
    public void DesignLineThatDoesNotParseIsLeftOut()
    {
        // The first data line writes x as "1,5", and the second lacks the yaw field. Only the
        // third, GuardTower3 line may be counted.
        using var s = Start(design: "# tower;x;y;z;yaw\nMistlands_GuardTower1_new;1,5;0.6;1.5;0\nMistlands_GuardTower2_new;1.5;0.6;1.5\nMistlands_GuardTower3_new;1.5;0.6;1.5;90\n");
        Assert.Contains(_log, l => l.StartsWith("Waymark design (" + _config) && l.EndsWith("): Mistlands_GuardTower3_new x1"));
    }
}
