// Stand-in of Valheim, written from the mod's calls: the black marble, stone and dvergr pieces the tower is built of
// (not on the hammer), the dvergr folk, and the Mistlands' trees, rocks and pickables.
using System.Linq;
using UnityEngine;

public static partial class Content
{
    static partial void MakeTower()
    {
        foreach (var (name, x, y, z) in new[] {
                     ("blackmarble_2x2x2", 2f, 2f, 2f), ("blackmarble_2x2x1", 2f, 1f, 2f), ("blackmarble_1x1", 1f, 1f, 1f), ("blackmarble_2x1x1", 2f, 1f, 1f),
                     ("blackmarble_2x2_enforced", 2f, 2f, 2f), ("blackmarble_floor", 2f, 0.5f, 2f), ("blackmarble_floor_large", 4f, 0.5f, 4f),
                     ("blackmarble_tile_floor_2x2", 2f, 0.1f, 2f), ("blackmarble_column_3", 1f, 6f, 1f), ("blackmarble_column_2", 1f, 4f, 1f),
                     ("blackmarble_column_1", 1f, 2f, 1f), ("blackmarble_tip", 2f, 1f, 2f), ("blackmarble_head_big01", 2f, 2f, 2f),
                     ("blackmarble_base_2", 2f, 1f, 2f), ("blackmarble_slope_1x2", 1f, 2f, 2f), ("stone_wall_2x1", 2f, 1f, 1f),
                     ("stone_wall_1x1", 1f, 1f, 1f), ("stone_floor_2x2", 2f, 0.5f, 2f), ("stone_pillar", 1f, 2f, 1f) })
            Snaps(Stone(name, new Vector3(x, y, z)), new Vector3(x, y, z));
        // a curtain hangs 1.6 m down from the ring line it is hung on
        foreach (var (name, x, y, z) in new[] {
                     ("blackmarble_head01", 1f, 1f, 1f), ("blackmarble_head02", 1f, 1f, 1f), ("blackmarble_post01", 0.5f, 2f, 0.5f),
                     ("piece_dvergr_metal_wall_2x2", 2f, 2f, 0.2f), ("piece_dvergr_pole", 0.3f, 2f, 0.3f), ("dvergrprops_curtain", 2f, 1.6f, 0.1f),
                     ("dvergrprops_banner", 1f, 4f, 0.1f), ("dvergrprops_wood_pole", 0.3f, 4f, 0.3f), ("dvergrprops_wood_beam", 4f, 0.3f, 0.3f),
                     ("dvergrprops_wood_floor", 2f, 0.2f, 4f), ("dvergrtown_wood_crane", 4f, 8f, 4f), ("dvergrtown_wood_support", 1f, 4f, 1f),
                     ("dvergrprops_hooknchain", 0.3f, 3f, 0.3f) })
            Stone(name, new Vector3(x, y, z));
        foreach (var name in new[] { "dvergrprops_lantern", "dvergrprops_lantern_standing" })
        {
            var light = Part("light", Stone(name, new Vector3(0.4f, name.EndsWith("standing") ? 2f : 0.6f, 0.4f)).transform, new Vector3(0f, 0.4f, 0f));
            light.AddComponent<Light>().color = new Color(1f, 0.7f, 0.4f);
            light.AddComponent<LightFlicker>();
            light.AddComponent<LightLod>();
        }
        // a quarter turn of the spiral stair, 1 m up: it starts on its pivot's +z side and ends on its -x side, its tread
        // climbing round in four steps of a quarter metre, a step above the one before it
        var stair = Stone("piece_dvergr_spiralstair", new Vector3(4f, 1f, 4f));
        var treads = stair.transform.Find("model");
        treads.localPosition = new Vector3(-2f, 0.5f, 2f);
        Object.DestroyImmediate(treads.GetComponent<BoxCollider>());
        foreach (var p in new[] { new Vector3(0f, 0f, 4f), new Vector3(-1f, 0f, 4f), new Vector3(-4f, 1f, 0f), new Vector3(-4f, 1f, 1f) })
            Part("_snappoint", stair.transform, p).tag = "snappoint";
        // The game's spiral stair is a shaped mesh; here its tread is four box colliders.
        for (int k = 0; k < 4; k++)
        {
            var out_ = Quaternion.Euler(0f, -101.25f - 22.5f * k, 0f) * Vector3.right;
            float top = 0.25f * k - 0.125f;
            var step = Part("step", stair.transform, out_ * 2f + Vector3.up * (top - 0.5f) / 2f, "piece");
            step.transform.localRotation = Quaternion.LookRotation(out_);
            step.AddComponent<BoxCollider>().size = new Vector3(0.75f, top + 0.5f, 3.2f);
        }
        var demister = Prefab("dverger_demister", "effect");
        demister.AddComponent<Demister>();
        Part("forcefield", demister.transform).AddComponent<ParticleSystemForceField>().endRange = 30f;

        var hair = ObjectDB.m_items.Find(i => i.name == "DvergerHairMale");
        foreach (var name in new[] { "DvergerMageSupport", "DvergerMage", "Dverger" })
        {
            var go = Prefab(name, "character");
            var body = go.AddComponent<Rigidbody>();
            body.mass = 60f;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.7f, 0f);
            capsule.height = 1.4f;
            capsule.radius = 0.35f;   // as wide as his body's box
            Part("EyePos", go.transform, new Vector3(0f, 1.3f, 0f));
            var visual = Part("Visual", go.transform);
            var hip = Part("hip", Part("Armature", visual.transform).transform, new Vector3(0f, 0.7f, 0f)).transform;
            var spine = Part("spine3", hip, new Vector3(0f, 0.35f, 0f)).transform;
            Part("head", Part("neck", spine, new Vector3(0f, 0.2f, 0f)).transform, new Vector3(0f, 0.1f, 0f));
            // The game's dvergr have a full rig; this skeleton has only a hip, spine, neck, head,
            // and arms ending in two-joint fingers.
            var vis = go.AddComponent<VisEquipment>();
            // each arm down from the shoulder to the hand and its fingers, the hand holding what is equipped
            foreach (var (side, x) in new[] { ("r.", 1f), ("l.", -1f) })
            {
                var hand = spine;
                foreach (var (bone, at) in new[] { ("shoulder", new Vector3(x * 0.1f, 0.1f, 0f)), ("upperarm", new Vector3(x * 0.12f, 0f, 0f)),
                             ("lowerarm", new Vector3(0f, -0.25f, 0f)), ("hand", new Vector3(0f, -0.22f, 0f)) })
                    hand = Part(side + bone, hand, at).transform;
                foreach (var (finger, z) in new[] { ("thumb", 0.05f), ("index", 0.03f), ("middle", 0.01f), ("ring", -0.01f), ("little", -0.03f) })
                    Part(side + finger + "2", Part(side + finger + "1", hand, new Vector3(x * (finger == "thumb" ? 0.03f : 0f), -0.06f, z)).transform, new Vector3(0f, -0.03f, 0f));
                if (x > 0) vis.m_rightHand = hand; else vis.m_leftHand = hand;
            }
            var model = Part("body", visual.transform).AddComponent<SkinnedMeshRenderer>();
            model.sharedMesh = Mesh.Box(new Vector3(0.7f, 1.4f, 0.5f), name);
            model.localBounds = new Bounds(new Vector3(0f, 0.7f, 0f), new Vector3(0.7f, 1.4f, 0.5f));
            model.bones = visual.GetComponentsInChildren<Transform>(true).Where(t => t != visual.transform && t != model.transform).ToArray();
            model.rootBone = hip;
            vis.m_bodyModel = model;
            var npc = go.AddComponent<Humanoid>();
            npc.m_name = "$enemy_dvergr";
            npc.m_faction = Character.Faction.Dverger;
            npc.m_health = 400f;
            npc.m_randomShield = new[] { hair };
            go.AddComponent<MonsterAI>().m_sleeping = true;
            go.AddComponent<CharacterDrop>();
            go.AddComponent<NpcTalk>();
        }

