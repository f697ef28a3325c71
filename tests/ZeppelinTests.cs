/*
 * Integration tests that drive a live game session through Session, console commands and GameHost
 * input to check the flying ship "Skidbladnir": its prefab, spawning, helm control, altitude
 * limits, gjall bombing, hammer building and a lightning flash. Static helpers find the ship
 * nearest the local player and measure height above the sea and the ground. Board spawns a ship
 * and seats the player at her helm, and most tests start from it. Each test then presses keys,
 * runs frames and reads back console replies, transforms and config, inside its own Session that
 * the using block disposes.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Skidbladnir.Tests;

public class ZeppelinTests
{
    /// <summary>
    /// The nearest match to the local player is taken, so after the descent test teleports and
    /// boards again, the new ship is found and not the first one; First throws if no ship exists.
    /// </summary>
    private static Ship Zeppelin() => Object.FindObjectsOfType<Ship>().Where(s => s.name.StartsWith("Skidbladnir"))
        .OrderBy(s => Vector3.Distance(s.transform.position, Player.m_localPlayer.transform.position)).First();
    private static Vector3 Pos => Zeppelin().transform.position;
    /// <summary>
    /// Signed heights: positive means above the water level or the terrain under p.
    /// </summary>
    private static float Sea(Vector3 p) => p.y - ZoneSystem.instance.m_waterLevel;
    private static float Ground(Vector3 p) => p.y - ZoneSystem.instance.GetGroundHeight(p);

    private static GameObject[] Named(string name) => Scene.Objects().Where(g => g.activeInHierarchy && g.name.StartsWith(name)).ToArray();
    /// <summary>
    /// Sums ground heights over a 13 by 13 grid at 1 m spacing centred on c: x = i % 13 - 6 and z =
    /// i / 13 - 6, so i = 0 gives (-6, -6) and i = 168 gives (6, 6). A drop in this sum shows that
    /// a crater was dug anywhere in the patch.
    /// </summary>
    private static float Terrain(Vector3 c) => Enumerable.Range(0, 169).Sum(i => ZoneSystem.instance.GetGroundHeight(c + new Vector3(i % 13 - 6, 0f, i / 13 - 6)));

    /// <summary>A new ship, and the local player at her helm, as Use on it puts him.</summary>
    private static Ship Board(Session s)
    {
        // Guarded by m_cheat so that the second Board call in one test does not send devcommands
        // again.
        if (!Terminal.m_cheat) s.Console("devcommands");
        s.Console("skid_spawn");
        var ship = Zeppelin();
        var helm = ship.m_shipControlls.transform;
        // Stands the player 2 m aft of the helm, facing along the ship, so that looking at "helm"
        // and pressing Use attaches him; the assert proves the ship he controls is this one.
        Player.m_localPlayer.TeleportTo(helm.position - ship.transform.forward * 2f, ship.transform.rotation, false);
        GameHost.Look("helm");
        GameHost.Key("Use");
        Assert.Equal(ship, Player.m_localPlayer.GetControlledShip());
        return ship;
    }

    [Fact]
    public void PrefabIsTheDrakkarWithoutMastWithBallistasGjallAndRopesAndSkidTuneMovesThem()
    {
        using var s = new Session();
        var prefab = ZNetScene.instance.GetPrefab("Skidbladnir");
        var ship = prefab.GetComponent<Ship>();
        Assert.Null(ship.m_mastObject);
        Assert.DoesNotContain(prefab.GetComponentsInChildren<Transform>(true), t => t.name is "mast" or "sail" or "mastbox_collider" or "ShipTentHolders");
        Assert.DoesNotContain(prefab.GetComponentsInChildren<LineAttach>(true), l => l.transform.parent == prefab.transform);
        var ballistas = prefab.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Ballista_")).ToArray();
        Assert.Equal(4, ballistas.Length);
        Assert.All(ballistas, b => Assert.Null(b.GetComponent<Turret>()));
        // -3.6 is the ballista's default outboard offset, checked before any tuning.
        Assert.Equal(-3.6f, prefab.transform.Find("Ballista_PortFore").localPosition.x, 0.01f);
        foreach (var side in new[] { "Port", "Starboard" })
        {
            Assert.False(prefab.transform.Find("SkidGjall_" + side).gameObject.activeSelf);
            Assert.Equal(6, prefab.transform.Find("SkidRopes_" + side).GetComponentsInChildren<LineAttach>(true).Length);
        }
        Assert.Equal(11f, prefab.transform.Find("SkidGjall_Starboard").localPosition.x, 0.01f);

        s.Console("devcommands");
        s.Console("skid_spawn");
        // Tuning must reach both the prefab and the already spawned ship (checked in the loop
        // below) and be saved to the config file as GjallSide.
        Assert.Contains("ballista outboard 0.9 along", s.Console("skid_tune outboard 0.9"));
        Assert.Contains("gjall side 14 height", s.Console("skid_tune side 14"));
        Assert.Equal("Unknown setting.", s.Console("skid_tune wings 2"));
        foreach (var root in new[] { prefab.transform, Zeppelin().transform })
        {
            Assert.Equal(-4.05f, root.Find("Ballista_PortFore").localPosition.x, 0.01f);
            Assert.Equal(14f, root.Find("SkidGjall_Starboard").localPosition.x, 0.01f);
        }
        Assert.Contains("GjallSide = 14", File.ReadAllText(s.Config.ConfigFilePath));
    }

    [Fact]
    public void SpawnedShipIsAloftAheadAndStaysPutWithOneGjall()
    {
        using var s = new Session();
        var player = Player.m_localPlayer.transform;
        // Captured before Board, which teleports the player to the helm; the ship is expected to
        // spawn at this point, 25 m ahead and 8 m up.
        var ahead = player.position + player.forward * 25f + Vector3.up * 8f;
        Board(s);
        Assert.True(Vector3.Distance(ahead, Pos) < 0.1f);
        Assert.Contains("operational True", s.Console("skid_info"));
        // With only the port gjall harnessed the ship is not operational, so even at Full speed
        // she must not move more than 0.1 m.
        Assert.Contains("Harnessed: port", s.Console("skid_gjall port"));
        GameHost.Run(1f);
        var ship = Zeppelin().transform;
        Assert.True(ship.Find("SkidGjall_Port").gameObject.activeSelf && ship.Find("SkidRopes_Port").gameObject.activeSelf);
        Assert.False(ship.Find("SkidGjall_Starboard").gameObject.activeSelf || ship.Find("SkidRopes_Starboard").gameObject.activeSelf);
        Assert.Contains("operational False", s.Console("skid_info"));
        // Three Forward presses step the speed setting up to Full.
        for (int i = 0; i < 3; i++) GameHost.Key("Forward");
        GameHost.Run(4f);
        Assert.Equal(Ship.Speed.Full, Zeppelin().GetSpeedSetting());
        Assert.True(Vector3.Distance(ahead, Pos) < 0.1f);
    }

    [Fact]
    public void HelmStepsTheSpeedClimbsTurnsAndLeavingStopsTheLift()
    {
        using var s = new Session();
        var ship = Board(s);
        var start = Pos;
        var heading = ship.transform.forward;
        GameHost.Look(Player.m_localPlayer.GetEyePoint() - heading * 20f); // looking aft: the helm takes the keys in the ship's frame, wherever the view points
        EnvMan.instance.m_windDir = -heading; // a head wind of half strength: 12 m/s x (1 - 0.3 x 0.75)
        for (int i = 0; i < 3; i++) GameHost.Key("Forward");
        GameHost.Run(10f);
        Assert.Contains("speed 9.3 m/s, setting Full", s.Console("skid_info"));
        var moved = Pos - start;
        // Cross with the unit heading gives the sideways drift, which must stay under 0.5 m, so
        // the ship flew straight along her starting heading.
        Assert.InRange(Vector3.Dot(moved, heading), 75f, 85f);
        Assert.InRange(Vector3.Cross(moved, heading).magnitude, 0f, 0.5f);
        float y = Pos.y;
        GameHost.Key("Jump", 5f);
        Assert.InRange(Pos.y - y, 15f, 22f);
        Assert.True(Player.m_localPlayer.IsAttachedToShip());
        GameHost.Key("Left", 3f);
        // Holding Left for 3 s must turn the bow between 35 and 60 degrees, which SignedAngle
        // about up reports as negative.
        Assert.InRange(Vector3.SignedAngle(heading, ship.transform.forward, Vector3.up), -60f, -35f);

        // Jump stays held through leaving the helm; once the player is detached, the altitude must
        // hold within 0.1 m over 2 s despite the held key, which shows that lift needs someone at
        // the helm.
        ZInput.Press("Jump");
        GameHost.Run(2f);
        GameHost.Key("Use");
        Assert.False(Player.m_localPlayer.IsAttached());
        GameHost.Run(2f);
        y = Pos.y;
        GameHost.Run(2f);
        ZInput.Release("Jump");
        Assert.InRange(Pos.y - y, -0.1f, 0.1f);
    }

    [Fact]
    public void DescentStopsMinClearanceAboveTheGroundAndTheSea()
    {
        using var s = new Session();
        Board(s);
        GameHost.Key("Crouch", 6f);
        // Six seconds of Crouch must end 2 to 5 m above the terrain rather than at or below it.
        Assert.InRange(Ground(Pos), 2f, 5f);
        Player.m_localPlayer.TeleportTo(new Vector3(10500f, 40f, 0f), Quaternion.identity, true);
        Board(s);
        // The ground here is low, so the second descent ends on the sea clearance instead of the
        // ground clearance.
        Assert.True(ZoneSystem.instance.GetGroundHeight(Pos) < 25f);
        GameHost.Key("Crouch", 8f);
        Assert.InRange(Sea(Pos), 2f, 5f);
    }

    [Fact]
    public void ClimbStopsAtMaxAltitudeAboveTheSea()
    {
        using var s = new Session();
        // Set before boarding so the climb below runs against a ceiling of 50 m above the sea.
        s.Config[new ConfigDefinition("Flight", "MaxAltitude")].BoxedValue = 50f;
        Board(s);
        GameHost.Key("Jump", 14f);
        Assert.InRange(Sea(Pos), 45f, 50f);
    }

    [Fact]
    public void GjallDropTicksThatBurstOnWhatBreaksNotOnPiecesOrCrewDigAndWaitTheCooldown()
    {
        using var s = new Session();
        s.Config[new ConfigDefinition("Bombing", "Radius")].BoxedValue = 25f;
        var ship = Board(s);
        // Targets are placed under the port gjall: a rock with 50 health directly below, a tick 2
        // m to +x and a wood floor piece 2 m to -x, all in the 25 m radius set above.
        var under = ship.transform.Find("SkidGjall_Port").position;
        under.y = ZoneSystem.instance.GetGroundHeight(under);
        var rock = new GameObject("rock").AddComponent<MineRock>();
        rock.transform.position = under;
        rock.gameObject.AddComponent<BoxCollider>();
        rock.m_health = 50f;
        var beast = Object.Instantiate(ZNetScene.instance.GetPrefab("Tick"), under + Vector3.right * 2f, Quaternion.identity);
        var at = under - Vector3.right * 2f;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        var floor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), at, Quaternion.identity).GetComponent<WearNTear>();
        // Baseline terrain sum, compared after the blasts to prove the ground was dug.
        float ground = Terrain(under);

        s.Console("skid_gjall port");
        // Only the port side is harnessed, so the bomb still drops while a message reports the
        // empty side.
        Assert.Equal("Bombs away.", s.Console("skid_bomb"));
        Assert.Contains(MessageHud.instance.m_messages, m => m.text == "No gjall harnessed on this side");
        GameHost.Run(0.5f);
        Assert.Equal("Holding 1 creatures and 2 falling ticks.", s.Console("skid_hold"));
        var held = Named("SkidToxinTick").Select(t => t.transform.position).ToArray();
        GameHost.Run(2f);
        // The first two ticks held must not have moved during the 2 s, so holding freezes falling
        // ticks in place.
        Assert.Equal(held, Named("SkidToxinTick").Take(2).Select(t => t.transform.position));
        Assert.Equal("Released 1 creatures and 3 falling ticks.", s.Console("skid_hold"));
        GameHost.Run(4f);
        Assert.Empty(Named("SkidToxinTick"));
        // Each of the three released ticks bursts once; the rock and the tick are destroyed (Unity
        // null), while the floor piece and the player's health stay intact.
        Assert.Equal(3, Named("fx_fireball_staff_explosion").Length);
        Assert.True(rock == null && beast == null);
        Assert.True(floor != null);
        Assert.Equal(100f, Player.m_localPlayer.GetHealth());
        Assert.True(Terrain(under) < ground - 0.5f);
        // A second drop straight away is refused while the cooldown runs.
        Assert.StartsWith("Not now", s.Console("skid_bomb"));

        s.Console("skid_gjall both");
        GameHost.Run(1f);
        // Puts the player at a ship-local point beside the starboard fore ballista so that Use on
        // it can fire ticks with both gjalls harnessed.
        Player.m_localPlayer.TeleportTo(ship.transform.TransformPoint(new Vector3(1.5f, 3f, 4.5f)), ship.transform.rotation, false);
        GameHost.Look("Ballista_StarboardFore");
        GameHost.Key("Use");
        Assert.NotEmpty(Named("SkidToxinTick"));
    }

    [Fact]
    public void HammerOffersTheKeelOnlyWithTheRecipeKeyAndItBecomesAFlightReadyShip()
    {
        using var s = new Session();
        var me = Player.m_localPlayer;
        s.Console("devcommands");
        GameHost.Give("Hammer", 1);
        GameHost.Key("Hotbar1");
        // Without the recipe unlock the keel cannot be selected for building.
        Assert.False(GameHost.Build("Skidbladnir_Keel"));
        s.Console("skid_recipe_unlock");
        foreach (var (item, n) in new[] { ("CeramicPlate", 30), ("Hook", 4), ("SulfurStone", 10), ("Bilebag", 2), ("Iron", 10) }) GameHost.Give(item, n);
        var view = me.GetEyePoint() + me.transform.forward * 20f + Vector3.up * 5f;
        Assert.True(GameHost.Build("Skidbladnir_Keel"));
        GameHost.Look(view);
        GameHost.Key("Attack");
        // The first placement, with no forge built yet, must produce no ship.
        Assert.Empty(Named("Skidbladnir(Clone)"));
        Assert.True(GameHost.Build("blackforge"));
        GameHost.Look(me.transform.position + me.transform.forward * 4f);
        GameHost.Key("Attack");
        Assert.NotNull(GameObject.Find("blackforge(Clone)"));
        GameHost.Build("Skidbladnir_Keel");
        GameHost.Look(view);
        GameHost.Key("Attack");
        GameHost.Run(3f);
        // With the forge nearby the keel is placed, then replaced by a ship within 5 m of the
        // aimed point; only the hammer remains, so every material was spent.
        Assert.Empty(Named("Skidbladnir_Keel(Clone)"));
        Assert.InRange(Vector3.Distance(Pos, view), 0f, 5f);
        Assert.Contains("operational True", s.Console("skid_info"));
        Assert.Empty(me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name != "$item_hammer"));
        s.Console("skid_recipe_unlock off");
        // Relocking the recipe takes the keel back out of the hammer's build options.
        Assert.False(GameHost.Build("Skidbladnir_Keel"));
    }

    [Fact]
    public void SkidLightningFlashesTheLight()
    {
        using var s = new Session();
        s.Console("devcommands");
        s.Console("skid_lightning 1 5");
        GameHost.Step();
        var bolt = GameObject.Find("SkidLightning").GetComponent<Light>();
        // One frame after the command the light is between 2 and 5 in intensity, and after a
        // further second it has faded to zero.
        Assert.InRange(bolt.intensity, 2f, 5f);
        GameHost.Run(1f);
        Assert.Equal(0f, bolt.intensity);
    }
}
