// Stand-in of Valheim, written from the mod's calls: items, inventories, the object database, recipes, pieces and effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's item, inventory, object database, recipe, piece and effect classes with small
/// working bodies. An item's per-stack values sit in its ItemData, and its name, type, stack limit
/// and other fixed traits sit in a SharedData that clones keep referring to. Inventory keeps items
/// in a list with grid positions, filling matching stacks before a free slot. ObjectDB sets its
/// static instance on Awake and indexes item prefabs by the stable hash of their names, rebuilding
/// that index in Awake and CopyOtherDB. Crafting stations join a static list while enabled, so the
/// range lookup only sees enabled stations.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20,
            Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_teleportable = true;
            public int m_value;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public GameObject m_spawnOnHitTerrain;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Vector2Int m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_pickedUp;

        /// <summary>A copy of the item; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private int EmptySlots() => m_width * m_height - m_inventory.Count;
    private bool FindEmptySlot(out Vector2Int pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2Int(x, y); return true; }
        pos = default;
        return false;
    }
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    /// <summary>Onto stacks of the same item first, the rest into a free slot; false, and nothing added, when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => Mathf.Max(0, max - i.m_stack)) + EmptySlots() * max;
        if (room < item.m_stack) return false;
        foreach (var i in m_inventory.Where(i => Stacks(i, item) && i.m_stack < max))
        {
            int n = Mathf.Min(item.m_stack, max - i.m_stack);
            i.m_stack += n;
            if ((item.m_stack -= n) == 0) return true;
        }
        if (!FindEmptySlot(out var pos)) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>A new stack of the item the database has by that prefab name, in a free slot.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isHome = false)
    {
        var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
        if (drop == null || !FindEmptySlot(out var pos)) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.gameObject;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
        }
    }
}

/// <summary>Every item prefab and recipe of the game, and the registers built from them.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private List<Piece> m_buildPieces = new List<Piece>();
    private List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    private Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    /// <summary>Items by name hash; the terrain ops the items make when they hit the ground, by name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items.Where(i => i != null)) m_itemByHash[item.name.GetStableHashCode()] = item;
        foreach (var op in m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_spawnOnHitTerrain)
                     .Where(g => g != null).Select(g => g.GetComponent<TerrainOp>()).Where(o => o != null && !m_terrainOps.Contains(o)))
            m_terrainOps.Add(op);
        m_terrainOpsByHash.Clear();
        foreach (var op in m_terrainOps.Where(o => o != null)) m_terrainOpsByHash[op.name.GetStableHashCode()] = op;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
    public Recipe GetRecipe(ItemDrop.ItemData item)
        => m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>The pieces of every build tool's table, gathered once and kept until the list is cleared.</summary>
    internal List<Piece> BuildPieces()
    {
        if (m_buildPieces.Count == 0)
            m_buildPieces.AddRange(m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .Where(t => t != null).SelectMany(t => t.m_pieces).Where(p => p != null).Select(p => p.GetComponent<Piece>()).Where(p => p != null).Distinct());
        return m_buildPieces;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
    public bool m_allowedInDungeons;
    public bool m_groundOnly;
    public bool m_noClipping;
    public bool m_clipEverything;
    public bool m_waterPiece;
    public bool m_noInWater;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator");
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
        m_nview.GetZDO().Set("creatorPlatformUserID", platformUserID.ToString());
    }
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private void OnEnable() => s_allStations.Add(this);
    private void OnDisable() => s_allStations.Remove(this);

    /// <summary>The nearest live station of that name whose build range reaches the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
        => s_allStations.Where(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild)
            .OrderBy(s => Vector3.Distance(s.transform.position, point)).FirstOrDefault();
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
}

public class GrapplingPoint : MonoBehaviour { }

/// <summary>Effects made together: each enabled prefab, where asked.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceID = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