        // what grows and lies about in the Mistlands: each networked, and each taken down as the game does
        Nature("YggaShoot1", new Vector3(1f, 8f, 1f)).AddComponent<TreeBase>().m_health = 100f;
        Nature("YggaShoot_log", new Vector3(1f, 1f, 6f)).AddComponent<TreeLog>();
        Nature("MineRock_Copper", new Vector3(3f, 2f, 3f)).AddComponent<MineRock>().m_health = 50f;
        Nature("rock1_mistlands", new Vector3(6f, 4f, 6f)).AddComponent<MineRock5>().m_health = 100f;
        Nature("Pickable_Mushroom_JotunPuffs", new Vector3(0.3f, 0.3f, 0.3f), false).AddComponent<Pickable>();
    }

    /// <summary>A piece the tower is built of: the game has it, the hammer doesn't offer it. Its level-of-detail group
    /// draws the box up close.</summary>
    private static GameObject Stone(string name, Vector3 size)
    {
        var go = Piece(name, "$piece_" + name, size, onHammer: false);
        go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, go.GetComponentsInChildren<Renderer>()) });
        return go;
    }

    /// <summary>Snap points at two opposite corners of the box.</summary>
    private static void Snaps(GameObject piece, Vector3 size)
    {
        Part("_snappoint", piece.transform, new Vector3(-size.x / 2f, 0f, -size.z / 2f)).tag = "snappoint";
        Part("_snappoint", piece.transform, new Vector3(size.x / 2f, size.y, size.z / 2f)).tag = "snappoint";
    }

    private static GameObject Nature(string name, Vector3 size, bool collide = true)
    {
        var go = Prefab(name, "static_solid");
        Box("model", go.transform, Vector3.up * size.y * 0.5f, size, collide);
        return go;
    }
}
