using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    // A zeppelin keel: the hammer piece that stands for the ship. Once placed, the owner spawns the real ship in
    // its place and deletes the keel.
    internal class ZeppelinKeel : MonoBehaviour
    {
        public const string PrefabName = "Skidbladnir_Keel";

        // The game's cached list of buildable pieces; cleared whenever the hammer's table changes.
        static readonly AccessTools.FieldRef<ObjectDB, List<Piece>> BuildPiecesCache =
            AccessTools.FieldRefAccess<ObjectDB, List<Piece>>("m_buildPieces");

        // While a keel ghost is active it floats at a fixed distance in front of the camera, adjusted by
        // scrolling while holding Alt.
        internal static float AirDistance = -1;

        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        static readonly Action<Player, bool> SetGhostValid = AccessTools.MethodDelegate<Action<Player, bool>>(
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

        /// <summary>
        /// Counts ships this client spawned as owner; it only grows.
        /// </summary>
        internal static int Built;

        public Vector3 SpawnLocal;
        public Quaternion SpawnRot = Quaternion.identity;

        static GameObject _prefab;

        internal static GameObject Prefab { get { return _prefab; } }

        ZNetView _nview;

        static bool _hooked;

        void Start()
        {
            _nview = GetComponent<ZNetView>();
            // Only the owner spawns, so a keel loaded on several clients yields one ship. Views
            // that are missing or not yet valid do nothing.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The placed keel is only a stand-in; its colliders go off before the ship appears.
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;

            SpawnShip();
            // Runs whether or not SpawnShip produced a ship.
            ZNetScene.instance.Destroy(gameObject);
        }

        // A keel with a creator was placed by a player through the hammer's preview.
        bool Previewed()
        {
            var piece = GetComponent<Piece>();
            // A creator of 0 means no player placed it.
            return piece != null && piece.GetCreator() != 0L;
        }

        void SpawnShip()
        {
            var ship = ZeppelinPrefab.Prefab;
            if (ship == null)
            {
                SkidbladnirPlugin.Log.LogError("Zeppelin prefab missing; the keel stays empty");
                return;
            }

            var flight = ship.GetComponent<ZeppelinFlight>();
            var pos = transform.TransformPoint(SpawnLocal);
            // Only the yaw is kept, so the ship spawns level even when the keel was tilted.
            var rot = Quaternion.Euler(0f, (transform.rotation * SpawnRot).eulerAngles.y, 0f);

            // Lift the spawn point so the bottom of the hull clears the ground.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            float bottom = flight != null ? flight.HullCenter.y - flight.HullExtents.y : -2f;
            // Raises the spawn point so the hull's lowest point sits 0.3 m above the ground, and
            // never lowers it. With HullCenter.y 4 and HullExtents.y 3, bottom is 1; on ground at
            // 20 the point becomes at least 19.3, putting the hull floor at 20.3. Without
            // ZeppelinFlight, bottom is -2, so the point is ground + 2.3.
            pos.y = Mathf.Max(pos.y, ground - bottom + 0.3f);

            // A keel that was not placed through the preview rises until nothing solid overlaps the hull.
            if (flight != null && !Previewed())
            {
                int solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                float rose = 0f;
                // Steps up 1 m at a time and gives up at 80 m, so a ship still blocked at 80 m
                // spawns there anyway. The box is 0.3 m larger per axis than the hull, and
                // triggers don't count as solid.
                while (rose < 80f && Physics.CheckBox(pos + Vector3.up * rose + rot * flight.HullCenter,
                    flight.HullExtents + Vector3.one * 0.3f, rot, solids, QueryTriggerInteraction.Ignore))
                {
                    rose += 1f;
                }
                if (rose > 0f)
                {
                    SkidbladnirPlugin.Log.LogInfo($"The new ship rose {rose:F0} m to clear what's over her frame");
                    pos += Vector3.up * rose;
                }
            }

            var go = Instantiate(ship, pos, rot);
            var nv = go.GetComponent<ZNetView>();
            nv.GetZDO().Set("skid_gjall_p", true);
            nv.GetZDO().Set("skid_gjall_s", true);

            Built++;
            SkidbladnirPlugin.Log.LogInfo($"A Skidbladnir was built at {pos}");
        }

        static GameObject Create(ZNetScene scene)
        {
            var prefab = ZeppelinPrefab.Ensure(scene);
            if (prefab == null)
            {
                SkidbladnirPlugin.Log.LogError("No zeppelin prefab; Skidbladnir can't be built with the hammer");
                return null;
            }

            // A vanilla ship constructor piece lends its icon and place effect; the Ashlands one is preferred.
            var station = scene.m_prefabs
                .Where(p => p != null).Select(p => p.GetComponentInChildren<ShipConstructor>(true))
                .Where(c => c != null && c.m_shipPrefab != null && c.GetComponent<Piece>() != null)
                .OrderByDescending(c => c.m_shipPrefab.name == "VikingShip_Ashlands").FirstOrDefault();

            // The keel is a clone of the zeppelin reduced to its model and colliders, so the hammer's ghost
            // shows the ship that will spawn.
            var keel = Prefabs.Clone(prefab, PrefabName);

            TowerPrefab.StripToModelAndColliders(keel);

            // These parts are switched on in the keel so the ghost shows them. A name not found is
            // skipped.
            foreach (var name in new[] { "SkidGjall_Port", "SkidGjall_Starboard", "SkidRopes_Port", "SkidRopes_Starboard" })
            {
                var part = ZeppelinPrefab.FindDeep(keel.transform, name);
                if (part != null) part.gameObject.SetActive(true);
            }

            // GetComponent first, so a clone that already carries a ZNetView is not given a second one.
            var nview = keel.GetComponent<ZNetView>() ?? keel.AddComponent<ZNetView>();
            nview.m_persistent = true;

            keel.AddComponent<ZeppelinKeel>();

            var piece = keel.GetComponent<Piece>() ?? keel.AddComponent<Piece>();
            var like = station != null ? station.GetComponent<Piece>() : null;
            if (like != null) { piece.m_icon = like.m_icon; piece.m_placeEffect = like.m_placeEffect; }
            piece.m_name = "$piece_skid_zeppelin";
            piece.m_description = "$piece_skid_zeppelin_desc";
            // Explicitly the Transport tab, falling back to the cart's category where that tab does not exist.
            piece.m_category = Enum.TryParse<Piece.PieceCategory>("Transport", out var transportTab) ? transportTab
                               : (scene.GetPrefab("Cart")?.GetComponent<Piece>()?.m_category ?? default);
            piece.m_waterPiece = false;
            piece.m_noInWater = false;
            piece.m_groundOnly = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_canBeRemoved = false;
            piece.m_enabled = true;
            piece.m_canRotate = true;
            piece.m_noClipping = false;

            SkidbladnirPlugin.Log.LogInfo($"Created {PrefabName}: the ship's own model as the hammer's preview " +
                $"({keel.GetComponentsInChildren<Collider>(true).Length} colliders), {piece.m_category} tab");
            return keel;
        }

        // Sets the recipe from the config. Called once the ObjectDB is populated and again whenever the
        // cost or station setting changes.
        internal static void ApplyRecipe()
        {
            // Before items are loaded this does nothing. A later ObjectDB hook calls it again.
            if (_prefab == null || ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;

            var piece = _prefab.GetComponent<Piece>();
            piece.m_resources = Items.RecipeCost
                .Select(n => new Piece.Requirement { m_resItem = n.Item, m_amount = n.Amount, m_recover = false })
                .ToArray();
            piece.m_craftingStation = Items.FindStation(ObjectDB.instance, SkidbladnirPlugin.RecipeStation.Value);
        }

        // Adds the keel to the hammer's piece table and clears the game's cached piece list.
        static void AddToHammer(ObjectDB db)
        {
            if (_prefab == null || db == null || db.m_items == null || db.m_items.Count == 0) return;

            var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // Without a hammer table the recipe is still applied.
            if (table == null) { ApplyRecipe(); return; }

            // AddToHammer runs from three hooks, so this check keeps the table from gaining
            // duplicates. The cache is cleared only when the table changed, so the game rebuilds
            // its list.
            if (!table.m_pieces.Contains(_prefab))
            {
                table.m_pieces.Add(_prefab);
                BuildPiecesCache(db)?.Clear();
            }

            ApplyRecipe();
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class ZNetSceneAwake
        {
            /// <summary>
            /// -1 sits below Priority.Last (0), so this runs after every other postfix on
            /// ZNetScene.Awake.
            /// </summary>
            [HarmonyPriority(-1)]
            static void Postfix(ZNetScene __instance)
            {
                try
                {
                    // The keel prefab is built once and reused. It is registered again on each
                    // Awake, because each scene instance has its own prefab list.
                    if (_prefab == null) _prefab = Create(__instance);
                    Prefabs.Register(__instance, _prefab);

                    AddToHammer(ObjectDB.instance);

                    // Awake runs on every world load; the flag keeps the config handlers from
                    // stacking.
                    if (!_hooked)
                    {
                        _hooked = true;
                        // Re-apply the recipe whenever its config changes.
                        SkidbladnirPlugin.RecipeCost.SettingChanged += (s, e) => ApplyRecipe();
                        SkidbladnirPlugin.RecipeStation.SettingChanged += (s, e) => ApplyRecipe();
                    }
                }
                catch (Exception ex)
                {
                    // Keep a failure here from escaping the game's own Awake.
                    SkidbladnirPlugin.Log.LogError("Registering the ship piece failed: " + ex);
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class ObjectDBAwake
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class ObjectDBCopy
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) => AddToHammer(__instance);
        }

        // While the keel is the local player's ghost, the placement point is a fixed distance along the camera's
        // view, kept at least 2.5 m above the ground.
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        static class BuildInTheAir
        {
            static void Postfix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal,
                ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
            {
                if (__instance != Player.m_localPlayer || GameCamera.instance == null) return;

                var ghost = Ghost(__instance);
                if (ghost == null || ghost.GetComponent<ZeppelinKeel>() == null) return;

                // A negative AirDistance means the config has not been read yet. The first keel
                // ghost loads it, clamped to 8–60 m.
                if (AirDistance < 0f)
                    AirDistance = Mathf.Clamp(SkidbladnirPlugin.AirPlaceDistance.Value, 8f, 60f);

                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    AirDistance = Mathf.Clamp(AirDistance + Input.mouseScrollDelta.y * 2f, 8f, 60f);

                var cam = GameCamera.instance.transform;
                point = cam.position + cam.forward * AirDistance;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
                point.y = Mathf.Max(point.y, ground + 2.5f);
                normal = Vector3.up;
                // No piece, heightmap or water surface counts as hit, so the ghost isn't tied to
                // whatever the ray would have touched.
                piece = null;
                heightmap = null;
                waterSurface = null;
                // Reports a hit even when the camera looks at open sky, so a ghost is always
                // shown.
                __result = true;
            }
        }

        // A keel ghost flagged as missing its station becomes valid when the piece's crafting station (if any)
        // is in range of the player.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class ForgeFromThePlayer
        {
            static void Postfix(Player __instance)
            {
                var ghost = Ghost(__instance);
                if (ghost == null || ghost.GetComponent<ZeppelinKeel>() == null
                    || Status(__instance) != Player.PlacementStatus.ExtensionMissingStation) return;

                var station = ghost.GetComponent<Piece>()?.m_craftingStation;
                // A keel with no crafting station passes at once. One whose station is out of
                // range keeps the game's status.
                if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, __instance.transform.position) == null)
                    return;

                Status(__instance) = Player.PlacementStatus.Valid;
                SetGhostValid(__instance, true);
            }
        }

        // The keel is known and buildable only once its recipe is unlocked.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        static class Gate
        {
            static bool Prefix(Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Matches only by the prefab's exact name; any other piece goes through untouched.
                if (piece == null || piece.gameObject.name != PrefabName) return true;
                bool unlocked = TowerAnchor.RecipeUnlocked;
                // Unlocked: every mode except IsKnown falls through to the game's normal resource
                // check. IsKnown answers from the unlock alone.
                if (unlocked && mode != Player.RequirementMode.IsKnown) return true;
                __result = unlocked;
                // While locked, the keel is unknown and unbuildable in every mode.
                return false;
            }
        }
    }
}
