/*
 * Plays Ivaldi's quest inside a Session. Raised starts a world, applies settings and teleports to
 * site 0 until Ivaldi exists. Face, Hand and ElderBy then stand the player beside him, hand him
 * items through the first hotbar key, or fly the player out to a ship harness with an elder gjall
 * placed there. The tests set stages with skid_stage and skid_reset and read them back through
 * skid_tower, skid_info, ZDO flags and Chat's NPC texts. They cover his prefab, his tether to the
 * deck, elder gjall spawning, damage and capture, boarding from the hoist, and his look as its
 * settings change live.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Skidbladnir.Tests;

public class IvaldiTests
{
    private static GameObject[] All(string name) => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
        .Where(v => v.IsValid() && Utils.GetPrefabName(v.gameObject) == name).Select(v => v.gameObject).ToArray();
    /// <summary>
    /// Single throws unless exactly one exists, so Ivaldi and Tower double as checks that the tower
    /// raised him once. Ship allows none and returns null until the hull is given.
    /// </summary>
    private static GameObject Ivaldi => All("Skidbladnir_Ivaldi").Single();
    private static Transform Tower => All("Skidbladnir_Tower").Single().transform;
    private static GameObject Ship => All("Skidbladnir").SingleOrDefault();
    private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    private static Player Me => Player.m_localPlayer;
    private static string Said => Chat.NpcTexts.TryGetValue(Ivaldi, out var text) ? text : "";

    /// <summary>A world whose tower has risen at site 0, settings first.</summary>
    private static Session Raised(params (string key, object value)[] settings)
    {
        var s = new Session();
        GameHost.Run(3f);
        s.Console("devcommands");
        // Each key is written as Section.Key and split at the dot. The settings land before
        // skid_tp, so the tower is raised with them already in place.
        foreach (var (key, value) in settings) s.Config[new ConfigDefinition(key.Split('.')[0], key.Split('.')[1])].BoxedValue = value;
        s.Console("skid_tp 0");
        // Allows up to twelve Run(1f) calls for Ivaldi to appear. There is no assert here, so a
        // tower that never rises shows up later as a throw from Ivaldi or Tower.
        for (int i = 0; i < 12 && All("Skidbladnir_Ivaldi").Length == 0; i++) GameHost.Run(1f);
        return s;
    }

    /// <summary>The player on the deck beside Ivaldi, on a side where nothing stands between them, looking at him.</summary>
    private static void Face()
    {
        // Tries four sides 1.6 units out, in this order. If none gives Ivaldi as the hover object,
        // the player stays on the last side and the checks that follow fail.
        foreach (var side in new[] { Tower.right, Tower.forward, -Tower.forward, -Tower.right })
        {
            Me.TeleportTo(Ivaldi.transform.position + side * 1.6f, Quaternion.identity, false);
            GameHost.Look("Skidbladnir_Ivaldi");
            if (Me.GetHoverObject() == Ivaldi) return;
        }
    }

    /// <summary>Items given into the first hotbar slot and handed to him with its key; what he says.</summary>
    private static string Hand(string item, int amount)
    {
        Face();
        GameHost.Give(item, amount);
        GameHost.Key("Hotbar1");
        return Said;
    }

    private static int Count(string item) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    /// <summary>The player out beside a harness point, flying, and an elder gjall put there with skid_gjall_here.</summary>
    private static void ElderBy(Session s, string side)
    {
        var harness = Ship.transform.Find("SkidGjall_" + side).position;
        if (!Me.m_flying) s.Console("fly");
        // Places the player twenty-five units out from the harness, along the ship's negative
        // right for Port and positive right for Starboard, and 1.7 units lower. Looking back at
        // the harness aims skid_gjall_here at it.
        Me.TeleportTo(harness + Ship.transform.right * (side == "Port" ? -25f : 25f) - Vector3.up * 1.7f, Quaternion.identity, false);
        GameHost.Look(harness);
        Assert.StartsWith("Elder gjall at", s.Console("skid_gjall_here"));
    }

    [Fact]
    public void IvaldiIsTheFirstDvergrClonedAndTheTowerKeepsHimOnHisDeck()
    {
        using var s = Raised();
        var prefab = ZNetScene.instance.GetPrefab("Skidbladnir_Ivaldi");
        Assert.Equal("$npc_skid_ivaldi", prefab.GetComponent<Humanoid>().m_name);
        Assert.Contains(prefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "IvaldiNpc");
        Assert.Null(prefab.GetComponent<CharacterDrop>());
        Assert.Null(prefab.GetComponent<NpcTalk>());
        var ai = prefab.GetComponent<MonsterAI>();
        Assert.False(ai.m_sleeping || ai.m_enableHuntPlayer || ai.m_viewRange > 0f);
        // His home on the deck, in tower space. Pushed twelve units along the tower's forward, he
        // must be back within three units of home after Run(1.5f).
        var home = Tower.TransformPoint(new Vector3(7.8f, 40.6f, -10f));
        Assert.True(Vector3.Distance(Ivaldi.transform.position, home) < 3f);
        Ivaldi.transform.position += Tower.forward * 12f;
        GameHost.Run(1.5f);
        Assert.True(Vector3.Distance(Ivaldi.transform.position, home) < 3f);
    }

    [Fact]
    public void UseOnHimSaysWhatHeWantsNextAndHisHoverTextShowsTheStage()
    {
        using var s = Raised();
        Face();
        GameHost.Step();
        // The last line of the hover text names what the current stage wants: A hull at stage 0,
        // Something to calm a gjall at stage 2.
        Assert.Equal("Ivaldi\n[<color=yellow><b>E</b></color>] Talk\n[<color=yellow><b>1-8</b></color>] Give item\n<color=#c0c0c0>A hull</color>", Hud.instance.m_hoverName);
        GameHost.Key("Use");
        Assert.StartsWith("A visitor, up here? Then you may as well be useful.", Said);
        Assert.EndsWith("the kind they make for the hot lands to the south.", Said);
        s.Console("skid_stage 2");
        GameHost.Run(1f);
        GameHost.Key("Use");
        Assert.StartsWith("A leashed gjall will thrash", Said);
        Assert.EndsWith("Something to calm a gjall</color>", Hud.instance.m_hoverName);
    }

    [Fact]
    public void GivingTakesTheHullThenTheHooksThenTheToxinAndTheHullMoorsTheShip()
    {
        using var s = Raised();
        // Thirty plates are taken in full and move the quest to stage 1. The hull then moors the
        // ship straight above the tower: within 0.1 horizontally and more than 40 up.
        Assert.StartsWith("There. A hull worthy of the name.", Hand("CeramicPlate", 30));
        Assert.Equal(0, Count("CeramicPlate"));
        Assert.StartsWith("Stage 1: Barbs for the ballistas.", s.Console("skid_tower"));
        var moored = Ship.transform.position - Tower.position;
        Assert.True(new Vector2(moored.x, moored.z).magnitude < 0.1f && moored.y > 40f);
        Assert.StartsWith("A leashed gjall will thrash", Hand("Hook", 4));
        Assert.Equal(0, Count("Hook"));
        Assert.StartsWith("Stage 2:", s.Console("skid_tower"));
        Assert.StartsWith("The barbs are coated and the ballistas loaded.", Hand("SulfurStone", 10));
        Assert.Equal(0, Count("SulfurStone"));
        Assert.StartsWith("Stage 3: Two gjall, one to each side.", s.Console("skid_tower"));
    }

    [Fact]
    public void AnUnrelatedItemGetsHisRefusalAndAfterTheEndAnythingHisFarewell()
    {
        using var s = Raised();
        Assert.Equal("And what would I do with that?", Hand("Wood", 1));
        // A refused item stays in the inventory. After stage 5 the same Wood draws the farewell
        // and is still kept.
        Assert.Equal(1, Count("Wood"));
        s.Console("skid_stage 5");
        GameHost.Run(1.5f);
        GameHost.Key("Hotbar1");
        Assert.StartsWith("She is yours now", Said);
        Assert.Equal(1, Count("Wood"));
    }

    [Fact]
    public void ATooSmallDeliveryOfPlatesOrHooksIsTakenTowardsTheBillAndOfTheToxinNotAtAll()
    {
        using var s = Raised();
        // The reply is picked from several lines, so any of those listed passes.
        Assert.Contains(Hand("CeramicPlate", 10), new[] { "That is a start. A small one.", "Not nearly enough. Keep at it.", "She will need far more than that." });
        // Short deliveries of plates and hooks are taken in full but leave the stage unchanged,
        // and ten plates do not yet produce a ship.
        Assert.Equal(0, Count("CeramicPlate"));
        Assert.StartsWith("Stage 0:", s.Console("skid_tower"));
        Assert.Null(Ship);
        s.Console("skid_stage 1");
        Assert.Contains(Hand("Hook", 2), new[] { "Good, sharp ones. Halfway there.", "Good, sharp ones. Better. More barbs!" });
        Assert.Equal(0, Count("Hook"));
        Assert.StartsWith("Stage 1:", s.Console("skid_tower"));
        s.Console("skid_stage 2");
        Assert.Contains(Hand("SulfurStone", 5), new[] { "That would not calm a goat. Bring more.", "Not nearly enough. I said a heap.", "Is that all? The beast will laugh at us." });
        // Too little sulfur is not taken at all, so all five stay in the inventory.
        Assert.Equal(5, Count("SulfurStone"));
        Assert.StartsWith("Stage 2:", s.Console("skid_tower"));
    }

    [Fact]
    public void SkidStageSetsTheQuestSkidResetClearsItAndAWrongNumberGetsTheUsage()
    {
        using var s = Raised();
        // A missing number, a number above 5, a negative number and a word all get the usage line.
        foreach (var line in new[] { "skid_stage", "skid_stage 6", "skid_stage -1", "skid_stage two" })
            Assert.Equal("Usage: skid_stage <0-5>", s.Console(line));
        Assert.Equal("Stage 2: Something to calm a gjall. The zeppelin returns to its mooring.", s.Console("skid_stage 2"));
        Assert.StartsWith("Stage 2: Something to calm a gjall. Elder gjall nearby: 0.", s.Console("skid_tower"));
        Assert.True(Ship != null);
        Assert.Equal("Stage 4: One more gjall. The zeppelin returns to its mooring.", s.Console("skid_stage 4"));
        // Stage 4 stands for one gjall caught: the port flag is set and the starboard flag is not.
        Assert.True(Zdo(Ship).GetBool("skid_gjall_p") && !Zdo(Ship).GetBool("skid_gjall_s"));
        Assert.Equal("Stage 0: A hull.", s.Console("skid_reset"));
        // The ship disappears only after a step, not as soon as the command runs.
        GameHost.Step();
        Assert.Null(Ship);
        Assert.Contains("Quest complete: False.", s.Console("skid_tower"));
    }

    [Fact]
    public void ElderGjallIsABiggerStrongerGjallTheTowerSendsFromStageThreeUntilTheShipFlies()
    {
        using var s = Raised(("Elder Gjall.SpawnInterval", 1f), ("Elder Gjall.SpawnChance", 1f), ("Elder Gjall.MaxNearTower", 2));
        var (gjall, elder) = (ZNetScene.instance.GetPrefab("Gjall"), ZNetScene.instance.GetPrefab("Skidbladnir_ElderGjall"));
        Assert.Equal(gjall.transform.localScale * 2f, elder.transform.localScale);
        Assert.Equal(gjall.GetComponent<Character>().m_health * 3f, elder.GetComponent<Character>().m_health);
        // With interval 1 and chance 1, nothing spawns before stage 3. After Run(4f) at stage 3,
        // the MaxNearTower of 2 caps the count at exactly two.
        GameHost.Run(2f);
        Assert.Empty(All("Skidbladnir_ElderGjall"));
        s.Console("skid_stage 3");
        GameHost.Run(4f);
        Assert.Equal(2, All("Skidbladnir_ElderGjall").Length);
        Assert.Contains("Elder gjall nearby: 2.", s.Console("skid_tower"));
        s.Config[new ConfigDefinition("Elder Gjall", "MaxNearTower")].BoxedValue = 5;
        s.Console("skid_stage 5");
        GameHost.Run(3f);
        // Raising the cap to 5 at stage 5 brings no more elders, so spawning stops once the ship
        // flies.
        Assert.Equal(2, All("Skidbladnir_ElderGjall").Length);

        s.Console("skid_elder");
        // skid_elder adds one regardless of the stage and the cap.
        Assert.Equal(3, All("Skidbladnir_ElderGjall").Length);
        Assert.EndsWith(", holding still", s.Console("skid_gjall_here hold"));
        // Hold disables the MonsterAI of the elder it places, which is how this one is picked out
        // of the three; its position must not change over Run(1f).
        var held = All("Skidbladnir_ElderGjall").Single(e => !e.GetComponent<MonsterAI>().enabled);
        var at = held.transform.position;
        GameHost.Run(1f);
        Assert.Equal(at, held.transform.position);
    }

    [Fact]
    public void AnElderGjallFliesAtThePlayerAndHitsHarderByDamageMultiplier()
    {
        using var s = new Session();
        s.Console("devcommands");
        // Steps up to 300 times until the player's health changes, then destroys the beast and
        // returns the health lost. A result of 0 means no hit came in time.
        float Hit(GameObject beast)
        {
            float before = Me.GetHealth();
            for (int i = 0; i < 300 && Me.GetHealth() == before; i++) GameHost.Step();
            ZNetScene.instance.Destroy(beast);
            GameHost.Step();
            return before - Me.GetHealth();
        }
        var normal = Hit(Object.Instantiate(ZNetScene.instance.GetPrefab("Gjall"), Me.transform.position + new Vector3(6f, -3f, 0f), Quaternion.identity));
        Assert.True(normal > 0f);
        GameHost.Look(Me.transform.position + Me.transform.forward * 10f);
        s.Console("skid_gjall_here");
        var elder = All("Skidbladnir_ElderGjall").Single();
        Assert.True(Vector3.Distance(elder.transform.position, Me.transform.position) > 3f);
        // The elder's hit must equal the plain Gjall's times 1.75, within 0.01; a plain hit of 10
        // requires 17.5.
        Assert.Equal(normal * 1.75f, Hit(elder), 0.01f);
    }

    [Fact]
    public void AnElderByEachHarnessIsShotReeledInAndHarnessedAndBothCompleteTheQuest()
    {
        using var s = Raised();
        s.Console("skid_stage 3");
        ElderBy(s, "Starboard");
        // The aft starboard ballista's body part. Its resting rotation is stored so the test can
        // show it turns by more than 10 degrees once the elder is near.
        var aim = Ship.transform.Find("Ballista_StarboardAft").GetComponentsInChildren<Transform>().First(t => t.name == "body");
        var rest = aim.localRotation;
        GameHost.Run(1f);
        Assert.True(Quaternion.Angle(rest, aim.localRotation) > 10f);
        Assert.Contains(Scene.Objects(), o => o.name == "SkidCaptureLine" && o.activeInHierarchy);
        // Six more runs allow the elder to be reeled in and harnessed: the starboard flag is set,
        // the elder is gone and the centre message is shown.
        GameHost.Run(6f);
        Assert.True(Zdo(Ship).GetBool("skid_gjall_s"));
        Assert.Empty(All("Skidbladnir_ElderGjall"));
        Assert.Contains((MessageHud.MessageType.Center, "The gjall is harnessed!"), MessageHud.instance.m_messages);
        Assert.StartsWith("One side holds!", Said);
        Assert.StartsWith("Stage 4:", s.Console("skid_tower"));

        ElderBy(s, "Port");
        // The port elder then completes both sides: the ship is operational, the tower's skid_done
        // is set and the recipe's global key is on.
        GameHost.Run(7f);
        Assert.Contains("operational True", s.Console("skid_info"));
        Assert.StartsWith("She flies!", Said);
        Assert.Contains((MessageHud.MessageType.Center, "Skidbladnir is ready to fly!"), MessageHud.instance.m_messages);
        Assert.True(Zdo(Tower.gameObject).GetBool("skid_done"));
        Assert.True(ZoneSystem.instance.GetGlobalKey("skid_zeppelin_recipe"));
        Assert.Contains("Quest complete: True. Ship recipe unlocked for this world: True", s.Console("skid_tower"));
    }

    [Fact]
    public void AnElderOnTheSideAlreadyHarnessedIsNotCaptured()
    {
        using var s = Raised();
        s.Console("skid_stage 4");
        ElderBy(s, "Port");
        GameHost.Run(7f);
        // At stage 4 the port side is already harnessed, so the elder beside it stays and is not
        // counted toward the starboard side instead.
        Assert.False(Zdo(Ship).GetBool("skid_gjall_s"));
        Assert.Single(All("Skidbladnir_ElderGjall"));
        Assert.StartsWith("Stage 4:", s.Console("skid_tower"));
    }

    [Fact]
    public void UseOnTheHoistsHookPutsThePlayerOnTheMooredShipsDeck()
    {
        using var s = Raised();
        s.Console("skid_stage 1");
        GameHost.Run(1f);
        // The hook is the first child of the tower's Boarding part; the player stands two units to
        // its side and looks at it.
        var hook = Tower.Find("Boarding").GetChild(0);
        Me.TeleportTo(hook.position + Tower.right * 2f, Quaternion.identity, false);
        GameHost.Look("dvergrprops_hooknchain");
        GameHost.Step();
        Assert.Equal("[<color=yellow><b>E</b></color>] Climb aboard Skidbladnir", Hud.instance.m_hoverName);
        GameHost.Key("Use");
        GameHost.Run(1f);
        Assert.Equal(Ship.GetComponent<global::Ship>(), Me.GetStandingOnShip());
        var aboard = Ship.transform.InverseTransformPoint(Me.transform.position);
        // The player must be standing on that ship, within one unit of its centre on its own x and
        // z axes.
        Assert.True(Mathf.Abs(aboard.x) < 1f && Mathf.Abs(aboard.z) < 1f);
    }

    [Fact]
    public void HisLookWearsTheSuitHoodSledgeAndLanternAndFollowsTheSettingsLive()
    {
        using var s = Raised();
        GameHost.Run(1f);
        var iv = Ivaldi.transform;
        Transform Part(string name) => iv.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        var body = iv.GetComponent<VisEquipment>().m_bodyModel.bones;
        var suit = Part("ivaldi_suit").GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Equal("DvergerSuitArbalest_Ashlands", suit.name);
        Assert.Equal(new[] { "hip", "spine3", "neck", "ivaldi_fold", "ivaldi_fold" }, suit.bones.Select(b => b.name));
        // The first three suit bones must be the body's own bones; the two fold bones come after
        // them.
        Assert.All(suit.bones.Take(3), b => Assert.Contains(b, body));
        Assert.True(Part("ivaldi_hood") != null);
        Assert.Equal("hip", Part("ivaldi_lantern on the belt").parent.name);
        Assert.Null(Part("ivaldi_pickaxe on the back"));
        var sledge = Part("r.hand").Cast<Transform>().Single(t => !t.name.StartsWith("r."));
        // The sledge's world height scale is a product of three factors: 0.45 × 1.35 × 0.78 ≈
        // 0.474, where 1.35 is his own scale, checked below.
        Assert.Equal(0.45f * 1.35f * 0.78f, sledge.lossyScale.y, 0.01f);
        // his fingers round the handle, HammerGrip (0.15) of its 1.525 m from the butt
        var fist = Part("r.hand").GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("r.") && t.name != "r.hand").Aggregate(Vector3.zero, (a, t) => a + t.position) / 10f;
        // sledge.up has length one, so the cross product's length is the fist's distance from the
        // handle's axis, which must be under 0.06.
        Assert.True(Vector3.Cross(fist - sledge.position, sledge.up).magnitude < 0.06f);
        // The dot product gives the distance along the axis. Divided by the scaled handle length,
        // 1.525 × 0.474 ≈ 0.723, it must come to about 0.15, which is roughly 0.11 units from the
        // butt.
        Assert.Equal(0.15f, Vector3.Dot(fist - sledge.position, sledge.up) / (1.525f * sledge.lossyScale.y), 0.05f);
        Assert.Equal(1.35f, iv.localScale.y, 0.01f);

        s.Config[new ConfigDefinition("Ivaldi", "Suit")].BoxedValue = "DvergerSuitFire";
        s.Config[new ConfigDefinition("Ivaldi", "Head")].BoxedValue = "Hat";
        s.Config[new ConfigDefinition("Ivaldi", "BackTool")].BoxedValue = true;
        s.Config[new ConfigDefinition("Ivaldi", "Scale")].BoxedValue = 2f;
        GameHost.Run(1f);
        suit = Part("ivaldi_suit").GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Equal("DvergerSuitFire", suit.name);
        // The fire suit binds a body bone where the first suit had a fold bone, and its fifth bone
        // is hat1.
        Assert.Contains(suit.bones[3], body);
        Assert.Equal("hat1", suit.bones[4].name);
        Assert.Null(Part("ivaldi_hood"));
        Assert.Equal("spine3", Part("ivaldi_pickaxe on the back").parent.name);
        Assert.Equal(2f, iv.localScale.y, 0.01f);

        s.Config[new ConfigDefinition("Ivaldi", "CustomLook")].BoxedValue = false;
        // With CustomLook off, after Run(2.5f) the suit and lantern are gone and the right hand
        // holds only its own bones, with no sledge.
        GameHost.Run(2.5f);
        Assert.Null(Part("ivaldi_suit"));
        Assert.Null(Part("ivaldi_lantern on the belt"));
        Assert.All(Part("r.hand").Cast<Transform>(), t => Assert.StartsWith("r.", t.name));
    }
}
