/*
 * Adds Mistlands-style pieces that no build tool lists yet to the hammer's piece table, once both
 * ObjectDB and ZNetScene exist. Each Awake postfix calls AddToHammer only when the other singleton
 * is already set, so the work runs after whichever wakes second. AddToHammer collects every piece
 * on any tool's table and scans the scene prefabs for keyword matches. It recategorises each
 * match, appends it to the hammer, then clears the cached build-piece list. A shared static flag
 * limits the summary log to one message per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Skidbladnir
{
    // Puts every dvergr/Mistlands piece that no build tool offers yet on the hammer,
    // in the Misc category.
    internal static class DevPieces
    {
        /// <summary>
        /// Matched as substrings of the lowercased prefab name and piece name, so they must stay
        /// lowercase; for example, "blackmarble_floor" matches "blackmarble".
        /// </summary>
        private static readonly string[] Keywords =
            { "dverg", "blackmarble", "mistlands", "yggdrasil" };

        // The build menu's cache.
        private static readonly AccessTools.FieldRef<ObjectDB, List<Piece>> BuildPiecesCache =
            AccessTools.FieldRefAccess<ObjectDB, List<Piece>>("m_buildPieces");

        // ------------------------------------------------------------------

        private static void AddToHammer(ObjectDB db, ZNetScene scene)
        {
            if (!SkidbladnirPlugin.UnlockDvergrPieces.Value) return;
            // With no items, no tool's piece table can be read, so the scan is skipped.
            if (db.m_items == null || db.m_items.Count == 0) return;

            var hammer = db.GetItemPrefab("Hammer")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // Appending to this table's m_pieces is what puts a piece on the hammer.
            if (hammer == null) return;

            // pieces already on some build tool's table are left alone
            var TheirPieces = new HashSet<GameObject>(
                db.m_items
                    .Where(i => i != null)
                    .Select(i => i.GetComponent<ItemDrop>())
                    .Where(d => d != null && d.m_itemData?.m_shared?.m_buildPieces != null)
                    .SelectMany(d => d.m_itemData.m_shared.m_buildPieces.m_pieces)
                    .Where(p => p != null));

            // fallback icon for pieces that have none
            var Icon = scene.GetPrefab("blackmarble_floor")?.GetComponent<Piece>()?.m_icon;

            var Added = new List<string>();

            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // The hammer's own pieces are in this set too, so a repeat call skips prefabs
                // added earlier and adds no duplicates.
                if (TheirPieces.Contains(prefab)) continue;
                // Prefabs with the mod's own name prefix are never added.
                if (prefab.name.StartsWith("Skidbladnir",
                        StringComparison.OrdinalIgnoreCase)) continue;

                var piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;

                string n = prefab.name.ToLowerInvariant();
                string pn = (piece.m_name ?? "").ToLowerInvariant();
                if (!Keywords.Any(k => n.Contains(k) || pn.Contains(k))) continue;

                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_canBeRemoved = true;
                // The fallback can itself be null if blackmarble_floor has no Piece.
                if (piece.m_icon == null) piece.m_icon = Icon;

                hammer.m_pieces.Add(prefab);
                Added.Add(prefab.name);
            }

            // A repeat call that finds nothing new leaves the cache and the log untouched.
            if (Added.Count == 0) return;

            // refresh the build menu, which caches its piece list
            BuildPiecesCache(db)?.Clear();

            // Only the first call that adds pieces logs; later additions are silent.
            if (!_logged)
            {
                _logged = true;
                SkidbladnirPlugin.Log.LogInfo(
                    $"Unlocked {Added.Count} dvergr/Mistlands pieces on the hammer (Misc): " +
                    string.Join(", ", Added));
            }
        }

        private static bool _logged;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ObjectDBAwake
        {
            /// <summary>
            /// Last priority runs this after other postfixes, so pieces they put on tools count as
            /// already offered.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try
                {
                    // A null scene defers the work to the ZNetScene postfix.
                    if (ZNetScene.instance != null)
                        AddToHammer(__instance, ZNetScene.instance);
                }
                catch (Exception e)
                {
                    SkidbladnirPlugin.Log.LogError($"Unlocking dvergr pieces failed: {e}");
                }
            }
        }

        // Whichever of ObjectDB and ZNetScene wakes last does the work.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetSceneAwake
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (ObjectDB.instance != null)
                        AddToHammer(ObjectDB.instance, __instance);
                }
                catch (Exception e)
                {
                    SkidbladnirPlugin.Log.LogError($"Unlocking dvergr pieces failed: {e}");
                }
            }
        }
    }
}
