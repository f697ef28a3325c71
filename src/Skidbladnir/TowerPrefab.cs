/*
 * Builds the tower prefab once and caches it, out of cloned game pieces. Get caches what Create
 * returns. Create picks fallback parts from name lists and sets up a persistent, distant ZNetView
 * root. If the setting is on, it lays out the stonework through Design and Turret. It then drops
 * generated pieces that a blueprint replaces, adds the blueprint's pieces and a boarding trigger.
 * Every piece comes through P or MakePart, which clone a prefab, strip it and measure it with
 * GridBounds over VisibleBounds; Place then scales that template so the measured bounds fill a
 * requested box. P reads the static _scene that Create sets, so Create must run before Catalog,
 * and ResolveSpiral must run before QuadrantDir returns resolved quadrants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    /// <summary>
    /// The tower out of the game's own black marble and dvergr pieces: octagonal rings of 2x2x2 blocks,
    /// a timber deck on top and a turret beside the shaft with the game's spiral stair.
    /// </summary>
    internal static class TowerPrefab
    {
        /// <summary>The game's own pieces; only the model, snap points and solid colliders are kept.</summary>
        private class Part
        {
            /// <summary>
            /// The stripped clone that every placement instantiates.
            /// </summary>
            public GameObject Template;
            /// <summary>
            /// Grid bounds in the piece's own space at unit scale; Place divides by their size and
            /// offsets by their centre.
            /// </summary>
            public Bounds Bounds;
            /// <summary>
            /// The prefab name, given to every instance; Create's blueprint filter compares
            /// instance names against it.
            /// </summary>
            public string Source;
        }

        /// <summary>
        /// Height of the first stair piece above the turret centre; step i stands at SpiralBase +
        /// i, so the steps rise one metre each.
        /// </summary>
        public const float SpiralBase = 0.5f;
        /// <summary>
        /// A shaft window row and the lowest row of shaft lights both sit at this height.
        /// </summary>
        public const float Footing = 12f;
        /// <summary>
        /// Number of stair pieces: the last stands at 0.5 + 39 = 39.5, just under DeckTop.
        /// ResolveSpiral also counts back from it to find the first yaw.
        /// </summary>
        public const int SpiralSteps = 40;

        /// <summary>
        /// Set by Create and Design; P looks prefabs up in it.
        /// </summary>
        private static ZNetScene _scene;

        /// <summary>
        /// Tangent and cosine of 22.5°, half the 45° angle between octagon faces.
        /// </summary>
        private const float Tan22 = 0.41421357f;
        private const float Cos22 = 0.9238795f;

        public const string PrefabName = "Skidbladnir_Tower";
        public const string GeometryName = "Geometry";

        /// <summary>
        /// Only a non-null result is kept, so after a failed Create the next Get tries again.
        /// </summary>
        private static GameObject _prefab;

        /// <summary>
        /// Misses are stored as null too, so a missing piece is looked up and warned about only
        /// once.
        /// </summary>
        private static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();

        /// <summary>
        /// Grid bounds by prefab name, filled by both P and MakePart.
        /// </summary>
        internal static readonly Dictionary<string, Bounds> PartBounds = new Dictionary<string, Bounds>();

        /// <summary>
        /// One game piece, measured in its own space and cached.
        /// </summary>
        private static Part P(string name)
        {
            // A cached null returns straight away with no new warning.
            if (Parts.TryGetValue(name, out Part c)) return c;
            GameObject orig = _scene.GetPrefab(name);
            if (orig != null)
            {
                var t = Prefabs.Clone(orig, "SkidTowerPart_" + name);
                StripToModelAndColliders(t);
                // Reset to identity so VisibleBounds and GridBounds measure the piece in its own
                // space at unit scale.
                t.transform.localPosition = Vector3.zero;
                t.transform.localRotation = Quaternion.identity;
                t.transform.localScale = Vector3.one;
                Bounds pb = GridBounds(t.transform, VisibleBounds(t.transform));
                c = new Part { Template = t, Bounds = pb, Source = name };
                PartBounds[name] = pb;
            }
            else SkidbladnirPlugin.Log.LogWarning("Tower piece '" + name + "' not found");
            // Stored even when null; every later P call for this name then returns null, and Put
            // and its callers place nothing.
            Parts[name] = c;
            return c;
        }

        /// <summary>
        /// Axis of the turret and its spiral stair, relative to the tower axis.
        /// </summary>
        public static readonly Vector3 TurretCentre = new Vector3(17f, 0f, -10f);

        /// <summary>
        /// The turret's door direction (horizontal, unit), set by Turret from the spiral's entry.
        /// </summary>
        internal static Vector3 DoorDir = Vector3.right;

        /// <summary>
        /// The per-step rotation of the spiral stair, resolved from its own prefab by ResolveSpiral.
        /// </summary>
        internal static float SpiralDelta = -90f;

        /// <summary>
        /// The stair piece's horizontal offset from its pivot, resolved by ResolveSpiral.
        /// </summary>
        internal static Vector3 SpiralQuarter = new Vector3(-0.88f, 0f, 0.88f);

        /// <summary>
        /// The yaw of the first stair piece, resolved by ResolveSpiral.
        /// </summary>
        internal static float SpiralStart;

        /// <summary>
        /// Deck walking height; deck rail posts and the turret's standing lantern are set from it.
        /// </summary>
        public const float DeckTop = 40.5f;

        /// <summary>
        /// The plank loops put centres from -9 to 9 in x and -17 to 17 in z, 2 m apart: 10 by 18
        /// planks.
        /// </summary>
        public const float DeckHalfX = 10f, DeckHalfZ = 18f;

        /// <summary>
        /// A point 0.1 above the deck, at the z of the turret walkway.
        /// </summary>
        public static readonly Vector3 IvaldiHome = new Vector3(7.8f, 40.6f, -10f);

        /// <summary>
        /// Used as the thickness of the keel timbers under the deck.
        /// </summary>
        public const float KeelClearance = 0.6f;

        /// <summary>
        /// Side of a cube cell in Ring.
        /// </summary>
        public const float Cell = 2f;
        private const float Overlap = 1f;

        /// <summary>
        /// Counts instances made by Place and PutPivot. Create resets it and subtracts pieces the
        /// blueprint replaces; lights and the boarding are not counted.
        /// </summary>
        internal static int PieceCount;

        /// <summary>
        /// Candidates in order of preference; MakePart takes the first that exists and is not flat.
        /// </summary>
        private static readonly string[] BlockNames = { "blackmarble_2x2x2", "blackmarble_2x2x1", "blackmarble_1x1", "blackmarble_2x1x1", "stone_wall_2x1", "stone_wall_1x1" };
        private static readonly string[] FloorNames = { "blackmarble_floor", "blackmarble_floor_large", "blackmarble_tile_floor_2x2", "blackmarble_2x2x1", "stone_floor_2x2" };
        private static readonly string[] ColumnNames = { "blackmarble_column_3", "blackmarble_column_2", "blackmarble_column_1", "stone_pillar" };

        /// <summary>
        /// Piece names the layout uses directly through P.
        /// </summary>
        private const string Block = "blackmarble_2x2x2";
        private const string Band = "blackmarble_2x2_enforced";
        private const string Grille = "piece_dvergr_metal_wall_2x2";
        private const string Pole = "dvergrprops_wood_pole";
        private const string Plank = "dvergrprops_wood_floor";
        private const string Timber = "dvergrprops_wood_beam";
        private const string Lantern = "dvergrprops_lantern";
        private static readonly string[] TipNames = { "blackmarble_tip", "blackmarble_head_big01", "blackmarble_head_big1" };

        /// <summary>
        /// Pieces laid out by Catalog and profiled in Measure.
        /// </summary>
        internal static readonly string[] CatalogNames = {
            "blackmarble_2x2_enforced", "blackmarble_base_2", "blackmarble_head01", "blackmarble_head02",
            "blackmarble_post01",
            "piece_dvergr_metal_wall_2x2",
            "dvergrprops_curtain", "dvergrprops_banner", "dvergrprops_lantern",
            "dvergrprops_wood_pole", "dvergrprops_wood_beam", "dvergrprops_wood_floor",
            "dvergrtown_wood_crane", "dvergrprops_hooknchain",
            "blackmarble_slope_1x2", "dvergrtown_wood_support",
        };

        /// <summary>
        /// Warm light colour used for most of the glows.
        /// </summary>
        private static readonly Color Warm = new Color(1f, 0.72f, 0.4f);

        /// <summary>
        /// Roles that MakePart could not fill. Cleared at each Create and appended to the summary
        /// log line.
        /// </summary>
        internal static readonly List<string> Missing = new List<string>();

        /// <summary>
        /// Returns the cached prefab, or null while Create keeps failing.
        /// </summary>
        internal static GameObject Get(ZNetScene scene)
        {
            if (_prefab == null) _prefab = Create(scene);
            return _prefab;
        }

        private static GameObject Create(ZNetScene scene)
        {
            // Cleared first so the log lists only this build's gaps.
            Missing.Clear();
            _scene = scene;
            // Marble prefab names are logged for diagnosis; the list is evaluated lazily inside
            // string.Join.
            var marble = scene.m_prefabs
                .Where(p => p != null && p.name.StartsWith("blackmarble", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.name)
                .OrderBy(n => n);
            SkidbladnirPlugin.Log.LogInfo("Black marble pieces: " + string.Join(", ", marble));
            // The measurement dump runs only when AutoTest has a tour folder.
            if (AutoTest.TourFolder != null) Measure(scene);

            Part block = MakePart(scene, BlockNames, "block");
            // The floor and column fall back to the block, so the summary line can always name a
            // source; a missing tip stays null and is logged as "none".
            Part floor = MakePart(scene, FloorNames, "floor") ?? block;
            Part column = MakePart(scene, ColumnNames, "column") ?? block;
            Part tip = MakePart(scene, TipNames, "tip");
            // Checked after all four MakePart calls, so Missing records every absent role before
            // Create gives up without a root.
            if (block == null)
            {
                SkidbladnirPlugin.Log.LogError("No wall block found for the tower");
                return null;
            }

            // The root hangs under Prefabs.Holder. Its ZNetView is persistent and distant, and it
            // carries a TowerAnchor.
            var root = new GameObject(PrefabName);
            root.transform.SetParent(Prefabs.Holder, false);
            ZNetView view = root.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = true;
            view.m_type = ZDO.ObjectType.Default;
            root.AddComponent<TowerAnchor>();

            // All stonework, lights and blueprint pieces go under this child; its name is public
            // so other code can find it.
            Transform geo = new GameObject(GeometryName).transform;
            geo.SetParent(root.transform, false);
            PieceCount = 0;
            // With the setting off, the geometry holds only blueprint pieces.
            if (SkidbladnirPlugin.UseGeneratedTower.Value) Design(geo, scene, column);

            HashSet<string> blueprintNames = Blueprint.PieceNames();
            if (blueprintNames.Count > 0)
            {
                int removed = 0;
                // The children are copied to a list first, because DestroyImmediate changes the
                // child set while it is being walked.
                foreach (Transform t in geo.Cast<Transform>().ToList())
                {
                    // Only pieces at or above -0.5 m give way, so generated foundations below
                    // ground stay even where the blueprint uses the same piece name.
                    if (blueprintNames.Contains(t.name) && t.localPosition.y >= -0.5f)
                    {
                        UnityEngine.Object.DestroyImmediate(t.gameObject);
                        removed++;
                    }
                }
                PieceCount -= removed;
                SkidbladnirPlugin.Log.LogInfo($"Generated stonework above ground: {removed} pieces give way to the blueprint");
            }
            // The blueprint is added after the removal pass, so its own pieces are never caught by
            // it.
            int blueprintCount = Blueprint.AddTo(scene, geo);
            // The boarding goes under the root, not under the geometry, so the blueprint filter
            // never touches it.
            AddBoarding(root.transform);

            SkidbladnirPlugin.Log.LogInfo(
                string.Format("Created {0}: {1} pieces (block {2}, floor {3}, column {4}, tip {5})",
                    PrefabName, PieceCount, block.Source, floor.Source, column.Source, tip?.Source ?? "none")
                + string.Format(", generated stonework {0}, {1} blueprint pieces",
                    SkidbladnirPlugin.UseGeneratedTower.Value ? "on" : "off", blueprintCount)
                + (Missing.Count > 0 ? "; missing: " + string.Join(", ", Missing) : ""));
            return root;
        }

        /// <summary>
        /// Tries the names in order and returns the first whose grid bounds exceed 0.05 on every
        /// axis; thinner clones are destroyed. Unlike P it does not store the Part in Parts, but it
        /// does record PartBounds.
        /// </summary>
        private static Part MakePart(ZNetScene scene, string[] names, string role)
        {
            foreach (string name in names)
            {
                GameObject orig = scene.GetPrefab(name);
                if (orig == null) continue;
                var t = Prefabs.Clone(orig, "SkidTowerPart_" + name);
                StripToModelAndColliders(t);
                t.transform.localPosition = Vector3.zero;
                t.transform.localRotation = Quaternion.identity;
                t.transform.localScale = Vector3.one;
                Bounds pb = GridBounds(t.transform, VisibleBounds(t.transform));
                if (pb.size.x < 0.05f || pb.size.y < 0.05f || pb.size.z < 0.05f)
                {
                    UnityEngine.Object.DestroyImmediate(t);
                    continue;
                }
                SkidbladnirPlugin.Log.LogInfo($"Tower {role}: {name}, bounds centre {pb.center}, size {pb.size}");
                PartBounds[name] = pb;
                return new Part { Template = t, Bounds = pb, Source = name };
            }
            // Reached only when every candidate is absent or flat.
            Missing.Add(role);
            SkidbladnirPlugin.Log.LogWarning($"No tower {role} piece found (tried {string.Join(", ", names)})");
            return null;
        }

        internal static void StripToModelAndColliders(GameObject go)
        {
            // Four passes, so a behaviour that could not be destroyed while another still required
            // it gets further tries once that one is gone.
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (c == null) continue;
                    // LOD fading, demister, light flicker and light LOD behaviours are kept, along
                    // with anything in a UnityEngine namespace, so the visuals still work.
                    if (c is LodFadeInOut || c is global::Demister || c is LightFlicker || c is LightLod) continue;
                    if ((c.GetType().Namespace ?? "").StartsWith("UnityEngine")) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                }
            // Rigidbodies and trigger colliders are removed; solid colliders stay.
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (col.isTrigger) UnityEngine.Object.DestroyImmediate(col);
        }

        private static GameObject Put(Transform parent, string name, Vector3 c, float yaw = 0f)
        {
            Part part = P(name);
            if (part == null) return null;
            // Passing the part's own bounds size gives a scale of one, so the piece keeps its
            // natural size, centred on c and turned by yaw only.
            return Place(parent, part, c, part.Bounds.size, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>Puts a piece with its bounds' bottom at the given foot.</summary>
        private static GameObject Stand(Transform parent, string name, Vector3 foot, float yaw = 0f)
        {
            Part part = P(name);
            if (part == null) return null;
            // Lifts the centre by half the height: a 2 m tall piece with its foot at y 0 is
            // centred at 1.
            return Put(parent, name, foot + Vector3.up * part.Bounds.extents.y, yaw);
        }

        /// <summary>Puts a piece by its own pivot, unscaled.</summary>
        private static GameObject PutPivot(Transform parent, string name, Vector3 pivot, float yaw = 0f)
        {
            Part part = P(name);
            if (part == null) return null;
            // No bounds correction, so the piece's pivot lands exactly on the given point;
            // lanterns and stair steps are placed this way.
            GameObject go = UnityEngine.Object.Instantiate(part.Template, parent, false);
            go.name = part.Source;
            go.transform.localPosition = pivot;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = Vector3.one;
            PieceCount++;
            return go;
        }

        private static void Strut(Transform geo, Vector3 a, Vector3 b, float thickness = 0.6f)
        {
            // A wooden pole stretched between two points through Beam.
            Part pole = P(Pole);
            if (pole != null) Beam(geo, pole, a, b, thickness);
        }

        private static void Rail(Transform geo, Vector3 a, Vector3 b, float thickness = 0.45f)
        {
            Part timber = P(Timber);
            if (timber == null) return;
            Vector3 d = b - a;
            // The yaw turns local +x onto a→b. For d along +z, Atan2(-1, 0) gives -90°, and a yaw
            // of -90° maps +x to +z. The length goes on x, so the rail is meant to lie level.
            float yaw = Mathf.Atan2(-d.z, d.x) * Mathf.Rad2Deg;
            Place(geo, timber, (a + b) / 2f, new Vector3(d.magnitude, thickness, thickness), Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>The apothem of an octagon whose faces are n cells wide.</summary>
        private static float Apothem(int n)
        {
            // A face n cells of 2 m is 2n wide, and the apothem is half of that over tan 22.5°:
            // n=4 gives 9.66, n=3 gives 7.24.
            return n / Tan22;
        }

        private static Vector3 Dir(float deg)
        {
            // 0° points along +z and 90° along +x, turning clockwise seen from above.
            return new Vector3(Mathf.Sin(deg * Mathf.Deg2Rad), 0f, Mathf.Cos(deg * Mathf.Deg2Rad));
        }

        /// <summary>The centre of cell k on face f of an octagon n cells wide.</summary>
        private static Vector3 Cell8(int n, int f, int k)
        {
            // The offset along the face is -n+1+2k: for n=4, k=0..3 gives -3, -1, 1, 3, cell
            // centres 2 m apart.
            return Dir(f * 45f) * Apothem(n) + Dir(f * 45f + 90f) * (-n + 1 + 2 * k);
        }

        /// <summary>
        /// One octagonal ring of blocks at height y; the cell callback names the piece for each face
        /// and cell (null leaves it open), the rib closes each corner.
        /// </summary>
        private static void Octa(Transform geo, Vector3 c, int n, float y, Func<int, int, string> cell, string rib = Block)
        {
            for (int f = 0; f < 8; f++)
            {
                float th = f * 45f;
                for (int k = 0; k < n; k++)
                {
                    string name = cell(f, k);
                    if (name == null) continue;
                    // Plain blocks get a repeatable quarter turn (0, 90, 180 or 270) worked out
                    // from face, cell, height and width, to break up repeats. All other pieces
                    // keep the face yaw.
                    float twist = name == Block ? 90f * (Mathf.Abs(f * 7 + k * 13 + (int)(y * 5f) + n * 3) % 4) : 0f;
                    // The +1 centres a 2 m tall piece on a ring whose bottom is y.
                    Put(geo, name, c + Cell8(n, f, k) + Vector3.up * (y + 1f), th + twist);
                }
                if (rib != null)
                    Put(geo, rib, c + Dir(th + 22.5f) * Rib(n) + Vector3.up * (y + 1f), th + 22.5f);
            }
        }

        private static float Rib(int n)
        {
            // Apothem plus 1 (half a block deep) over cos 22.5° gives the outer corner's distance
            // from the centre, less 0.2: for n=4, 10.657 / 0.924 − 0.2 ≈ 11.33.
            return (Apothem(n) + 1f) / Cos22 - 0.2f;
        }

        /// <summary>The window cells: every second floor between 4 and 36, winding round the faces, none on the west face.</summary>
        internal static bool IsWindow(float y, int f, int k)
        {
            // level = y/2, so only every second level counts. The face advances one per 4 m and
            // the cell flips every 8 m. Example: y=8 gives level 4, face 2, cell 1; y=24 would
            // give face 6, which the last test drops.
            int level = (int)(y / 2f);
            return y >= 4f && y <= 36f && level % 2 == 0 && f == level / 2 % 8 && k == level / 4 % 2 && f != 6;
        }

        private static void Design(Transform geo, ZNetScene scene, Part column)
        {
            _ = column;
            // P looks prefabs up in _scene, so it is set before any Put.
            _scene = scene;

            //the foot: four cells a face up to 10m, a band at 8, windows at 2 and 4 but on the north face
            for (float y = -12f; y < 10f; y += 2f)
            {
                string s = y == 8f ? Band : Block;
                bool window = y == 2f || y == 4f;
                // On the window rows at 2 and 4, cells 1 and 2 stay open on every face except face
                // 2; the loop below fills them with grilles.
                Octa(geo, Vector3.zero, 4, y, (f, k) => !window || f == 2 || (k != 1 && k != 2) ? s : null, Block);
                if (window)
                    for (int f = 0; f < 8; f++)
                        if (f != 2)
                            foreach (int k in new[] { 1, 2 })
                                Put(geo, Grille, Cell8(4, f, k) + Vector3.up * (y + 1f), f * 45f);
            }
            // Curtains and inner lights on each face except face 2, the face whose window rows are
            // solid.
            for (int f = 0; f < 8; f++)
            {
                if (f == 2) continue;
                Put(geo, "dvergrprops_curtain", Dir(f * 45f) * (Apothem(4) + 1.15f) + Vector3.up * 7.2f, f * 45f + 90f);
                Glow(geo, Dir(f * 45f) * (Apothem(4) - 2f) + Vector3.up * 4f, Warm, 7f, 1.5f);
            }
            for (int f = 0; f < 8; f++)
            {
                float th = f * 45f + 22.5f;
                // A base piece at each corner; every second corner also carries a pole with a
                // demister at 10 m.
                Put(geo, "blackmarble_base_2", Dir(th) * (Rib(4) + 1.1f) + Vector3.up * 1f, th + 270f);
                if (f % 2 == 0)
                {
                    Vector3 o = Dir(th) * Rib(4) + Vector3.up * 10f;
                    Strut(geo, o - Vector3.up * 0.2f, o + Vector3.up * 4f, 0.7f);
                    Demister(geo, o + Vector3.up * 4.6f, 45f);
                }
            }

            //the shaft: three cells a face from 10 to 34m
            for (float y = 10f; y < 34f; y += 2f)
            {
                bool band = y == 16f || y == 24f || y == 32f;
                bool window = y == 18f || y == 20f || y == 26f || y == 28f || y == 10f || y == Footing;
                Octa(geo, Vector3.zero, 3, y, (f, k) => band ? Band : (!window || k != 1 ? Block : null), Block);
                if (window)
                    for (int f = 0; f < 8; f++)
                        Put(geo, Grille, Cell8(3, f, 1) + Vector3.up * (y + 1f), f * 45f);
            }
            float shaftApothem = Apothem(3);
            for (int f = 0; f < 8; f++)
            {
                float th = f * 45f;
                Vector3 u = Dir(th);
                foreach (float h in new[] { 13.2f, 21.2f, 29.2f })
                    Put(geo, "dvergrprops_curtain", u * (shaftApothem + 1.15f) + Vector3.up * h, th + 90f);
                // Heads alternate between the two models by face and sit 1.3 outside the shaft
                // face at 25 m.
                Put(geo, f % 2 == 0 ? "blackmarble_head01" : "blackmarble_head02", u * (shaftApothem + 1.3f) + Vector3.up * 25f, th);
                if (f % 2 == 1)
                {
                    Vector3 corner = Dir(th + 22.5f);
                    Put(geo, "dvergrprops_banner", corner * (Rib(3) + 1.15f) + Vector3.up * 21f, th + 22.5f + 90f);
                }
                foreach (float h in new[] { Footing, 20f, 28f })
                {
                    // Each light height gets a stronger light inside the shaft and a weaker one
                    // just outside.
                    Glow(geo, u * (shaftApothem - 2f) + Vector3.up * h, Warm, 8f, 1.8f);
                    Glow(geo, u * (shaftApothem + 2.2f) + Vector3.up * h, Warm, 5f, 0.9f);
                }
            }

            //the drum: four cells a face again from 34 to 40m
            float[] drum = { 34f, 36f, 38f };
            for (int i = 0; i < drum.Length; i++)
            {
                float y = drum[i];
                // Rings at 34, 36 and 38 end at 40, just under the planks at 40.27. Row 34 is a
                // band, and row 36 opens its middle two cells for grilles.
                Octa(geo, Vector3.zero, 4, y, (f, k) => y == 34f ? Band : (y == 36f && (k == 1 || k == 2) ? null : Block), Block);
                if (y == 36f)
                    for (int f = 0; f < 8; f++)
                        foreach (int k in new[] { 1, 2 })
                            Put(geo, Grille, Cell8(4, f, k) + Vector3.up * (y + 1f), f * 45f);
            }
            float drumApothem = Apothem(4);
            for (int f = 0; f < 8; f++)
            {
                float th = f * 45f;
                Vector3 u = Dir(th), side = Dir(th + 90f);
                foreach (float s in new[] { -1.6f, 1.6f })
                    Strut(geo, u * (shaftApothem + 1f) + side * s + Vector3.up * 29.5f, u * (drumApothem - 0.2f) + side * s * 1.3f + Vector3.up * 34.2f, 0.55f);
                Put(geo, f % 2 == 0 ? "blackmarble_head02" : "blackmarble_head01", u * (drumApothem + 1.3f) + Vector3.up * 35f, th);
                Put(geo, "dvergrprops_curtain", u * (drumApothem + 1.15f) + Vector3.up * 39.2f, th + 90f);
            }

            //the deck: planks on keel timbers, struts from the shaft below
            for (float hx = -9f; hx < DeckHalfX; hx += 2f)
                for (float hz = -17f; hz < DeckHalfZ; hz += 2f)
                    Put(geo, Plank, new Vector3(hx, 40.27f, hz), (int)(hx + hz) / 2 % 2 == 0 ? 0f : 90f);
            float keelY = 39.74f;
            foreach (float q in new[] { -1f, 1f })
                Rail(geo, new Vector3(q * 9.6f, keelY, -DeckHalfZ), new Vector3(q * 9.6f, keelY, DeckHalfZ), KeelClearance);
            foreach (float q in new[] { -1f, 1f })
            {
                for (float z = 11f; z <= 17.6f; z += 2.2f)
                    Rail(geo, new Vector3(-10f, keelY, q * z), new Vector3(DeckHalfX, keelY, q * z), KeelClearance);
                foreach (float x in new[] { -7f, -2.5f, 2.5f, 7f })
                {
                    // The strut foot is the lesser of a face distance and a diagonal limit that
                    // shrinks with |x|. For x=7: min(8.44, 8.24·1.414 − 7 + 0.4 = 5.06) = 5.06;
                    // for x=2.5 the face distance 8.44 wins.
                    float reach = Mathf.Min(shaftApothem + 1.2f, (shaftApothem + 1f) * 1.41421f - Mathf.Abs(x) + 0.4f);
                    Strut(geo, new Vector3(x, 25f, q * reach), new Vector3(x, keelY - 0.2f, q * 17.2f), 0.7f);
                }
            }

            //the deck rails: posts with lanterns, the corner posts carrying demisters, a gap to board on the +x side
            foreach (float q in new[] { -1f, 1f })
            {
                float x = q * 9.6f;
                var posts = new List<float> { -17.4f, -6f, 6f, 17.4f };
                // Two extra posts on the +x side frame the boarding gap.
                if (q > 0f) posts.AddRange(new[] { -12.8f, -7.2f });
                posts.Sort();
                foreach (float z in posts)
                {
                    // The posts at z ±17.4 are the corners: taller and thicker, topped by a
                    // demister instead of a lantern.
                    bool corner = Mathf.Abs(z) > 17f;
                    Strut(geo, new Vector3(x, 40.3f, z), new Vector3(x, DeckTop + (corner ? 6f : 2.6f), z), corner ? 0.8f : 0.55f);
                    if (corner) Demister(geo, new Vector3(x, 47.1f, z), 45f);
                    else PutPivot(geo, Lantern, new Vector3(x - q * 0.3f, 42.9f, z), q > 0f ? 0f : 180f);
                }
                for (int i = 0; i + 1 < posts.Count; i++)
                    if (!(q > 0f && posts[i] > -13f && posts[i + 1] < -7f))
                        Rail(geo, new Vector3(x, 41.6f, posts[i]), new Vector3(x, 41.6f, posts[i + 1]), 0.35f);
            }
            foreach (float q in new[] { -1f, 1f })
                foreach (float x in new[] { -4f, 4f })
                    PutPivot(geo, Lantern, new Vector3(x, 39.3f, q * 17.7f), q > 0f ? -90f : 90f);

            //the crane with its scaffold on the west face
            Stand(geo, "dvergrtown_wood_crane", new Vector3(-17f, -1.5f, 7f), 0f);
            foreach (float x in new[] { -12.6f, -9.2f })
                foreach (float z in new[] { -3f, 3f })
                    Strut(geo, new Vector3(x, x < -10f ? -6.5f : 10f, z), new Vector3(x, 30f, z), 0.55f);
            foreach (float y in new[] { 18f, 26f })
            {
                // Two platforms at 18 and 26, each with planks at x -11.6 and -9.6 and z -2, 0, 2,
                // set 0.23 below the level.
                for (float x = -11.6f; x < -8f; x += 2f)
                    for (float z = -2f; z <= 2f; z += 2f)
                        Put(geo, Plank, new Vector3(x, y - 0.23f, z), 90f);
                foreach (float x in new[] { -12.6f, -9.2f })
                    Rail(geo, new Vector3(x, y - 0.7f, -3.2f), new Vector3(x, y - 0.7f, 3.2f), 0.5f);
                PutPivot(geo, Lantern, new Vector3(-12.9f, y + 2f, 3f), 0f);
            }
            // Two braces cross the outer scaffold face, one per storey, in opposite directions.
            Strut(geo, new Vector3(-12.6f, 10.5f, -3f), new Vector3(-12.6f, 17.5f, 3f), 0.4f);
            Strut(geo, new Vector3(-12.6f, 18.5f, 3f), new Vector3(-12.6f, 25.5f, -3f), 0.4f);
            Put(geo, "dvergrprops_hooknchain", new Vector3(-12.9f, 27.5f, -2.5f), 0f);

            Turret(geo);
            Demister(geo, TurretCentre + new Vector3(0f, 1.5f, -6.5f), 14f);
            Demister(geo, new Vector3(0f, 1.5f, -14f), 16f);
        }

        /// <summary>The turret: a two-cell octagon around the spiral stair, its door where the stair begins.</summary>
        private static void Turret(Transform geo)
        {
            Vector3 c = TurretCentre;
            // Must come first: QuadrantDir and the stair loop below read the values it resolves.
            ResolveSpiral();
            // Step -1 and step SpiralSteps are imagined pieces just before the first and after the
            // last, giving where the stair starts and ends.
            Vector3 entry = QuadrantDir(-1);
            Vector3 exit = QuadrantDir(SpiralSteps);
            // An entry towards +x picks the nearest face from its angle: (1,0,1) → 45° → face 1;
            // (1,0,-1) → 135° → face 3. Otherwise the door goes on face 0 or 4, so it never faces
            // -x.
            int doorFace = entry.x > 0f
                ? Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(entry.x, entry.z) * Mathf.Rad2Deg, 360f) / 45f) % 8
                : entry.z > 0f ? 0 : 4;
            DoorDir = Dir(doorFace * 45f);

            bool IsDoor(int f, int k) =>
                f == doorFace && (entry.x > 0f || Mathf.Sign(Cell8(2, f, k).x) == Mathf.Sign(entry.x));

            // Two-cell rings from -12 to 42, topping out at 44.
            for (float y = -12f; y < 44f; y += 2f)
            {
                float yy = y;
                bool band = y == 8f || y == 20f || y == 32f || y == 42f;
                Octa(geo, c, 2, y, (f, k) =>
                {
                    // The door rows at 0 and 2 are left open. From 40 up face 6, the one facing -x
                    // towards the deck, is open for the walkway.
                    if (yy >= 0f && yy < 4f && IsDoor(f, k)) return null;
                    if (yy >= 40f && f == 6) return null;
                    if (IsWindow(yy, f, k)) return null;
                    return band ? Band : Block;
                }, Block);
                for (int f = 0; f < 8; f++)
                    for (int k = 0; k < 2; k++)
                        if (IsWindow(y, f, k))
                        {
                            Put(geo, Grille, c + Cell8(2, f, k) + Vector3.up * (y + 1f), f * 45f);
                            // Each window gets a grille and a small light 1.8 m outward of it.
                            Glow(geo, c + Cell8(2, f, k) + Dir(f * 45f) * 1.8f + Vector3.up * (y + 1f), new Color(1f, 0.68f, 0.35f), 5f, 1.2f);
                        }
            }
            for (int k = 0; k < 2; k++)
                if (IsDoor(doorFace, k))
                    Rail(geo,
                        c + Cell8(2, doorFace, k) * 1.1f + Dir(doorFace * 45f + 90f) * -1.1f + Vector3.up * 4.2f,
                        c + Cell8(2, doorFace, k) * 1.1f + Dir(doorFace * 45f + 90f) * 1.1f + Vector3.up * 4.2f, 0.5f);
            // A lantern beside the door, 30° past the door face.
            PutPivot(geo, Lantern, c + Dir(doorFace * 45f + 30f) * (Apothem(2) + 1f) + Vector3.up * 3.6f, doorFace * 45f + 30f + 90f);

            for (int f = 0; f < 8; f++)
                if (f != 6)
                    Put(geo, "dvergrprops_curtain", c + Dir(f * 45f) * (Apothem(2) + 1.15f) + Vector3.up * 41.8f, f * 45f + 90f);
            foreach (int f in new[] { 0, 3 })
                Put(geo, "dvergrprops_banner", c + Dir(f * 45f + 22.5f) * (Rib(2) + 1.15f) + Vector3.up * 30f, f * 45f + 22.5f + 90f);

            // Roof floor of 3×3 slabs at 44.5, with a short pole and a demister above it.
            for (float x = -2f; x <= 2f; x += 2f)
                for (float z = -2f; z <= 2f; z += 2f)
                    Put(geo, "blackmarble_floor", c + new Vector3(x, 44.5f, z), 0f);
            Strut(geo, c + Vector3.up * 44.8f, c + Vector3.up * 46.4f, 0.5f);
            Demister(geo, c + Vector3.up * 47f, 30f);
            // Lights up the stair axis every 7 m, from 4 to 39.
            for (float y = 4f; y < 44f; y += 7f)
                Glow(geo, c + Vector3.up * y, Warm, 9f, 1.4f);

            // A 3×3 floor at ground level inside the turret.
            for (float x = -2f; x <= 2f; x += 2f)
                for (float z = -2f; z <= 2f; z += 2f)
                    Put(geo, "blackmarble_floor", c + new Vector3(x, 0f, z), 0f);
            // The exit quadrant is a sign vector such as (-1, 0, 1), so the landing slab sits one
            // metre out diagonally at 40 m.
            Put(geo, "blackmarble_floor", c + exit + Vector3.up * 40f, 0f);

            //the walkway from the deck to the turret's exit
            foreach (float x in new[] { 11f, 13f })
                foreach (float z in new[] { -11f, -9f })
                    Put(geo, Plank, new Vector3(x, 40.27f, z), 90f);
            foreach (float z in new[] { -11.8f, -8.2f })
                Rail(geo, new Vector3(9.6f, 39.75f, z), new Vector3(14f, 39.75f, z), 0.5f);

            // Each step rises one metre and turns by SpiralDelta: at -90° four steps make a full
            // turn every 4 m.
            for (int i = 0; i < SpiralSteps; i++)
                PutPivot(geo, "piece_dvergr_spiralstair", c + Vector3.up * (SpiralBase + i), SpiralStart + i * SpiralDelta);
            // Centre poles every 2 m, centred from 1.5 to 41.5.
            for (float y = 0.5f; y < 42.5f; y += 2f)
                Put(geo, "piece_dvergr_pole", c + Vector3.up * (y + 1f), 0f);
            Put(geo, "dvergrprops_lantern_standing", c + new Vector3(0f, DeckTop, 0f) + exit * 1.4f, 0f);
        }

        /// <summary>The quadrant (signs of x and z) the stair piece k stands in.</summary>
        internal static Vector3 QuadrantDir(int k)
        {
            // Turns the step's offset by its yaw and keeps only the signs. Mathf.Sign returns 1
            // for zero, so an offset exactly on an axis counts as positive. Example: yaw 0 with
            // the default offset (-0.88, 0, 0.88) gives (-1, 0, 1).
            Vector3 d = Quaternion.Euler(0f, SpiralStart + k * SpiralDelta, 0f) * SpiralQuarter;
            return new Vector3(Mathf.Sign(d.x), 0f, Mathf.Sign(d.z));
        }

        /// <summary>
        /// Reads the spiral stair's turn per piece from its lowest and highest snap points and its
        /// offset from its bounds, then picks the first piece's yaw so the last one exits facing -x +z.
        /// </summary>
        private static void ResolveSpiral()
        {
            Part part = P("piece_dvergr_spiralstair");
            // Without the stair prefab the defaults stay and Turret places no steps.
            if (part == null) return;
            // Snap point positions are expressed in the piece's own space.
            List<Vector3> snaps = part.Template.GetComponentsInChildren<Transform>(true)
                .Where(t => t.CompareTag("snappoint"))
                .Select(t => part.Template.transform.InverseTransformPoint(t.position))
                .ToList();
            if (snaps.Count >= 2)
            {
                float minY = snaps.Min(s => s.y);
                float maxY = snaps.Max(s => s.y);
                // Averages the snaps within 0.2 of the lowest, and below those within 0.2 of the
                // highest, to find each end's direction from the pivot.
                Vector3 low = snaps.Where(s => s.y < minY + 0.2f).Aggregate(Vector3.zero, (a, s) => a + s)
                              / snaps.Count(s => s.y < minY + 0.2f);
                Vector3 high = snaps.Where(s => s.y > maxY - 0.2f).Aggregate(Vector3.zero, (a, s) => a + s)
                               / snaps.Count(s => s.y > maxY - 0.2f);
                float lowYaw = Mathf.Atan2(low.x, low.z) * Mathf.Rad2Deg;
                float highYaw = Mathf.Atan2(high.x, high.z) * Mathf.Rad2Deg;
                float delta = Mathf.DeltaAngle(lowYaw, highYaw);
                // Accepted only when the turn is within 30° of a quarter, then snapped to exactly
                // ±90°; otherwise the current SpiralDelta stays.
                if (Mathf.Abs(Mathf.Abs(delta) - 90f) < 30f) SpiralDelta = Mathf.Sign(delta) * 90f;
                SkidbladnirPlugin.Log.LogInfo(string.Format("Spiral stair: snaps low {0:F2} high {1:F2} -> {2}° per step (raw {3:F0}°)", low, high, SpiralDelta, delta));
            }
            Vector3 centre = part.Bounds.center;
            centre.y = 0f;
            // The horizontal bounds centre becomes the offset when it lies more than 0.1 m from
            // the pivot.
            if (centre.sqrMagnitude > 0.01f) SpiralQuarter = centre;
            float quarter = Mathf.Atan2(SpiralQuarter.x, SpiralQuarter.z) * Mathf.Rad2Deg;
            // Picks the start yaw so the imagined step at index SpiralSteps points at -45°, the -x
            // +z quadrant. With the defaults, -45 − (-45) − 40·(-90) = 3600, which Repeat turns
            // into 0.
            SpiralStart = Mathf.Repeat(Mathf.Atan2(-1f, 1f) * Mathf.Rad2Deg - quarter - SpiralSteps * SpiralDelta, 360f);
        }

        /// <summary>A row of the catalogued pieces, each with a marble block behind it, standing on the ground.</summary>
        internal static GameObject Catalog(Vector3 at, Quaternion rot, bool flat = false)
        {
            // The catalog root is a loose scene object, placed at the given pose and not parented.
            var root = new GameObject("SkidCatalog");
            root.transform.SetPositionAndRotation(at, rot);
            for (int i = 0; i < CatalogNames.Length; i++)
            {
                Part part = P(CatalogNames[i]);
                if (part == null) continue;
                float x = i * 2.4f;
                // Unless flat, each slot follows the terrain: the ground height under the slot,
                // relative to the root.
                float ground = flat ? 0f : ZoneSystem.instance.GetGroundHeight(root.transform.TransformPoint(new Vector3(x, 0f, 0f))) - at.y;
                // The piece's bounds bottom sits 0.05 above the ground.
                GameObject piece = Put(root.transform, CatalogNames[i], new Vector3(x, ground + part.Bounds.extents.y + 0.05f, 0f), 0f);
                // Instantiate copies the template's active state, so each instance is switched on
                // here.
                if (piece != null) piece.SetActive(true);
                // A 2 m block, centred 1 m above the ground, stands 2.5 behind each piece.
                GameObject block = Put(root.transform, Block, new Vector3(x, ground + 1f, 2.5f), 0f);
                if (block != null) block.SetActive(true);
            }
            return root;
        }

        private static void AddBoarding(Transform root)
        {
            Transform boarding = new GameObject("Boarding").transform;
            boarding.SetParent(root, false);
            // The hook marks the boarding point on the deck. Without it, an empty object at nearly
            // the same spot takes its place.
            GameObject hook = Put(boarding, "dvergrprops_hooknchain", new Vector3(5.2f, 42.9f, -2f), 0f);
            GameObject go = hook != null ? hook : new GameObject("SkidBoarding");
            if (hook == null)
            {
                go.transform.SetParent(boarding, false);
                go.transform.localPosition = new Vector3(5.2f, 42f, -2f);
            }
            // A 1.2 × 4.5 × 1.2 box collider plus the Boarding component.
            go.AddComponent<BoxCollider>().size = new Vector3(1.2f, 4.5f, 1.2f);
            go.AddComponent<Boarding>();
        }

        private static void Glow(Transform geo, Vector3 at, Color color, float range, float intensity)
        {
            // A shadowless point light under the geometry; lights are not counted in PieceCount.
            var go = new GameObject("SkidTowerLight");
            go.transform.SetParent(geo, false);
            go.transform.localPosition = at;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
        }

        private static void Demister(Transform geo, Vector3 at, float radius)
        {
            GameObject go = Put(geo, "dverger_demister", at, 0f);
            if (go == null) return;
            // Sets every force field's end range on the demister instance to the radius.
            foreach (ParticleSystemForceField field in go.GetComponentsInChildren<ParticleSystemForceField>(true))
                field.endRange = radius;
        }

        /// <summary>Writes the measured bounds, snap counts and mesh profiles of the relevant game pieces to a text file.</summary>
        private static void Measure(ZNetScene scene)
        {
            var sb = new StringBuilder();
            // Picks marble, dvergr, demister, yggdrasil, banner and copper build pieces, sorted by
            // name.
            List<string> names = scene.m_prefabs
                .Where(p => p != null)
                .Select(p => p.name)
                .Where(n =>
                {
                    string lower = n.ToLowerInvariant();
                    return lower.StartsWith("blackmarble") || lower.Contains("dverg") || lower.Contains("demist")
                           || lower.Contains("yggdrasil") || lower.StartsWith("piece_banner")
                           || (lower.Contains("copper") && lower.StartsWith("piece"));
                })
                .OrderBy(n => n)
                .ToList();
            foreach (string name in names)
            {
                // Each piece is wrapped on its own, so one failure writes its message to that
                // piece's line and the rest go on.
                try
                {
                    GameObject prefab = scene.GetPrefab(name);
                    // Lists the distinct component types other than transforms, mesh parts and
                    // colliders.
                    var components = prefab.GetComponentsInChildren<Component>(true)
                        .Where(c => c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is Collider))
                        .Select(c => c.GetType().Name)
                        .Distinct()
                        .OrderBy(x => x);
                    GameObject clone = Prefabs.Clone(prefab, "SkidMeasure_" + name);
                    clone.transform.localScale = Vector3.one;
                    Bounds visible = VisibleBounds(clone.transform);
                    Bounds grid = GridBounds(clone.transform, visible);
                    int snaps = clone.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint"));
                    sb.AppendLine(string.Format("{0}: visible c{1:F2} s{2:F2} | grid c{3:F2} s{4:F2} | snaps {5} | {6}",
                        name, visible.center, visible.size, grid.center, grid.size, snaps, string.Join(", ", components)));
                    // The measuring clone is destroyed once its line is written.
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                catch (Exception e)
                {
                    sb.AppendLine(name + ": " + e.Message);
                }
            }

            sb.AppendLine().AppendLine("Profiles (piece space, LOD0 meshes): z min/max per third of the height; x likewise");
            foreach (string name in CatalogNames)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                var verts = new List<Vector3>();
                LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
                // LOD0 renderers when there is a LOD group with levels, else all renderers.
                Renderer[] renderers = lod != null && lod.GetLODs().Length != 0
                    ? lod.GetLODs()[0].renderers
                    : prefab.GetComponentsInChildren<Renderer>(true);
                bool unreadable = false;
                foreach (Renderer r in renderers)
                {
                    MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null) continue;
                    // Meshes without CPU-readable vertices are skipped and noted on the piece's
                    // line.
                    if (!mf.sharedMesh.isReadable)
                    {
                        unreadable = true;
                        continue;
                    }
                    foreach (Vector3 v in mf.sharedMesh.vertices)
                        verts.Add(prefab.transform.InverseTransformPoint(r.transform.TransformPoint(v)));
                }
                if (verts.Count == 0)
                {
                    sb.AppendLine(name + ": no readable mesh" + (unreadable ? " (not readable)" : ""));
                    continue;
                }
                float y0 = verts.Min(p => p.y);
                float y1 = verts.Max(p => p.y);
                float third = (y1 - y0) / 3f;
                var line = new StringBuilder(string.Format("{0}: y {1:F2}..{2:F2}", name, y0, y1));
                for (int k = 0; k < 3; k++)
                {
                    // Each third widens by 0.01 at both ends, so vertices on a boundary count in
                    // both slices.
                    List<Vector3> slice = verts.Where(p => p.y >= y0 + k * third - 0.01f && p.y <= y0 + (k + 1) * third + 0.01f).ToList();
                    if (slice.Count == 0) continue;
                    line.Append(string.Format(" | {0} z {1:F2}..{2:F2} x {3:F2}..{4:F2}",
                        k == 0 ? "bottom" : k == 1 ? "mid" : "top",
                        slice.Min(p => p.z), slice.Max(p => p.z), slice.Min(p => p.x), slice.Max(p => p.x)));
                }
                sb.AppendLine(line.ToString());
            }
            // The report is written to SkidTowerParts.txt in the BepInEx root, replacing any
            // earlier file.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "SkidTowerParts.txt"), sb.ToString());
        }

        /// <summary>A square ring of cells n wide at height y; skip leaves cells out.</summary>
        private static void Ring(Transform parent, Part part, int n, float y, Func<int, int, bool> skip)
        {
            float half = n * Cell / 2f;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Only border cells are kept: for n=3, eight of the nine cells, leaving out
                    // (1,1).
                    if (i != 0 && j != 0 && i != n - 1 && j != n - 1) continue;
                    if (skip != null && skip(i, j)) continue;
                    // For n=3, half is 3, so i=0 is centred at -2 and i=2 at +2.
                    var centre = new Vector3(-half + (i + 0.5f) * Cell, y + Cell / 2f, -half + (j + 0.5f) * Cell);
                    Place(parent, part, centre, new Vector3(Cell, Cell, Cell), Quaternion.identity);
                }
        }

        /// <summary>Places a piece scaled so its bounds fill the given size, centred on the given point.</summary>
        private static GameObject Place(Transform parent, Part part, Vector3 center, Vector3 size, Quaternion rot)
        {
            GameObject go = UnityEngine.Object.Instantiate(part.Template, parent, false);
            go.name = part.Source;
            // Scale per axis is requested size over measured size: bounds (2,2,2) asked for
            // (2,4,2) give scale (1,2,1).
            var scale = new Vector3(size.x / part.Bounds.size.x, size.y / part.Bounds.size.y, size.z / part.Bounds.size.z);
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            // Subtracts the rotated, scaled bounds centre so that centre, not the pivot, lands on
            // center. A bounds centre (0,1,0) at scale (1,2,1) puts the pivot 2 m below center.
            go.transform.localPosition = center - rot * Vector3.Scale(scale, part.Bounds.center);
            PieceCount++;
            return go;
        }

        private static void Beam(Transform parent, Part part, Vector3 a, Vector3 b, float thickness)
        {
            Vector3 d = b - a;
            // The length goes on local y, which FromToRotation turns onto a→b; the thickness goes
            // on x and z.
            Place(parent, part, (a + b) / 2f, new Vector3(thickness, d.magnitude, thickness), Quaternion.FromToRotation(Vector3.up, d.normalized));
        }

        /// <summary>The mesh bounds, with each axis the snap points span replaced by their span.</summary>
        private static Bounds GridBounds(Transform t, Bounds mesh)
        {
            // Snap points below t, excluding t itself, in t's space.
            List<Vector3> snaps = t.GetComponentsInChildren<Transform>(true)
                .Where(c => c != t && c.CompareTag("snappoint"))
                .Select(c => t.InverseTransformPoint(c.position))
                .ToList();
            // With fewer than two snaps the mesh bounds are returned unchanged.
            if (snaps.Count < 2) return mesh;
            var snapBounds = new Bounds(snaps[0], Vector3.zero);
            foreach (Vector3 s in snaps) snapBounds.Encapsulate(s);
            Vector3 centre = mesh.center, size = mesh.size;
            for (int i = 0; i < 3; i++)
            {
                // An axis is replaced only where the snaps span more than 0.25: snaps spread 2 m
                // in x and z but all at one height replace x and z and keep the mesh's y.
                if (snapBounds.size[i] > 0.25f)
                {
                    centre[i] = snapBounds.center[i];
                    size[i] = snapBounds.size[i];
                }
            }
            return new Bounds(centre, size);
        }

        /// <summary>The bounds of the LOD0 meshes (or all meshes) in the piece's own space.</summary>
        private static Bounds VisibleBounds(Transform t)
        {
            LODGroup lod = t.GetComponentInChildren<LODGroup>(true);
            LOD[] lods = lod != null ? lod.GetLODs() : null;
            // LOD0 mesh renderers when a LOD group has any, else every mesh renderer below t.
            Renderer[] renderers = lods == null || lods.Length == 0 || lods[0].renderers == null || lods[0].renderers.Length == 0
                ? t.GetComponentsInChildren<MeshRenderer>(true)
                : lods[0].renderers.Where(r => r is MeshRenderer).ToArray();
            Bounds bounds = default;
            bool first = true;
            foreach (Renderer r in renderers)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // All eight corners of each mesh's bounds are mapped into t's space, so a rotated
                // or scaled child still yields an enclosing axis-aligned box.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 p = t.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (first)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        first = false;
                    }
                    else bounds.Encapsulate(p);
                }
            }
            // With no usable mesh, the bounds come from ZeppelinPrefab.LocalBounds instead.
            return first ? ZeppelinPrefab.LocalBounds(t) : bounds;
        }
    }
}
