/*
 * Checks, inside an in-process Session, how the mod resolves configured items, adds its hook
 * recipe, terrain-op templates and dev pieces, translates its texts, and shares settings between a
 * server and a client. Most tests apply settings through Set with world: false and before
 * GameHost.StartWorld, so the world starts with those settings. They then read the results from
 * console answers, from ObjectDB and from the client's settings, config file and messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Skidbladnir.Tests;

public class ItemsSyncTests
{
    /// <summary>
    /// Each caller passes the value in the entry's own type, for example 20f for SpeedFull and a
    /// bool for UnlockDvergrPieces.
    /// </summary>
    private static void Set(Session s, string section, string key, object value) => s.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    [Fact]
    public void QuestCostsResolveByPrefabItemWordOrShortestNameAndTheHookIsMadeFromSpearChitin()
    {
        using var s = new Session(world: false);
        // Iron matches by prefab name, spear_chitin by the item word in $item_spear_chitin, and
        // pickaxe by the shortest matching name. Nothing matches no item and drops out of the list
        // Ivaldi reads out.
        Set(s, "Quest", "HullCost", "Iron:2,spear_chitin:1,pickaxe:1,Nothing:3");
        // With an unknown HookItem the mod makes its own SkidGrapplingHook and asks for four of
        // them.
        Set(s, "Quest", "HookItem", "NoSuchThing");
        GameHost.StartWorld();
        s.Console("devcommands");
        Assert.Contains("Ivaldi wants, in order: 2 Iron, 1 Abyssal harpoon, 1 Iron pickaxe; 4 Grappling Hook (SkidGrapplingHook);", s.Console("skid_tower"));

        var db = ObjectDB.instance;
        Assert.Equal("$item_spear_chitin", db.GetItemPrefab("SpearChitin").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        var recipe = db.m_recipes.Single(r => r.name == "Recipe_SkidGrapplingHook");
        Assert.Equal("blackforge", recipe.m_craftingStation.name);
        // The recipe's resources are compared in order, as the amount followed by the prefab name.
        Assert.Equal("4 Iron, 1 Chain, 10 LinenThread, 2 Carapace", string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
    }

    [Fact]
    public void TheGamesOwnHookIsUsedAProjectileThatGrapplesBeforeAMaterialNamedSo()
    {
        using var s = new Session(world: false);
        Set(s, "Quest", "HookItem", "NoSuchThing");
        // Builds a material whose item word is rope and a Harpoon whose projectile spawns a
        // GrapplingPoint on hit. The expected hook is the Harpoon, so a grappling projectile ranks
        // above a material with a matching name.
        Content.Item("GrapplingRope", "$item_rope", ItemType.Material, 10);
        var point = Content.Prefab("harpoon_point", "effect");
        point.AddComponent<GrapplingPoint>();
        var bolt = Content.Prefab("harpoon_bolt", "item");
        bolt.AddComponent<Projectile>().m_spawnOnHit = point;
        Content.Item("Harpoon", "$item_harpoon", ItemType.OneHandedWeapon, 1).m_attack.m_attackProjectile = bolt;
        GameHost.StartWorld();
        s.Console("devcommands");
        Assert.Contains("; 4 $item_harpoon (Harpoon);", s.Console("skid_tower"));
        // When the game supplies a hook, no SkidGrapplingHook prefab or recipe is added.
        Assert.Null(ObjectDB.instance.GetItemPrefab("SkidGrapplingHook"));
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_SkidGrapplingHook");
    }

    [Fact]
    public void TerrainOpTemplatesAreInTheObjectDbListAndByHash()
    {
        using var s = new Session();
        // Both lists are private on ObjectDB, so they are read through reflection.
        object Field(string name) => typeof(ObjectDB).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ObjectDB.instance);
        var byHash = (Dictionary<int, TerrainOp>)Field("m_terrainOpsByHash");
        var ours = ((List<TerrainOp>)Field("m_terrainOps")).Where(o => o.name.StartsWith("SkidTerrainOp_")).ToList();
        Assert.Equal(13, ours.Count);
        // The dictionary is keyed by the name's GetStableHashCode. A template missing from it
        // throws on lookup and fails the test, and Same rejects any other instance stored under
        // that key.
        Assert.All(ours, o => Assert.Same(o, byHash[o.name.GetStableHashCode()]));
    }

    [Fact]
    public void DevPiecesAreOnTheHammersMiscTabAndRemovableOnlyWhenUnlocked()
    {
        // A new Session for each value, disposed at the end of the pass, so the locked case leaves
        // nothing behind for the unlocked one.
        foreach (bool unlock in new[] { false, true })
        {
            using var s = new Session(world: false);
            Set(s, "Dev", "UnlockDvergrPieces", unlock);
            GameHost.StartWorld();
            GameHost.Give("Hammer", 1);
            GameHost.Key("Hotbar1");
            // The && stops at the first failed build, so while the pieces are locked only the
            // secret door is tried.
            Assert.Equal(unlock, GameHost.Build("dvergrtown_secretdoor") && GameHost.Build("yggdrasil_wood_wall"));
            var piece = ZNetScene.instance.GetPrefab("dvergrtown_secretdoor").GetComponent<Piece>();
            Assert.Equal(unlock, piece.m_canBeRemoved && piece.m_category == Piece.PieceCategory.Misc);
        }
    }

    [Fact]
    public void EveryTextOfTheModReadsInEnglishAfterALanguageIsSetUp()
    {
        using var s = new Session();
        // A non-English language is set first, and the mod's texts must still come out in English
        // afterwards.
        Localization.instance.SetupLanguage("Deutsch");
        var texts = typeof(SkidbladnirPlugin).Assembly.GetType("Skidbladnir.Loc").GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral).Select(f => (string)f.GetValue(null)).ToList();
        Assert.Contains("$enemy_skid_eldergjall", texts);
        // Every literal constant on Loc is checked: it must translate to something other than
        // itself, either as written or with _1 appended.
        Assert.All(texts, t => Assert.True(Localization.instance.Localize(t) != t || Localization.instance.Localize(t + "_1") != t + "_1", t));
        Assert.Equal("Ivaldi and the Elder Gjall", Localization.instance.Localize("$npc_skid_ivaldi and the $enemy_skid_eldergjall"));
    }

    [Fact]
    public void AClientUsesTheServersSettingsUnsavedIsToldOfAnotherVersionAndGetsItsOwnBackOnLeaving()
    {
        using var s = new Session();
        Set(s, "Flight", "SpeedFull", 20f);
        Set(s, "Ivaldi", "Scale", 2f);
        // A fake client joins while this game acts as the server. Registering the sync RPC before
        // PeerInfo captures the package the server sends back, which carries the SpeedFull of 20
        // and Scale of 2 set just above.
        var client = ZNet.instance.Connect();
        ZPackage sent = null;
        client.Register<ZPackage>("Skidbladnir_Sync", (_, p) => sent = p);
        var info = new ZPackage();
        info.Write(7L);
        info.Write("Client");
        info.Write(Vector3.zero);
        client.Invoke("PeerInfo", info);
        Assert.NotNull(sent);

        // The same process now plays the client. Its local values of 5 and 1 differ from those in
        // the captured package, so the asserts show which values come from the server.
        GameHost.Leave();
        Set(s, "Flight", "SpeedFull", 5f);
        Set(s, "Ivaldi", "Scale", 1f);
        var server = GameHost.JoinServer();
        server.Invoke("Skidbladnir_Sync", sent);
        GameHost.Step(2);
        Assert.Equal(20f, s.Setting("Flight", "SpeedFull"));
        // SpeedFull takes the server's 20 while Scale keeps the local 1, and the file still holds
        // 5, so the server's values live in memory only.
        Assert.Equal(1f, s.Setting("Ivaldi", "Scale"));
        Assert.Contains("SpeedFull = 5", File.ReadAllText(s.Config.ConfigFilePath));
        Assert.DoesNotContain(MessageHud.instance.m_messages, m => m.text.Contains("version"));

        // an older server, the same settings again: the version is shown, and the player's own values stay the ones kept
        var old = Encoding.Latin1.GetString(sent.GetArray()).Replace(SkidbladnirPlugin.Version, "0.9.0");
        server.Invoke("Skidbladnir_Sync", new ZPackage(Encoding.Latin1.GetBytes(old)));
        GameHost.Step(2);
        Assert.Contains(MessageHud.instance.m_messages, m => m.type == MessageHud.MessageType.Center && m.text.Contains("the server has version 0.9.0, you have 1.0.2"));

        GameHost.Leave();
        // Leaving the server restores the player's own 5.
        Assert.Equal(5f, s.Setting("Flight", "SpeedFull"));
    }

    [Fact]
    public void OnAServerOnlyAnAdminWithTheSettingOnMayCheat()
    {
        using var s = new Session(world: false);
        var server = GameHost.JoinServer();
        s.Console("devcommands");
        var admins = new ZPackage();
        // An admin list with one entry, the local user's platform ID.
        admins.Write(1);
        admins.Write(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        Set(s, "Dev", "AdminCheatsOnServers", true);
        Assert.Contains("Cheats are not enabled", s.Console("skid_sites"));
        server.Invoke("AdminList", admins);
        // Listed as admin with the setting on, the player can run the command; turning the setting
        // off locks the command again.
        Assert.Contains("No tower raised yet.", s.Console("skid_sites"));
        Set(s, "Dev", "AdminCheatsOnServers", false);
        Assert.Contains("Cheats are not enabled", s.Console("skid_sites"));
    }
}
