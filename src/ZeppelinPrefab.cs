using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    // Builds the zeppelin prefab from the Drakkar: the hull without its mast and
    // sail, four ballistas, two harnessed gjall and the ropes between them.
    // The prefab is built once and kept for the life of the game.
    internal static class ZeppelinPrefab
    {
        public const string PrefabName = "Skidbladnir";
        /// <summary>
        /// When no prefab of this name is registered, FindDrakkar falls back to the first
        /// ShipConstructor's ship.
        /// </summary>
        private const string DrakkarPrefab = "VikingShip_Ashlands";
        private const string BallistaPrefab = "piece_turret";
        private const string GjallPrefab = "Gjall";
        public const string PortGjallName = "SkidGjall_Port";
        public const string StarboardGjallName = "SkidGjall_Starboard";
        public const string PortRopesName = "SkidRopes_Port";
        public const string StarboardRopesName = "SkidRopes_Starboard";
        internal const string RopeEyeName = "SkidRopeEye";

        // Layout values, read live from the config.
        private static float BallistaOutboard => SkidbladnirPlugin.BallistaOutboard.Value;
        private static float BallistaAlong => SkidbladnirPlugin.BallistaAlong.Value;
        private static float BallistaRail => SkidbladnirPlugin.BallistaRail.Value;
        private static float GjallSide => SkidbladnirPlugin.GjallSide.Value;
        private static float GjallHeight => SkidbladnirPlugin.GjallHeight.Value;
        private static float GjallForward => SkidbladnirPlugin.GjallForward.Value;
        private static float GjallScale => SkidbladnirPlugin.GjallScale.Value;
        private static float GjallTilt => SkidbladnirPlugin.GjallTilt.Value;

        // The bow and stern tie points of the rigging, on the keel line at a
        // fixed height; how far fore and aft comes from the config.
        private static Vector3 BowPost => new Vector3(0f, StemTieHeight, SkidbladnirPlugin.RigBow.Value);
        private static Vector3 SternPost => new Vector3(0f, StemTieHeight, SkidbladnirPlugin.RigStern.Value);
        private const float StemTieHeight = 7f;

        // The gunwale tie points, given for one side and mirrored to the other.
        private static readonly Vector3 GunwaleFore = new Vector3(4.48f, 3.72f, 5.6f);
        private static readonly Vector3 GunwaleAft = new Vector3(4.48f, 3.72f, -5.6f);

        private static GameObject _prefab;

        // The rigging rope the Drakkar is hung with, kept aside to be copied for
        // the tethers and the harness links.
        internal static LineRenderer RopeTemplate;

        internal static GameObject Prefab { get { return _prefab; } }

        // Build once and cache for the life of the game.
        internal static GameObject Ensure(ZNetScene scene)
        {
            // A failed build leaves this null, so the next call tries again.
            if (_prefab == null)
            {
                _prefab = Create(scene);
            }
            return _prefab;
        }

        // The Drakkar the zeppelin is built from. Found by its name where the scene
        // has it registered; failing that, the ship of the first registered prefab
        // carrying a ShipConstructor is used, whatever it is called.
        private static GameObject FindDrakkar(ZNetScene scene)
        {
            GameObject prefab = scene.GetPrefab(DrakkarPrefab);
            if (prefab != null)
            {
                return prefab;
            }

            // The search follows the order of m_prefabs and looks at inactive children too.
            prefab = scene.m_prefabs
                .Where(p => p != null)
                .Select(p => p.GetComponentInChildren<ShipConstructor>(true))
                .Where(c => c != null && c.m_shipPrefab != null)
                .Select(c => c.m_shipPrefab)
                .FirstOrDefault();
            if (prefab != null)
            {
                SkidbladnirPlugin.Log.LogWarning("'" + DrakkarPrefab + "' not found; using '" + prefab.name + "' from its ShipConstructor");
            }
            return prefab;
        }

        private static GameObject Create(ZNetScene scene)
        {
            GameObject src = FindDrakkar(scene);
            if (src == null)
            {
                SkidbladnirPlugin.Log.LogError("No Drakkar prefab found to build the zeppelin from");
                return null;
            }
            GameObject turret = scene.GetPrefab(BallistaPrefab);
            GameObject gjall = scene.GetPrefab(GjallPrefab);
            Dump(src, turret, gjall);

            // The copy is made under the private prefab holder.
            GameObject go = UnityEngine.Object.Instantiate(src, Prefabs.Holder, false);
            // All changes below are made to this copy; the source prefab is left as it was.
            go.name = PrefabName;

            Ship ship = go.GetComponent<Ship>();
            if (ship == null)
            {
                SkidbladnirPlugin.Log.LogError("'" + src.name + "' has no Ship component");
                return null;
            }

            // A copy of the first rigging line's renderer, kept for the tethers.
            LineRenderer ropeTemplate = go.GetComponentsInChildren<LineAttach>(true)
                .Select(l => l.GetComponent<LineRenderer>())
                .FirstOrDefault(l => l != null);
            LineRenderer rope = ropeTemplate != null
                ? UnityEngine.Object.Instantiate(ropeTemplate.gameObject, Prefabs.Holder, false).GetComponent<LineRenderer>()
                : null;
            RopeTemplate = rope;

            // The rope template is copied before this call because the call can destroy every
            // rigging line. The copy sits under the prefab holder rather than under the hull, so
            // it survives.
            RemoveMast(go, ship);

            ZeppelinFlight flight = go.AddComponent<ZeppelinFlight>();
            go.AddComponent<ZeppelinCapture>();
            go.AddComponent<ZeppelinBombing>();

            // The bounds are measured after the mast and sail are gone and before the ballistas
            // and gjall are added, so only the hull is counted.
            Bounds hull = HullBounds(go);
            flight.HullCenter = hull.center;
            flight.HullExtents = hull.extents;
            // Without a helm attach point, the hull's centre height stands in for the deck.
            flight.DeckY = ship.m_shipControlls != null && ship.m_shipControlls.m_attachPoint != null
                ? go.transform.InverseTransformPoint(ship.m_shipControlls.m_attachPoint.position).y
                : flight.HullCenter.y;
            SkidbladnirPlugin.Log.LogInfo("Hull centre " + flight.HullCenter + ", half-size " + flight.HullExtents +
                ", helm seat at " + flight.DeckY.ToString("F2"));

            // The order matters. The ropes look up the ballistas and gjall by name. The layout
            // moves the tie points the ropes create, and it reads the hull values set on
            // ZeppelinFlight just above.
            AddBallistas(turret, go.transform);
            AddGjall(gjall, go.transform);
            AddRopes(go.transform, rope);
            ApplyLayout(go.transform);
            SkidbladnirPlugin.Log.LogInfo("Created Skidbladnir from " + src.name);
            return go;
        }

        private static void RemoveMast(GameObject go, Ship ship)
        {
            Transform mast = ship.m_mastObject != null ? ship.m_mastObject.transform : null;
            Transform sail = ship.m_sailObject != null ? ship.m_sailObject.transform : null;

            List<string> log = new List<string>();

            // Rigging with a missing end, or tied to the mast or the sail, goes
            // with them.
            foreach (LineAttach rope in go.GetComponentsInChildren<LineAttach>(true).ToList())
            {
                // A rope with any null end is removed; a rope with an empty attachment list is
                // kept. A destroyed ancestor makes later entries in these lists null, so the two
                // passes below skip nulls.
                if (rope.m_attachments.Any(t => t == null ||
                    (mast != null && t.IsChildOf(mast)) || (sail != null && t.IsChildOf(sail))))
                {
                    log.Add("rigging '" + rope.name + "'");
                    UnityEngine.Object.DestroyImmediate(rope.gameObject);
                }
            }
            if (mast != null)
            {
                log.Add("mast '" + mast.name + "'");
                UnityEngine.Object.DestroyImmediate(mast.gameObject);
            }
            if (sail != null)
            {
                log.Add("sail '" + sail.name + "'");
                UnityEngine.Object.DestroyImmediate(sail.gameObject);
            }
            // The Ship is left holding no references to the destroyed mast and sail.
            ship.m_mastObject = null;
            ship.m_sailObject = null;
            ship.m_hasSail = false;

            // The mast's own collider and the tent holders, by name.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true).ToList())
            {
                if (t == null)
                {
                    continue;
                }
                // This is an ordinal prefix match, so every object whose name starts with
                // "ShipTentHolders" is removed.
                if (t.name == "mastbox_collider" || t.name.StartsWith("ShipTentHolders", StringComparison.Ordinal))
                {
                    log.Add("'" + t.name + "'");
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }

            // Anything else that is clearly rigging: masts, yards, sails and booms.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true).ToList())
            {
                if (r == null)
                {
                    continue;
                }
                string n = r.gameObject.name.ToLowerInvariant();
                // The match is on a case-insensitive substring, so a name like "MastTop" becomes
                // "masttop" and goes. The whole GameObject goes with it, children included.
                if (n.Contains("mast") || n.Contains("yard") || n.Contains("sail") || n.Contains("boom"))
                {
                    log.Add("'" + r.gameObject.name + "'");
                    UnityEngine.Object.DestroyImmediate(r.gameObject);
                }
            }

            SkidbladnirPlugin.Log.LogInfo("Removed " + (log.Count > 0 ? string.Join(", ", log) : "nothing"));
        }

        private static Bounds HullBounds(GameObject go)
        {
            // With no mesh renderers this returns a zero-size box at the origin. Centres are
            // brought into the root's frame, but sizes keep the world axes and scale of each
            // renderer's box.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Bounds b = r.bounds;
                Vector3 center = go.transform.InverseTransformPoint(b.center);
                if (first)
                {
                    bounds = new Bounds(center, b.size);
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(new Bounds(center, b.size));
                }
            }
            return bounds;
        }

        // The four ballistas: copies of the turret piece stripped down to the
        // gun model, each with a BallistaMount that aims the body and neck.
        internal static readonly string[] BallistaNames =
        {
            "Ballista_PortFore",
            "Ballista_PortAft",
            "Ballista_StarboardFore",
            "Ballista_StarboardAft",
        };

        private static void AddBallistas(GameObject src, Transform root)
        {
            if (src == null)
            {
                SkidbladnirPlugin.Log.LogWarning("'" + BallistaPrefab + "' not found; no ballistas on the zeppelin");
                return;
            }

            // The order of BallistaNames is relied on elsewhere. Indices 0 and 1 are port and 2
            // and 3 are starboard, fore before aft, both in AddRopes (i * 2 + j) and in
            // ApplyLayout (i < 2, i % 2).
            foreach (string name in BallistaNames)
            {
                GameObject go = UnityEngine.Object.Instantiate(src, root, false);
                go.name = name;

                Turret script = go.GetComponent<Turret>();
                Transform body = script != null && script.m_turretBody != null ? script.m_turretBody.transform : null;

                // The model's own parts: the yaw body, the pitch neck and the
                // armed and unarmed meshes. The eye is renamed so the ropes can
                // find it. Everything else is casing.
                List<Transform> model = new List<Transform>();
                Transform neck = null;
                GameObject armed = null;
                GameObject unarmed = null;
                if (script != null)
                {
                    if (script.m_turretBody != null)
                    {
                        model.Add(script.m_turretBody.transform);
                    }
                    if (script.m_turretNeck != null)
                    {
                        neck = script.m_turretNeck.transform;
                        model.Add(neck);
                    }
                    if (script.m_eye != null)
                    {
                        // The eye is renamed before stripping so that AddRopes can find it by name
                        // with FindDeep.
                        script.m_eye.name = RopeEyeName;
                    }
                    armed = script.m_turretBodyArmed;
                    unarmed = script.m_turretBodyUnarmed;
                    if (armed != null)
                    {
                        model.Add(armed.transform);
                    }
                    if (unarmed != null)
                    {
                        model.Add(unarmed.transform);
                        unarmed.SetActive(false);
                    }
                    if (armed != null)
                    {
                        armed.SetActive(true);
                    }
                }
                // When the turret script yields no model parts, no renderers are removed.
                if (model.Count > 0)
                {
                    // Remove every other renderer, inactive children included.
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true).ToList())
                    {
                        if (r == null || model.Any(m => r.transform.IsChildOf(m)))
                        {
                            continue;
                        }
                        // If a kept model part sits under this renderer's object, destroying that
                        // object would take the model with it, so only the renderer component is
                        // removed.
                        if (model.Any(m => m.IsChildOf(r.transform)))
                        {
                            // The model sits under this object, so only the
                            // renderer goes and the object stays.
                            UnityEngine.Object.DestroyImmediate(r);
                            continue;
                        }
                        UnityEngine.Object.DestroyImmediate(r.gameObject);
                    }
                }
                // This destroys the Turret script, so every field read from it (body, neck, eye,
                // armed, unarmed) has to be taken first. It also removes all colliders, which is
                // why the BoxCollider below is added afterwards.
                StripToModel(go);

                BallistaMount mount = go.AddComponent<BallistaMount>();
                // The pivot is the neck's position in the ballista's own frame, or the origin when
                // there is no neck. ApplyLayout uses it to place the neck at the configured point.
                mount.Pivot = neck != null ? go.transform.InverseTransformPoint(neck.position) : Vector3.zero;
                if (body != null)
                {
                    mount.Body = body;
                    // The rest rotations are captured here, before anything has aimed the parts.
                    mount.BaseBody = body.localRotation;
                }
                if (neck != null)
                {
                    mount.Neck = neck;
                    mount.BaseNeck = neck.localRotation;
                }
                mount.Armed = armed;
                mount.Unarmed = unarmed;

                BoxCollider collider = go.AddComponent<BoxCollider>();
                collider.center = mount.Pivot + Vector3.up * 0.5f;
                collider.size = new Vector3(1.4f, 1.1f, 1.8f);

                // Only the ballista root takes the hull's layer; its children keep their own.
                go.layer = root.gameObject.layer;
                go.AddComponent<BallistaReapply>();
            }
        }

        // One harnessed gjall per side, stripped to its model, with anchor
        // points for the ropes hung on its hip joint.
        private static void AddGjall(GameObject src, Transform root)
        {
            if (src == null)
            {
                SkidbladnirPlugin.Log.LogWarning("'Gjall' not found; no harnessed gjall on the zeppelin");
                return;
            }

            foreach (string name in new[] { PortGjallName, StarboardGjallName })
            {
                GameObject go = StripToModel(UnityEngine.Object.Instantiate(src, root, false));
                go.name = name;
                // Position, rotation and scale are reset so that the bounds and anchor offsets
                // below are measured at unit scale. ApplyLayout sets the real scale and position
                // later.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;

                Bounds bounds = LocalBounds(go.transform);

                // The anchors are placed about the hip joint where there is one,
                // else about the model centre.
                Transform hip = FindDeep(go.transform, "Hip");
                Vector3 core = hip != null ? go.transform.InverseTransformPoint(hip.position) : bounds.center;
                SkidbladnirPlugin.Log.LogInfo("Gjall model: centre " + bounds.center + ", size " + bounds.size + ", core " + core);

                // Anchor markers fore and aft of the core, moved under the hip
                // so they follow it.
                string[] names = { "RopeAnchorFore", "RopeAnchorAft", "RigAnchorFore", "RigAnchorAft" };
                // The offsets are fractions of the model's length along z. For a model 10 long,
                // the rope anchors sit 2 fore and aft of the core and the rig anchors sit 4.
                float[] offsets = { 0.2f, -0.2f, 0.4f, -0.4f };
                for (int i = 0; i < names.Length; i++)
                {
                    Transform anchor = new GameObject(names[i]).transform;
                    anchor.SetParent(go.transform, false);
                    anchor.localPosition = core + new Vector3(0f, 0f, offsets[i] * bounds.size.z);
                    if (hip != null)
                    {
                        // The anchor is re-parented keeping its world position, so it stays where
                        // it was placed but then moves with the hip.
                        anchor.SetParent(hip, true);
                    }
                }

                // Starts inactive.
                go.SetActive(false);
            }
        }

        // The ropes on each side: one from each ballista to the gjall on that
        // side, and rigging from the gunwale, bow and stern to its anchors. All
        // are copies of the Drakkar's rigging line, held under one inactive
        // holder per side.
        private static void AddRopes(Transform root, LineRenderer template)
        {
            if (template == null)
            {
                SkidbladnirPlugin.Log.LogWarning("No rigging line on the Drakkar to copy; no ropes");
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                string holder = i == 0 ? PortRopesName : StarboardRopesName;
                string gjall = i == 0 ? PortGjallName : StarboardGjallName;

                Transform t = new GameObject(holder).transform;
                t.SetParent(root, false);
                Transform g = root.Find(gjall);
                Transform foreAnchor = FindDeep(g, "RopeAnchorFore");
                Transform aftAnchor = FindDeep(g, "RopeAnchorAft");
                // Without the gjall's anchors the holder stays, but it gets no ropes and is never
                // deactivated.
                if (foreAnchor == null || aftAnchor == null)
                {
                    continue;
                }

                float side = i == 0 ? -1f : 1f;
                for (int j = 0; j < 2; j++)
                {
                    // For example, i = 1 and j = 0 gives index 2, Ballista_StarboardFore, which
                    // matches the starboard side and the fore anchor.
                    string name = BallistaNames[i * 2 + j];
                    // Hang from the ballista's eye, or from the ballista itself
                    // where it has none.
                    Transform from = FindDeep(root.Find(name), RopeEyeName) ?? root.Find(name);
                    // When the ballista is missing, both lookups give null and MakeRope adds no
                    // rope for it.
                    Transform to = j == 0 ? foreAnchor : aftAnchor;
                    MakeRope(template, t, "Rope_" + name, from, to);

                    // The ballista's target is the anchor its rope ends at.
                    BallistaMount mount = root.Find(name)?.GetComponent<BallistaMount>();
                    if (mount != null)
                    {
                        mount.Target = to;
                    }
                }

                // From the gunwale on this side, and from the bow and stern
                // posts, to the gjall's anchors.
                MakeRope(template, t, "Rig_GunwaleFore", HullPoint(root, t, "GunwaleFore", Mirror(GunwaleFore, side)), foreAnchor);
                MakeRope(template, t, "Rig_GunwaleAft", HullPoint(root, t, "GunwaleAft", Mirror(GunwaleAft, side)), aftAnchor);
                // The bow and stern ropes fall back to the rope anchors when the rig anchors are
                // absent.
                MakeRope(template, t, "Rig_Bow", HullPoint(root, t, "Bow", BowPost), FindDeep(g, "RigAnchorFore") ?? foreAnchor);
                MakeRope(template, t, "Rig_Stern", HullPoint(root, t, "Stern", SternPost), FindDeep(g, "RigAnchorAft") ?? aftAnchor);

                t.gameObject.SetActive(false);
            }
        }

        // A hull lashing point mirrored to the given side of the keel.
        private static Vector3 Mirror(Vector3 p, float side)
        {
            // The sign of the side alone picks port (-1) or starboard (+1).
            return new Vector3(Mathf.Abs(p.x) * side, p.y, p.z);
        }

        // A marker under the rope holder at a point given in the hull's frame.
        private static Transform HullPoint(Transform root, Transform holder, string name, Vector3 at)
        {
            Transform tie = new GameObject("Tie_" + name).transform;
            tie.SetParent(holder, false);
            // The point is set in world space from the root's frame, so it is right wherever the
            // holder sits under the root.
            tie.position = root.TransformPoint(at);
            return tie;
        }

        // A tether between two points: a copy of the Drakkar's rope, so the
        // rope's own material and thickness are copied as well.
        private static void MakeRope(LineRenderer template, Transform holder, string name, Transform from, Transform to)
        {
            if (from == null || to == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, holder, false);
            go.name = name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            // The children are copied into a list first so that destroying them does not disturb
            // the enumeration of the transform.
            foreach (Transform child in go.transform.Cast<Transform>().ToList())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            LineRenderer line = go.GetComponent<LineRenderer>();
            // Two points are kept, and they are local to the rope object. The copied LineAttach is
            // given this rope's own two ends in place of the template's.
            line.positionCount = 2;
            line.useWorldSpace = false;

            LineAttach attach = go.GetComponent<LineAttach>();
            attach.m_attachments = new List<Transform> { from, to };
        }

        // Places the ballistas, the bow and stern tie points and the gjall from
        // the current config, in the hull's own frame.
        internal static void ApplyLayout(Transform root)
        {
            // This can be rerun on a built hull to apply new config values. Everything is found by
            // name, and missing parts are skipped.
            ZeppelinFlight flight = root.GetComponent<ZeppelinFlight>();
            if (flight == null)
            {
                return;
            }
            Vector3 centre = flight.HullCenter;
            Vector3 extents = flight.HullExtents;

            for (int i = 0; i < BallistaNames.Length; i++)
            {
                Transform t = root.Find(BallistaNames[i]);
                if (t == null)
                {
                    continue;
                }
                // Port pair first, then starboard; fore then aft in each.
                float side = i < 2 ? -1f : 1f;
                // For example, i = 0 is port fore: side -1, along +1, yawed -90 degrees. With a
                // hull half-width of 2 and an outboard value of 0.9, the pivot sits at x = -1.8.
                float along = (i % 2) == 0 ? 1f : -1f;
                // Turned to face outboard, placed so the pivot lands at the
                // configured point above the deck.
                Quaternion yaw = Quaternion.Euler(0f, 90f * side, 0f);
                Vector3 pivot = new Vector3(extents.x * BallistaOutboard * side, flight.DeckY + BallistaRail, centre.z + extents.z * BallistaAlong * along);
                BallistaMount bm = t.GetComponent<BallistaMount>();
                t.localRotation = yaw;
                // The yawed mount pivot is subtracted so that the neck, not the ballista origin,
                // lands on the computed point.
                t.localPosition = pivot - yaw * (bm != null ? bm.Pivot : Vector3.zero);
            }

            // The bow and stern tie points of each side's rigging.
            foreach (string holder in new[] { PortRopesName, StarboardRopesName })
            {
                Transform t = root.Find(holder);
                Transform bow = t != null ? t.Find("Tie_Bow") : null;
                Transform stern = t != null ? t.Find("Tie_Stern") : null;
                if (bow != null)
                {
                    // The tie points are moved again here because the bow and stern distances come
                    // live from the config.
                    bow.position = root.TransformPoint(BowPost);
                }
                if (stern != null)
                {
                    stern.position = root.TransformPoint(SternPost);
                }
            }

            // The gjall, out to each side relative to the helm seat height,
            // tilted outward.
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Transform t = root.Find(i == 0 ? PortGjallName : StarboardGjallName);
                if (t == null)
                {
                    continue;
                }
                t.localScale = Vector3.one * GjallScale;
                t.localPosition = new Vector3(GjallSide * side, flight.DeckY + GjallHeight, centre.z + GjallForward);
                // The roll is mirrored by side. With a tilt of 10, the port gjall rolls +10
                // degrees and the starboard one -10 degrees.
                t.localRotation = Quaternion.Euler(0f, 0f, -GjallTilt * side);
            }
        }

        // The live layout in one readable line.
        internal static string LayoutText
        {
            get
            {
                return "ballista outboard " + BallistaOutboard.ToString("0.##") + " along " + BallistaAlong.ToString("0.##") +
                    " rail " + BallistaRail.ToString("0.##") + "; " +
                    "gjall side " + GjallSide.ToString("0.##") + " height " + GjallHeight.ToString("0.##") +
                    " forward " + GjallForward.ToString("0.##") + " scale " + GjallScale.ToString("0.##") +
                    " tilt " + GjallTilt.ToString("0.##") + "; " +
                    "rigging bow " + SkidbladnirPlugin.RigBow.Value.ToString("0.##") +
                    " stern " + SkidbladnirPlugin.RigStern.Value.ToString("0.##");
            }
        }

        // The bounds of the mesh and skinned mesh renderers under t, in t's
        // own frame.
        internal static Bounds LocalBounds(Transform t)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, line and other renderers are left out of the bounds.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                {
                    continue;
                }
                Bounds b;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // Skinned meshes use their local bounds.
                    Bounds local = skinned.localBounds;
                    // The absolute lossy scale keeps the size positive under mirrored scale.
                    // Rotation is not applied to the size.
                    b = new Bounds(
                        t.InverseTransformPoint(skinned.transform.TransformPoint(local.center)),
                        Vector3.Scale(local.size, Abs(skinned.transform.lossyScale)));
                }
                else
                {
                    b = new Bounds(t.InverseTransformPoint(r.bounds.center), r.bounds.size);
                }
                if (first)
                {
                    bounds = b;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(b);
                }
            }
            return bounds;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        // A transform by name anywhere under t, looking into inactive parts too.
        internal static Transform FindDeep(Transform t, string name)
        {
            if (t == null)
            {
                return null;
            }
            // The search includes t itself and returns the first match in depth-first order, so
            // with duplicate names the first one wins.
            foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        // Leaves only the model: every behaviour outside UnityEngine goes, bar
        // LOD fading and ballista mounts, over several passes, then the
        // rigidbodies and the colliders.
        internal static GameObject StripToModel(GameObject go)
        {
            // Several passes are needed because Unity refuses to destroy a component that another
            // component on the same object still requires. Each pass clears the components whose
            // dependents went in an earlier pass, so chains of up to four such dependencies are
            // fully removed.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b == null || b is LodFadeInOut || b is BallistaMount)
                    {
                        continue;
                    }
                    // A type in the global namespace has a null namespace, which is read as ""
                    // here, so it is destroyed. Anything under UnityEngine, including
                    // sub-namespaces, is kept.
                    if (((b.GetType().Namespace ?? "").StartsWith("UnityEngine")))
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(b);
                }
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            return go;
        }

        private static void Dump(params GameObject[] prefabs)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (GameObject prefab in prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    DumpNode(sb, prefab.transform, prefab.transform, 0);
                }
                // This overwrites the same file on every build. Any failure is only logged, so the
                // build goes on.
                System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "SkidbladnirParts.txt"), sb.ToString());
            }
            catch (Exception ex)
            {
                SkidbladnirPlugin.Log.LogWarning("Parts dump failed: " + ex.Message);
            }
        }

        private static void DumpNode(System.Text.StringBuilder sb, Transform root, Transform t, int depth)
        {
            IEnumerable<string> comps = t.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name);
            // Positions are given relative to each dumped prefab's root.
            Vector3 p = root.InverseTransformPoint(t.position);
            sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)")
                .Append("  at (").Append(p.x.ToString("F2")).Append(", ").Append(p.y.ToString("F2")).Append(", ").Append(p.z.ToString("F2")).Append(")  [")
                .Append(string.Join(", ", comps)).Append(']');
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                sb.Append("  mesh ").Append(mf.sharedMesh.name).Append(' ').Append(mf.sharedMesh.bounds.size);
            }
            LineAttach la = t.GetComponent<LineAttach>();
            if (la != null)
            {
                sb.Append("  attached to ").Append(string.Join(", ", la.m_attachments.Select(a => a != null ? a.name : "null")));
            }
            sb.AppendLine();
            foreach (Transform child in t)
            {
                DumpNode(sb, root, child, depth + 1);
            }
        }

        // Builds the zeppelin once and registers it with each scene.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            /// <summary>
            /// Priority 0 is Harmony's last, so this runs after other postfixes on Awake.
            /// </summary>
            [HarmonyPriority(0)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (_prefab == null)
                    {
                        _prefab = Create(__instance);
                    }
                    // The one cached prefab is registered again with each new scene.
                    Prefabs.Register(__instance, _prefab);
                }
                catch (Exception ex)
                {
                    // The exception is caught so that the scene's Awake is not interrupted.
                    SkidbladnirPlugin.Log.LogError($"Registering the zeppelin failed: {ex}");
                }
            }
        }
    }
}
