using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Skidbladnir
{
    // The grappling hook. If the game already has a grappling item it is used;
    // otherwise SkidGrapplingHook is cloned from SpearChitin and given a recipe
    // built from the config.
    internal static class Items
    {
        public const string HookPrefab = "SkidGrapplingHook";
        public const string HookSource = "SpearChitin";

        // an item and an amount, parsed from a config cost string
        internal class Need
        {
            public ItemDrop Item;
            public int Amount;
            /// <summary>
            /// Throws on a null Item; Parse never adds one.
            /// </summary>
            public string Name => Item.m_itemData.m_shared.m_name;
        }

        private const string RecipeName = "Recipe_SkidGrapplingHook";

        private static GameObject _hook;
        private static Recipe _recipe;
        private static GameObject _vanillaHook;

        // shallow copy of an object via object.MemberwiseClone
        private static readonly Func<object, object> CloneObject =
            o => AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(o, null);
        private static readonly Action<ObjectDB> UpdateRegisters =
            AccessTools.MethodDelegate<Action<ObjectDB>>(
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"));

        /// <summary>
        /// Each unresolved name is warned about once per process, although the cost properties
        /// re-parse on every read.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        internal static GameObject Hook => _hook;

        // the grappling item found in the game, if any
        internal static GameObject VanillaHook => _vanillaHook;

        // the prefab name the rest of the mod should use
        internal static string HookPrefabName =>
            _vanillaHook != null ? _vanillaHook.name : HookPrefab;

        /// <summary>
        /// This token must match the name GetHook gives the clone.
        /// </summary>
        internal static string HookItemName =>
            _vanillaHook != null
                ? _vanillaHook.GetComponent<ItemDrop>().m_itemData.m_shared.m_name
                : "$item_skid_grapplinghook";

        // ------------------------------------------------------------------

        // Finds (and caches) the game's own grappling item among the item prefabs,
        // ignoring our clone.
        internal static GameObject FindVanillaHook(IEnumerable<GameObject> prefabs)
        {
            // Once found, the game's hook is never searched for again.
            if (_vanillaHook != null) return _vanillaHook;
            // Excluding the clone keeps it from being taken for the game's own item.
            var items = prefabs
                .Where(p => p != null && p.name != HookPrefab &&
                            p.GetComponent<ItemDrop>() != null)
                .ToList();

            bool Grapples(GameObject p)
            {
                var proj = p.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack?.m_attackProjectile;
                var hit = proj != null ? proj.GetComponent<Projectile>()?.m_spawnOnHit : null;
                // The true argument makes inactive children count too.
                return hit != null && hit.GetComponentInChildren<GrapplingPoint>(true) != null;
            }

            // first a "grappl" name of a usable type, then anything whose projectile
            // spawns a GrapplingPoint, then any "grappl" name
            _vanillaHook =
                items.FirstOrDefault(p => NameMentionsGrapple(p) && CanBeGrapple(p)) ??
                items.FirstOrDefault(Grapples) ??
                items.FirstOrDefault(NameMentionsGrapple);
            return _vanillaHook;
        }

        private static bool _logged;

        // called by the ObjectDB patches: registers our item and recipe
        private static void Register(ObjectDB db)
        {
            try
            {
                // An empty database is skipped; the next Awake or copy tries again.
                if (db.m_items == null || db.m_items.Count == 0) return;

                // the game has a grappling item - its own recipe does the job
                if (FindVanillaHook(db.m_items) != null) { LogChoice(db); return; }

                // our own copy of SpearChitin
                var Hook = GetHook(db.GetItemPrefab(HookSource));
                if (Hook == null) { SkidbladnirPlugin.Log.LogError("'SpearChitin' not found; no grappling hook"); return; }

                // Awake and CopyOtherDB both call this, so every add is guarded against
                // duplicates.
                if (!db.m_items.Contains(Hook))
                {
                    db.m_items.Add(Hook);
                    // Called after the add so the database's registers include the hook.
                    UpdateRegisters(db);
                }
                // Built once; the station and costs below are reassigned on every call, so config
                // changes apply at the next Register.
                if (_recipe == null)
                {
                    _recipe = ScriptableObject.CreateInstance<Recipe>();
                    _recipe.name = RecipeName;
                    _recipe.m_item = Hook.GetComponent<ItemDrop>();
                    _recipe.m_amount = 1;
                    _recipe.m_minStationLevel = 1;
                }
                // Null means no station is needed.
                _recipe.m_craftingStation = FindStation(db, SkidbladnirPlugin.HookStation.Value);
                _recipe.m_resources = Parse(db, SkidbladnirPlugin.HookRecipe.Value).Select(
                    r => new Piece.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_recover = true })
                    .ToArray();
                if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
                LogChoice(db);
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogError($"Registering the grappling hook failed: {e}");
            }
        }

        // logs the chosen hook and the resolved costs, once
        private static void LogChoice(ObjectDB db)
        {
            // Runs once per process, whichever path reaches it first.
            if (_logged) return;
            _logged = true;

            // the hook's recipe, if any
            Recipe hookRecipe = db.m_recipes.FirstOrDefault(
                x => x != null && x.m_item != null && x.m_item.name == HookPrefabName);
            string wants = hookRecipe == null ? "no recipe" :
                $"{(hookRecipe.m_craftingStation != null ? hookRecipe.m_craftingStation.name : "no station")} lvl {hookRecipe.m_minStationLevel}: " +
                string.Join(", ", hookRecipe.m_resources.Where(x => x.m_resItem != null)
                    .Select(x => $"{x.m_amount} {x.m_resItem.name}"));

            // the config's cost strings, resolved
            string Show(string text) =>
                string.Join(", ", Parse(db, text).Select(
                    n => $"{n.Amount} {n.Item.name} ({n.Name} = {Loc.L(n.Name)})"));

            SkidbladnirPlugin.Log.LogInfo(
                $"Ivaldi wants: {HookPrefabName} ({HookItemName} = {Loc.L(HookItemName)}); {wants}");
            SkidbladnirPlugin.Log.LogInfo(
                $"Hull cost: {Show(SkidbladnirPlugin.HullCost.Value)}");
            SkidbladnirPlugin.Log.LogInfo(
                $"Hooks: {Show($"{SkidbladnirPlugin.HookItem.Value}:{TowerAnchor.HooksNeeded}")}; toxin: {Show($"{SkidbladnirPlugin.ToxinItem.Value}:{SkidbladnirPlugin.ToxinAmount.Value}")}");
            SkidbladnirPlugin.Log.LogInfo(
                $"Ship recipe: {Show(SkidbladnirPlugin.RecipeCost.Value)}");
        }

        // ------------------------------------------------------------------

        // the hook item: a clone of the source item (cached)
        internal static GameObject GetHook(GameObject source)
        {
            // Returns the cached clone whatever the source; with no cache and a null source,
            // returns null.
            if (_hook != null || source == null) return _hook;

            var hook = Prefabs.Clone(source, HookPrefab);
            var drop = hook.GetComponent<ItemDrop>();

            // the clone SHARES its ItemData.SharedData object with the source item;
            // give it a copy of its own, or the rename renames SpearChitin too
            var shared = (ItemDrop.ItemData.SharedData)CloneObject(drop.m_itemData.m_shared);
            drop.m_itemData.m_shared = shared;
            shared.m_name = "$item_skid_grapplinghook";
            shared.m_description = "$item_skid_grapplinghook_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Stacks up to 10, with a single quality level.
            shared.m_maxStackSize = 10;
            shared.m_maxQuality = 1;
            shared.m_weight = 3f;
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_value = 0;

            _hook = hook;
            SkidbladnirPlugin.Log.LogInfo($"Created SkidGrapplingHook from {source.name}");
            return _hook;
        }

        // a station by prefab name, token or "$piece_" token; an unknown name is a log line
        internal static CraftingStation FindStation(ObjectDB db, string name)
        {
            // A null or blank name means no station, and no warning is logged.
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            var Found = db.m_recipes
                .Where(r => r != null && r.m_craftingStation != null)
                .Select(r => r.m_craftingStation)
                .FirstOrDefault(s =>
                    string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.m_name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.m_name, "$piece_" + name, StringComparison.OrdinalIgnoreCase));
            // Stations that no recipe uses are looked up as scene prefabs, but only once ZNetScene
            // exists.
            if (Found == null && ZNetScene.instance != null)
                Found = ZNetScene.instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (Found == null)
                SkidbladnirPlugin.Log.LogWarning(
                    $"Crafting station '{name}' not found; none needed");
            return Found;
        }

        internal static List<Need> Parse(ObjectDB db, string text)
        {
            var Needs = new List<Need>();
            if (db == null) return Needs;
            // For example, "Wood:10, Iron:2" gives two Needs. "Wood", "Wood:x" and "Wood:1:2" are
            // dropped silently; zero and negative amounts pass through.
            foreach (var entry in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var Parts = entry.Split(':');
                if (Parts.Length != 2 || !int.TryParse(Parts[1].Trim(), out int Amount)) continue;
                string name = Parts[0].Trim();
                // The exact prefab name is tried first, then the token "$item_" + name, ignoring
                // case.
                var Item = db.GetItemPrefab(name)?.GetComponent<ItemDrop>()
                    ?? db.m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()).FirstOrDefault(i =>
                        i != null && string.Equals(i.m_itemData.m_shared.m_name, "$item_" + name, StringComparison.OrdinalIgnoreCase));
                // fallback: the shortest item whose name contains the text
                if (Item == null)
                {
                    string Low = name.ToLowerInvariant();
                    Item = db.m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()).Where(i =>
                           i != null && (i.name.ToLowerInvariant().Contains(Low) ||
                               (i.m_itemData.m_shared.m_name ?? "").ToLowerInvariant().Contains(Low)))
                       .OrderBy(i => i.name.Length).FirstOrDefault();
                    if (Item != null && Warned.Add(name))
                        SkidbladnirPlugin.Log.LogWarning($"Item '{name}' not found by name; using {Item.name} ({Item.m_itemData.m_shared.m_name})");
                }
                // An unresolved entry is dropped, so the list can be shorter than the text.
                if (Item == null) { if (Warned.Add(name)) SkidbladnirPlugin.Log.LogWarning($"Item '{name}' not found"); continue; }
                Needs.Add(new Need { Item = Item, Amount = Amount });
            }
            return Needs;
        }

        // the costs, from the config
        internal static List<Need> Toxin =>
            Parse(ObjectDB.instance, $"{SkidbladnirPlugin.ToxinItem.Value}:" +
                                     Mathf.Max(1, SkidbladnirPlugin.ToxinAmount.Value));
        /// <summary>
        /// These lists are empty while ObjectDB.instance is null.
        /// </summary>
        internal static List<Need> Hull =>
            Parse(ObjectDB.instance, SkidbladnirPlugin.HullCost.Value);
        internal static List<Need> RecipeCost =>
            Parse(ObjectDB.instance, SkidbladnirPlugin.RecipeCost.Value);

        // the anchor's hook cost
        internal static Need QuestHook => Parse(ObjectDB.instance,
            $"{SkidbladnirPlugin.HookItem.Value}:{TowerAnchor.HooksNeeded}").FirstOrDefault();

        internal static string QuestHookName => QuestHook?.Name ?? HookItemName;

        internal static string QuestHookPrefab => QuestHook?.Item.name ?? HookPrefabName;

        // true if the prefab name or the item name contains "grappl"
        internal static bool NameMentionsGrapple(GameObject p) =>
            p.name.IndexOf("grappl", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name ?? "")
                .IndexOf("grappl", StringComparison.OrdinalIgnoreCase) >= 0;

        // materials and ammo are not grapples
        internal static bool CanBeGrapple(GameObject p)
        {
            // No null check here: callers pass only prefabs that have an ItemDrop.
            switch (p.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return false;
                default:
                    return true;
            }
        }

        // Put the registrations back each time the database is built or copied.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ObjectDBAwake { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => Register(__instance); }

        /// <summary>
        /// A copied database gets the item and recipe added again.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDBCopy { [HarmonyPriority(Priority.Last)] private static void Postfix(ObjectDB __instance) => Register(__instance); }
    }
}
