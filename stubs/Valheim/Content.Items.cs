// Stand-in of Valheim, written from the mod's calls: the items the mod's defaults name, the hammer and its pieces, and
// the black forge.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class Content
{
    public static PieceTable HammerPieces { get; private set; }

    /// <summary>
    /// Unlike the game's items, which carry their own meshes and icons, each item here is a box
    /// with only its name, type and stack size set, and only the buckler has a recipe.
    /// </summary>
    static partial void MakeItems()
    {
        foreach (var (name, word) in new[] { ("CeramicPlate", "ceramicplate"), ("Hook", "hook"), ("SulfurStone", "sulfurstone"),
                     ("Bilebag", "bilebag"), ("Iron", "iron"), ("Chain", "chain"), ("LinenThread", "linenthread"), ("Carapace", "carapace"),
                     ("Wood", "wood") })
            Item(name, "$item_" + word, ItemType.Material, 50);
        var spear = Item("SpearChitin", "$item_spear_chitin", ItemType.OneHandedWeapon, 1);
        spear.m_damages.m_pierce = 30f;
        spear.m_attack.m_attackProjectile = Prefab("projectile_spear_chitin", "item");
        spear.m_attack.m_attackProjectile.AddComponent<Projectile>();
        foreach (var (name, tier) in new[] { ("PickaxeAntler", 1), ("PickaxeBronze", 2), ("PickaxeIron", 3), ("PickaxeBlackMetal", 4) })
        {
            var pick = Item(name, "$item_" + name.ToLowerInvariant(), ItemType.TwoHandedWeapon, 1);
            pick.m_damages.m_pickaxe = 20f * tier;
            pick.m_skillType = Skills.SkillType.Pickaxes;
        }
        Item("DvergerHairMale", "$item_dvergerhair", ItemType.Customization, 1);

        HammerPieces = ScriptableObject.CreateInstance<PieceTable>();
        HammerPieces.name = "_HammerPieceTable";
        var hammer = Item("Hammer", "$item_hammer", ItemType.Tool, 1);
        hammer.m_buildPieces = HammerPieces;
        hammer.m_useDurability = true;

        var forge = Piece("blackforge", "$piece_blackforge", new Vector3(2f, 2f, 2f), "Iron", 10);
        forge.AddComponent<CraftingStation>().m_name = "$piece_blackforge";
        Item("ShieldCarapaceBuckler", "$item_shield_carapace_buckler", ItemType.Shield, 1);
        var buckler = ScriptableObject.CreateInstance<Recipe>();
        buckler.name = "Recipe_ShieldCarapaceBuckler";
        buckler.m_item = ObjectDB.m_items[^1].GetComponent<ItemDrop>();
        buckler.m_craftingStation = forge.GetComponent<CraftingStation>();
        buckler.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.m_items.Find(i => i.name == "Carapace").GetComponent<ItemDrop>(), m_amount = 10 } };
        ObjectDB.m_recipes.Add(buckler);
        // hidden dvergr and Mistlands pieces, on no build tool
        foreach (var name in new[] { "dvergrtown_secretdoor", "yggdrasil_wood_wall" })
        {
            var piece = Piece(name, "$piece_" + name, new Vector3(2f, 2f, 0.5f), onHammer: false).GetComponent<Piece>();
            piece.m_category = global::Piece.PieceCategory.Furniture;
            piece.m_canBeRemoved = false;
        }
        Piece("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.5f, 2f), "Wood", 1);
    }

    /// <summary>An item prefab: in the object database and the scene's prefabs, a small box to look at.</summary>
    public static ItemDrop.ItemData.SharedData Item(string name, string word, ItemType type, int stack)
    {
        var go = Prefab(name, "item");
        Box("model", go.transform, Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), false);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = word;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        ObjectDB.m_items.Add(go);
        return shared;
    }

    /// <summary>A building piece on the hammer: a box of that size that wears and can be hit, at its cost.</summary>
    public static GameObject Piece(string name, string word, Vector3 size, string resource = null, int amount = 0, bool onHammer = true)
    {
        var go = Prefab(name, "piece");
        Box("model", go.transform, Vector3.up * size.y * 0.5f, size);
        var piece = go.AddComponent<Piece>();
        piece.m_name = word;
        if (resource != null)
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.m_items.Find(i => i.name == resource).GetComponent<ItemDrop>(), m_amount = amount } };
        go.AddComponent<WearNTear>();
        if (onHammer) HammerPieces.m_pieces.Add(go);
        return go;
    }
}
