// Stand-in of Valheim, written from the mod's calls: the dvergr suits with their skins, the dvergr circlet, the sledges
// and the lantern.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class Content
{
    static partial void MakeIvaldi()
    {
        // a suit's skin: a mesh on its own bones, named as the dvergr's; its hat or hood rides on the head's
        foreach (var name in new[] { "DvergerSuitArbalest_Ashlands", "DvergerSuitArbalest", "DvergerSuitFire", "DvergerSuitIce" })
        {
            Item(name, "$item_dvergersuit", ItemType.Chest, 1);
            var skin = Part("attach_skin", ObjectDB.m_items[^1].transform).transform;
            var bones = new List<Transform>();
            var bone = Part("Armature", skin).transform;
            // The game's dvergr suits are skinned to many more bones; here five stand in a single
            // chain.
            foreach (var (b, y) in new[] { ("hip", 0.7f), ("spine3", 0.35f), ("neck", 0.2f), ("head", 0.1f), ("hat1", 0.2f) })
                bones.Add(bone = Part(b, bone, Vector3.up * y).transform);
            var suit = Part(name, skin).AddComponent<SkinnedMeshRenderer>();
            suit.sharedMesh = Mesh.Box(new Vector3(0.8f, 1.8f, 0.6f), name);
            suit.bones = bones.ToArray();
            suit.rootBone = bones[0];
        }
        Item("HelmetDverger", "$item_helmet_dverger", ItemType.Helmet, 1);
        // a sledge's held model: the handle along its length, the head at the far end
        foreach (var (name, word) in new[] { ("SledgeDemolisher", "$item_sledge_demolisher"), ("SledgeIron", "$item_sledge_iron") })
        {
            Item(name, word, ItemType.TwoHandedWeapon, 1);
            var attach = Part("attach", ObjectDB.m_items[^1].transform).transform;
            Box("handle", attach, Vector3.up * 0.7f, new Vector3(0.06f, 1.4f, 0.06f), false);
            Box("head", attach, Vector3.up * 1.4f, new Vector3(0.5f, 0.25f, 0.25f), false);
        }
        Item("Lantern", "$item_lantern", ItemType.Utility, 1);
        Box("default", ObjectDB.m_items[^1].transform, Vector3.zero, new Vector3(0.2f, 0.36f, 0.2f), false);
    }
}
