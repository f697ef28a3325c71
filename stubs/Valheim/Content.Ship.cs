// Stand-in of Valheim, written from the mod's calls: the Ashlands drakkar, the ballista turret, the gjall and its tick,
// the pickaxes' dig mark, the effect and sound prefabs the mod names, and for the autotest's trailer a troll, the
// seekers, a black metal chest and a karve.
using UnityEngine;

public static partial class Content
{
    static partial void MakeShip()
    {
        foreach (var name in new[] { "fx_chainlightning_hit", "fx_lightningweapon_hit", "fx_lightningstaffprojectile_hit", "fx_Lightning",
                     "sfx_weapons_lightning_impact", "sfx_StaffLightning_fire", "sfx_gjall_attack_tick_drop", "sfx_gjall_tick_drop",
                     "fx_fireball_staff_explosion", "fx_dynamite_explosion", "fx_siegebomb_explosion", "sfx_bombdynamite_explosion",
                     "sfx_bombsiege_explosion", "fx_turret_fire" })
            Prefabs.Add(Part(name, s_holder, default, "effect"));

        // The drakkar: a hull 9 m wide and 30 m long with its deck 3 m up, the helm on a raised stern deck, a mast with its sail
        // and stays.
        var go = Prefab("VikingShip_Ashlands", "vehicle");
        go.AddComponent<Rigidbody>().mass = 3000f;
        // In the game the drakkar's hull is a shaped mesh; here it is a single box.
        Box("hull", go.transform, new Vector3(0f, 1.5f, 0f), new Vector3(9f, 3f, 30f));
        Box("sterndeck", go.transform, new Vector3(0f, 3.6f, -12.5f), new Vector3(6f, 1.2f, 5f));
        var ship = go.AddComponent<Ship>();
        ship.m_mastObject = Box("mast", go.transform, new Vector3(0f, 10f, 2f), new Vector3(0.6f, 14f, 0.6f), false);
        ship.m_sailObject = Box("sail", ship.m_mastObject.transform, new Vector3(0f, 2f, 0.5f), new Vector3(10f, 8f, 0.1f), false);
        Part("mastbox_collider", go.transform, new Vector3(0f, 4f, 2f)).AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        Box("ShipTentHolders", go.transform, new Vector3(0f, 3.5f, 6f), new Vector3(4f, 1f, 0.2f), false);
        foreach (var (name, z) in new[] { ("Rope_Forestay", 15f), ("Rope_Backstay", -15f) })
        {
            var rope = Part(name, go.transform);
            rope.AddComponent<LineRenderer>().widthMultiplier = 0.05f;
            rope.AddComponent<LineAttach>().m_attachments.AddRange(new[] { ship.m_mastObject.transform, Part("Tie" + name, go.transform, new Vector3(0f, 3.5f, z)).transform });
        }
        var helm = Box("helm", go.transform, new Vector3(0f, 4.8f, -12f), new Vector3(0.6f, 1.2f, 0.6f));
        ship.m_shipControlls = helm.AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;
        ship.m_shipControlls.m_attachPoint = Part("attachpoint", go.transform, new Vector3(0f, 4.2f, -12.8f)).transform;
        ship.m_shipControlls.m_detachOffset = new Vector3(0f, 0f, -1f);

        // The ballista: a casing, the turning body, the neck that aims, its eye, and the bolt shown loaded or not.
        var turret = Prefab("piece_turret", "piece");
        Box("base", turret.transform, new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 1.4f));
        var t = turret.AddComponent<Turret>();
        t.m_turretBody = Part("body", turret.transform, new Vector3(0f, 0.8f, 0f)).transform;
        t.m_turretNeck = Part("neck", t.m_turretBody, new Vector3(0f, 0.5f, 0f)).transform;
        t.m_eye = Part("eye", t.m_turretNeck, new Vector3(0f, 0.2f, 0.9f)).transform;
        t.m_turretBodyArmed = Box("armed", t.m_turretNeck, Vector3.zero, new Vector3(1.2f, 0.4f, 1.8f), false);
        t.m_turretBodyUnarmed = Box("unarmed", t.m_turretNeck, Vector3.zero, new Vector3(1.2f, 0.3f, 1.6f), false);
        t.m_shootEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefabs.Find(p => p.name == "fx_turret_fire") } };

        // The gjall, a flying beast with its body about the hip, and the tick it carries.
        Creature("Gjall", "$enemy_gjall", 1500f, new Vector3(4f, 3f, 6f), 4f).m_flying = true;
        Creature("Tick", "$enemy_tick", 10f, new Vector3(0.5f, 0.4f, 0.7f), 0.3f);
        Creature("Troll", "$enemy_troll", 600f, new Vector3(2.5f, 3f, 2.5f), 2.5f);
        Creature("Seeker", "$enemy_seeker", 200f, new Vector3(1f, 1f, 1.6f), 1f);
        Creature("SeekerBrute", "$enemy_seekerbrute", 1500f, new Vector3(2f, 2f, 3f), 1.5f);
        Piece("piece_chest_blackmetal", "$piece_chestblackmetal", new Vector3(1.6f, 1f, 0.8f), "Iron", 6, false);

        // The karve: a small open boat with a hull 3 m wide and 10 m long.
        var karve = Prefab("Karve", "vehicle");
        karve.AddComponent<Rigidbody>().mass = 800f;
        Box("hull", karve.transform, new Vector3(0f, 0.6f, 0f), new Vector3(3f, 1.2f, 10f));
        karve.AddComponent<Ship>();

        // A pickaxe that hits the ground digs a small pit.
        var dig = Prefab("pickaxe_dig", "terrain").AddComponent<TerrainOp>();
        dig.m_settings = new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raiseDelta = -0.5f, m_square = false };
        foreach (var i in ObjectDB.m_items)
            if (i.name.StartsWith("Pickaxe")) i.GetComponent<ItemDrop>().m_itemData.m_shared.m_spawnOnHitTerrain = dig.gameObject;
    }

    private static Character Creature(string name, string word, float health, Vector3 size, float hip)
    {
        var go = Prefab(name, "character");
        go.AddComponent<Rigidbody>();
        var body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up * hip;
        body.radius = size.y * 0.5f;
        body.height = size.z;
        // Direction 2 lays the capsule along z, so each creature's body is one box on a lengthwise
        // capsule, not the game's own model and colliders.
        body.direction = 2;
        var visual = Part("Visual", go.transform);
        visual.AddComponent<Animator>();
        Box("body", Part("Hip", visual.transform, Vector3.up * hip).transform, Vector3.zero, size, false);
        var c = go.AddComponent<Character>();
        c.m_name = word;
        c.m_health = health;
        c.m_faction = Character.Faction.MistlandsMonsters;
        go.AddComponent<MonsterAI>();
        return c;
    }
}
