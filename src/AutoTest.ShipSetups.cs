/*
 * Stages the game world for individual trailer shots and provides the shot, camera and posing
 * helpers the recorder uses. The setup coroutines share instance state: the elder, the flying
 * zeppelin in _zepFly, the lightning light, the troll and the flyover ship. Order matters, because
 * SweepSetup and BombSetup only act on the _zepFly that FlightStormSetup assigns. Harmony patches
 * read static fields (CamPos, CamFov, WalkDir, BlockHold, DodgeOnce, CrouchHold, IvaldiPose,
 * TrailerFolder), so setting or clearing those fields steers the camera, local input, one NPC's AI
 * and on-screen messages. Most setups yield on Tp and timed waits so the game has frames to settle
 * between steps.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Splatform;

namespace Skidbladnir
{
    internal partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Puts the zeppelin at stage 3, hovers the player above the anchor and places a frozen
        /// elder at a chosen bearing. The elder is spawned only when none exists, so repeated runs
        /// reuse it.
        /// </summary>
        private IEnumerator ElderRiseSetup(Player player)
        {
            if (_aimer != null)
            {
                // Each mount's Override is cleared before the aimer is destroyed so that no mount
                // is left pointing at it. With no zeppelin, the empty array makes this a no-op.
                foreach (BallistaMount m in Anchor.Zeppelin != null ? Anchor.Zeppelin.GetComponentsInChildren<BallistaMount>(true) : new BallistaMount[0]) { m.Override = null; }
                UnityEngine.Object.Destroy(_aimer);
                _aimer = null;
            }
            if (Anchor.Stage != 3) { Anchor.SetStage(3); }
            ShowPlayer(player, true);
            yield return Tp(player, Anchor.World(new Vector3(0f, 40.8f, -15f)), false);
            // The candidate distance 34 and height 40.5 are the same offsets used for the spawn
            // below.
            _elderBearing = BestBearing(d => Anchor.transform.position + Vector3.up * 44.5f, new[] { 34f }, new[] { 40.5f }, _towerBearing + 90f);
            SetEnv("Mistlands_clear", 0.6f);
            if (_elder == null)
            {
                _elder = Anchor.SpawnElder(Anchor.transform.position + Bearing(_elderBearing) * 34f + Vector3.up * 40.5f);
                // The elder is frozen only after a one-second wait. If it has gone by then,
                // nothing is frozen.
                yield return new WaitForSeconds(1f);
                if (_elder != null)
                {
                    // Disabling every BaseAI and making the body kinematic keeps the elder hanging
                    // exactly where it spawned.
                    foreach (BaseAI ai in _elder.GetComponents<BaseAI>()) { ai.enabled = false; }
                    Rigidbody erb = _elder.GetComponent<Rigidbody>();
                    if (erb != null) { erb.isKinematic = true; }
                }
            }
        }

        /// <summary>
        /// Drops any existing elder, forces stage 3, then stands the player at ballista 2 facing
        /// off the zeppelin's right side, where a fresh elder is spawned.
        /// </summary>
        private IEnumerator FireSetup(Player player)
        {
            if (_elder != null) { ZNetScene.instance.Destroy(_elder.gameObject); _elder = null; }
            Anchor.SetStage(3);
            yield return new WaitForSeconds(1f);
            ZeppelinFlight zep = Anchor.Zeppelin;
            if (zep == null) { yield break; }
            Transform bow = BallistaAt(2);
            if (bow != null)
            {
                // The player stands 1.4 units to the left of the mount and 0.2 up, facing along
                // the zeppelin's flattened right axis.
                yield return Tp(player, bow.position - zep.transform.right * 1.4f + Vector3.up * 0.2f, false);
                player.transform.rotation = Quaternion.LookRotation(TrailerVec.Flat(zep.transform.right));
            }
            ZeppelinCapture cap = zep.GetComponent<ZeppelinCapture>();
            Transform hn = cap?.Harness(1);
            // The elder goes 14 units right of and 3 above harness 1. Without a capture component
            // or that harness, it falls back to 20 units right of the zeppelin's centre.
            Vector3 elderAt = hn != null ? hn.position + zep.transform.right * 14f + Vector3.up * 3f : zep.transform.position + zep.transform.right * 20f;
            _elder = Anchor.SpawnElder(elderAt);
        }

        /// <summary>
        /// Moves to stage 5 and waits up to 20 seconds for an operational zeppelin. The player then
        /// takes the helm, is pushed forward with four seconds of upward lift, and is given a storm
        /// sky and a lightning light.
        /// </summary>
        private IEnumerator FlightStormSetup(Player player)
        {
            if (_elder != null) { ZNetScene.instance.Destroy(_elder.gameObject); _elder = null; }
            Anchor.SetStage(5);
            // If the wait runs out, _zepFly may be null, and the setup ends early.
            yield return WaitFor(() => Anchor.Zeppelin != null && Anchor.Zeppelin.Operational, 20f);
            _zepFly = Anchor.Zeppelin;
            if (_zepFly == null) { yield break; }
            SetEnv("Mistlands_thunder", 0f);
            ShowPlayer(player, true);
            Ship zship = _zepFly.Ship;
            // Uses the helm's attach point when it has one, otherwise the controls' own position.
            Vector3 helm = zship.m_shipControlls.m_attachPoint != null ? zship.m_shipControlls.m_attachPoint.position : zship.m_shipControlls.transform.position;
            yield return Tp(player, helm + _zepFly.transform.forward * 1.5f + Vector3.up * 0.4f, false);
            yield return new WaitForSeconds(1f);
            // Interacting first attaches the player to the controls, and the half-second pause
            // comes before the Forward call.
            zship.m_shipControlls.Interact(player, false, false);
            yield return new WaitForSeconds(0.5f);
            zship.Forward();
            // The lift holds for the four-second wait below and is then reset to zero.
            LiftOverride = 0.6f;
            // The light is created once and reused on later runs. It stays at zero intensity here,
            // so it adds no light until its intensity is raised.
            if (_flash == null)
            {
                GameObject lg = new GameObject("TrailerLightning");
                _flash = lg.AddComponent<Light>();
                _flash.type = LightType.Directional;
                _flash.color = new Color(0.72f, 0.80f, 1f);
                _flash.shadows = LightShadows.Soft;
                _flash.intensity = 0f;                     // dark until a stroke
            }
            // The light's direction points backward, to the left and steeply down, so it falls
            // from above the front-right of the zeppelin.
            _flash.transform.rotation = Quaternion.LookRotation(-_zepFly.transform.forward - _zepFly.transform.right * 0.5f - Vector3.up * 0.9f);
            yield return new WaitForSeconds(4f);
            LiftOverride = 0f;
        }

        /// <summary>
        /// Does nothing unless FlightStormSetup left a zeppelin in _zepFly. It calls Forward twice
        /// and leaves a downward lift of -0.4 in place; BombSetup later sets it back to zero.
        /// </summary>
        private IEnumerator SweepSetup(Player player)
        {
            if (_zepFly == null) { yield break; }
            Ship zship = _zepFly.Ship;
            zship.Forward();
            zship.Forward();
            LiftOverride = -0.4f;
            yield return null;
        }

        /// <summary>
        /// Clears any lift override, then makes requests 0 and 1 on the flying zeppelin's bombing
        /// component for this player. Both requests are skipped when there is no zeppelin or
        /// component.
        /// </summary>
        private IEnumerator BombSetup(Player player)
        {
            LiftOverride = 0f;
            ZeppelinBombing zb = _zepFly != null ? _zepFly.GetComponent<ZeppelinBombing>() : null;
            if (zb != null)
            {
                zb.Request(0, player);
                zb.Request(1, player);
            }
            yield return null;
        }

        /// <summary>
        /// Clears flight state and spawned extras, then picks a troll prefab and searches the world
        /// for flat, dry ground in the chosen biome. There it places the troll facing a hidden
        /// ghost-mode player, with a kinematic zeppelin overhead.
        /// </summary>
        private IEnumerator GammelSetup(Player player)
        {
            LiftOverride = 0f;
            WalkDir = null;
            if (player.IsAttached()) { player.AttachStop(); }
            ClearExtras();
            List<GameObject> ps = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Character>() != null).ToList();
            // The fallbacks are tried in this order: a name containing "gammel", then exactly
            // "TrollFrost", then a name containing both "troll" and "ice", then exactly "Troll".
            // Each picks the first match in prefab order.
            GameObject troll = ps.FirstOrDefault(p => p.name.IndexOf("gammel", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? ps.FirstOrDefault(p => p.name.Equals("TrollFrost", StringComparison.OrdinalIgnoreCase))
                ?? ps.FirstOrDefault(p => p.name.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0 && p.name.IndexOf("ice", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? ps.FirstOrDefault(p => p.name.Equals("Troll", StringComparison.OrdinalIgnoreCase));
            Note("trolls in this game: " + string.Join(", ", ps.Where(p => p.name.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0).Select(p => p.name)) + "; using " + (troll?.name ?? "none"));
            WorldGenerator wg = WorldGenerator.instance;
            Heightmap.Biome biome;
            // DeepNorth is used only if the biome enum has such a member; otherwise the search
            // falls back to Mountain.
            if (!Enum.TryParse("DeepNorth", out biome)) { biome = Heightmap.Biome.Mountain; }
            Vector3? spot = null;
            foreach (Heightmap.Biome b in new[] { biome, Heightmap.Biome.Mountain })
            {
                // Rings run from radius 1500 to 10100 in 200-unit steps, with 64 points each 5.625
                // degrees apart, so the first candidate is (1500, 0). The search stops at the
                // first hit.
                for (float r = 1500f; r < 10300f && !spot.HasValue; r += 200f)
                {
                    for (int k = 0; k < 64 && !spot.HasValue; k++)
                    {
                        float ang = k * Mathf.PI * 2f / 64f;
                        float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                        if (wg.GetBiome(x, z, 0.02f) != b) { continue; }
                        float h = wg.GetHeight(x, z);
                        // A spot must sit at least 3 units above water level.
                        if (h < ZoneSystem.instance.m_waterLevel + 3f) { continue; }
                        // The spot is treated as flat when the height changes 12 units east and 12
                        // units north add up to less than 3. For example, changes of 1 and 1.5
                        // pass, while 2 and 1.5 are rejected.
                        if (Mathf.Abs(wg.GetHeight(x + 12f, z) - h) + Mathf.Abs(wg.GetHeight(x, z + 12f) - h) >= 3f) { continue; }
                        spot = new Vector3(x, h, z);
                    }
                }
                // Biomes are tried in order, and the first one that yields a spot ends the search.
                if (spot.HasValue) { Note($"gammeltroll ground: {b} at {spot}"); break; }
            }
            if (!spot.HasValue || troll == null) { yield break; }
            // The player is parked 30 up and 30 south of the spot, and four seconds pass before
            // the ground height there is read.
            yield return Tp(player, spot.Value + new Vector3(0f, 30f, -30f), true);
            yield return new WaitForSeconds(4f);
            Vector3 g = spot.Value;
            g.y = ZoneSystem.instance.GetGroundHeight(g);
            // The hidden, ghost-mode player stands 18 units south (-z) of the troll and 0.5 units
            // up.
            ShowPlayer(player, false);
            player.SetGhostMode(true);
            yield return Tp(player, g + new Vector3(0f, 0.5f, -18f), false);
            GameObject trollGo = UnityEngine.Object.Instantiate(troll, g + Vector3.up * 0.3f, Quaternion.Euler(0f, 180f, 0f));   // faces -z, toward the player
            _troll = trollGo.GetComponent<Character>();
            // The troll is tracked in _extras alongside the other spawned characters.
            _extras.Add(_troll);
            _flyDir = Vector3.right;
            GameObject zp = ZeppelinPrefab.Prefab;
            if (_flyover != null) { ZNetScene.instance.Destroy(_flyover); _flyover = null; }
            if (zp != null)
            {
                // Any earlier flyover is destroyed first. The new one spawns 22 units up and 45
                // units back along -_flyDir, facing +x.
                _flyover = UnityEngine.Object.Instantiate(zp, g + Vector3.up * 22f - _flyDir * 45f, Quaternion.LookRotation(_flyDir));
                ZDO fz = _flyover.GetComponent<ZNetView>().GetZDO();
                fz.Set("skid_gjall_p", true);
                fz.Set("skid_gjall_s", true);
                Rigidbody frb = _flyover.GetComponent<Rigidbody>();
                // Making the body kinematic keeps the flyover from falling or drifting.
                if (frb != null) { frb.isKinematic = true; }
            }
            var envNames = EnvMan.instance.m_environments.Select(e => e.m_name).ToList();
            // Falls back to "Snow" when the game defines no "Twilight_Clear" environment.
            SetEnv(envNames.Contains("Twilight_Clear") ? "Twilight_Clear" : "Snow", 0.5f);
        }
        /// <summary>
        /// Defaults to forward; GammelSetup sets it to +x.
        /// </summary>
        private Vector3 _flyDir = Vector3.forward;

        /// <summary>
        /// Writes shots.csv into the directory that contains _frameDir, one "name,from,to" row per
        /// shot. Invariant culture keeps the decimal point, giving rows such as "intro,0,2.5". Any
        /// error is logged rather than thrown.
        /// </summary>
        private void WriteShotList(IEnumerable<TShot> shots)
        {
            try
            {
                System.IO.File.WriteAllLines(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_frameDir), "shots.csv"),
                    new[] { "name,from,to" }.Concat(shots.Select(s => s.Name + "," + s.From.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "," + s.To.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
            catch (Exception e) { Note("shot list not written: " + e.Message); }
        }

        /// <summary>
        /// A camera pose given as a position, a target to look at, a field of view (default 50) and
        /// a collision flag (default true).
        /// </summary>
        private class Cam
        {
            public Vector3 Pos, LookAt;
            public float Fov;
            public bool Collide;
            public Cam(Vector3 pos, Vector3 look, float fov = 50f, bool collide = true) { Pos = pos; LookAt = look; Fov = fov; Collide = collide; }
            // the trailer's shots set it up by name; OrbitK is the shot's orbit share
            public Cam() : this(Vector3.zero, Vector3.forward) { }
            public float OrbitK;
        }
        /// <summary>
        /// One trailer shot: its name and From/To values (written to the shot list), a setup
        /// coroutine factory, a camera function of two floats, a per-step action and a float
        /// mapping.
        /// </summary>
        private class TShot
        {
            public string Name;
            public float From, To;
            public Func<IEnumerator> Setup;
            public Func<float, float, Cam> Camera;
            public Action<float, float> Each;
            public Func<float, float> Slow;
        }
        internal static string LastWalkState = "";

        /// <summary>
        /// The first entry is the baseline. Each of the others changes one value: the vector's x to
        /// 3, its y to ±1.5, the second float to 28 or the first float to 1.8.
        /// </summary>
        private static readonly (float, float, Vector2)[] SweepCases = new[]
        {
            (2f, 20f, new Vector2(2f, 0f)),
            (2f, 20f, new Vector2(3f, 0f)),
            (2f, 20f, new Vector2(2f, 1.5f)),
            (2f, 20f, new Vector2(2f, -1.5f)),
            (2f, 28f, new Vector2(2f, 0f)),
            (1.8f, 20f, new Vector2(2f, 0f)),
        };
        /// <summary>
        /// These reflection handles are null when the field is missing. PlacePlayer checks LookYaw
        /// before writing to it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo VisRightInstance =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly System.Reflection.FieldInfo LookYaw =
            AccessTools.Field(typeof(Player), "m_lookYaw");
        private static readonly string[] PropWords = new[] { "hammer", "sledge", "pickaxe", "lantern", "torch", "dverg", "helmet", "cape", "demister", "tankard", "hoe", "cultivator", "tool", "key", "scroll", "spyglass", "goggle", "chisel", "tong", "apron", "wrench", "mace", "hood" };
        private static readonly string[] PhotoNames = new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_Lighthouse1_new", "Mistlands_Harbour1", "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_RoadPost1", "Mistlands_DvergrTownEntrance1", "Mistlands_Viaduct1" };

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class CameraOverride
        {
            /// <summary>
            /// Runs after the game's own camera update, so a set CamPos replaces the position and
            /// rotation that update chose. A null CamPos hands control back to the game.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                if (CamPos.HasValue) { __instance.transform.SetPositionAndRotation(CamPos.Value, CamRot); }
            }
        }

        private readonly List<string> _lines = new List<string>();

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class MenuStart
        {
            private static void Postfix(FejdStartup __instance)
            {
                // Starts StartWorld on the main menu once it has started, but only when Enabled is
                // set and _started is not.
                if (Enabled && !_started) { __instance.StartCoroutine(StartWorld(__instance)); }
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class WalkPatch
        {
            /// <summary>
            /// Only the local player is affected. WalkDir forces walking (never running), BlockHold
            /// keeps blocking held, and DodgeOnce fires one dodge and clears itself.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool run, ref bool block, ref bool blockHold, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer) { return; }
                if (WalkDir.HasValue) { movedir = WalkDir.Value; run = false; }
                if (BlockHold) { block = true; blockHold = true; }
                if (DodgeOnce) { dodge = true; DodgeOnce = false; }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class HoldIvaldi
        {
            /// <summary>
            /// While IvaldiPose is set, any MonsterAI on an object with IvaldiNpc skips its update,
            /// stands still and looks along the pose. Returning false skips the original method and
            /// reports false as its result; other monsters run normally.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (!IvaldiPose.HasValue) { return true; }
                if (__instance.GetComponent<IvaldiNpc>() == null) { return true; }
                Character c = __instance.GetComponent<Character>();
                c.SetMoveDir(Vector3.zero);
                c.SetLookDir(IvaldiPose.Value, 0f);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class TrailerFov
        {
            /// <summary>
            /// Last priority lets this postfix run after the other LateUpdate postfixes, so CamFov
            /// has the final say on the field of view.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(GameCamera __instance)
            {
                if (!CamFov.HasValue) { return; }
                Camera cam = __instance.GetComponent<Camera>();
                if (cam != null) { cam.fieldOfView = CamFov.Value; }
            }
        }

        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        private static class TrailerQuiet
        {
            /// <summary>
            /// Skipping the original suppresses every HUD message while TrailerFolder is set.
            /// </summary>
            private static bool Prefix()
            {
                return TrailerFolder == null;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class CrouchPatch
        {
            /// <summary>
            /// A second prefix on SetControls that forces crouch for the local player only.
            /// </summary>
            private static void Prefix(Player __instance, ref bool crouch)
            {
                if (CrouchHold && __instance == Player.m_localPlayer) { crouch = true; }
            }
        }

        private readonly List<Character> _extras = new List<Character>();

        private struct LookupSearch
        {
            public System.Text.StringBuilder sb;
            public System.Text.RegularExpressions.Regex rx;
        }
        /// <summary>
        /// Appends one line for each transform under go, including inactive ones and go itself,
        /// whose name matches the regex. Each line gives its path from go's name down (for example
        /// "Ship/Mast/Sail"), the non-Transform component types, the distinct mesh names below it,
        /// the combined world size of renderers below it and its local position. With no renderers,
        /// the size is zero.
        /// </summary>
        private static void FindMatches(GameObject go, string where, ref LookupSearch search)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (!search.rx.IsMatch(t.name)) { continue; }
                string comps = string.Join(",", t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name));
                string meshes = string.Join(",", t.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null).Select(f => f.sharedMesh.name).Distinct());
                Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
                Bounds b = rs.Length > 0 ? rs.Select(r => r.bounds).Aggregate((o, c) => { o.Encapsulate(c); return o; }) : new Bounds();
                string path = t.name;
                for (Transform p = t.parent; p != null && p != go.transform.parent; p = p.parent) { path = p.name + "/" + path; }
                search.sb.AppendLine($"{where}: {path} [{comps}] meshes {meshes} size {b.size:F2} local {t.localPosition:F2}");
            }
        }
        private string _gear = "";

        /// <summary>
        /// Bundles the player, its rigidbody, the home position, the facing direction and the
        /// physics layer mask shared by PlacePlayer and FindSpot.
        /// </summary>
        private struct PoseSetting {
            public Player player; public Rigidbody pbody; public Vector3 home; public Vector3 face; public int mask;
        }

        private static readonly string[] Solid = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
        /// <summary>
        /// Velocity is zeroed along with the body's pose so physics does not carry the player away
        /// from the new spot. m_lookYaw is written only when it exists as a Quaternion field.
        /// </summary>
        private static void PlacePlayer(Vector3 pos, ref PoseSetting pose)
        {
            pose.player.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(pose.face));
            if (pose.pbody != null) { pose.pbody.position = pos; pose.pbody.rotation = Quaternion.LookRotation(pose.face); pose.pbody.linearVelocity = Vector3.zero; }
            pose.player.SetLookDir(pose.face, 0f);
            if (LookYaw != null && LookYaw.FieldType == typeof(Quaternion)) { LookYaw.SetValue(pose.player, Quaternion.LookRotation(pose.face)); }
        }
        /// <summary>
        /// Turns the facing by angle to get direction d, then tries a point 1.35 units to the right
        /// of d from home, then to the left. The first side whose capsule (0.55 to 1.5 up, radius
        /// 0.4) is clear wins. The distance is capped by a raycast along d that is tilted slightly
        /// up: a wall hit at 4 gives 3.7, and one at 1 gives 1.5. If both sides are blocked, the
        /// spot falls 1.35 units behind home and keeps the full distance.
        /// </summary>
        private static (Vector3, float) FindSpot(float angle, float want, ref PoseSetting pose)
        {
            Vector3 d = Quaternion.AngleAxis(angle, Vector3.up) * pose.face;
            Vector3 side = Vector3.Cross(Vector3.up, d).normalized;
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                Vector3 camera = pose.home + side * sign * 1.35f;
                if (Physics.CheckCapsule(camera + Vector3.up * 0.55f, camera + Vector3.up * 1.5f, 0.4f, pose.mask)) { continue; }
                float cap = Physics.Raycast((pose.home + camera) * 0.5f + Vector3.up * 0.9f, d + Vector3.up * 0.06f, out RaycastHit wall, want, pose.mask) ? Mathf.Max(wall.distance - 0.3f, 1.5f) : want;
                return (camera, cap);
            }
            return (pose.home - pose.face * 1.35f, want);
        }
        private struct BoneList
        {
            public Transform[] bones; public string countTAG; public float countS; public bool debug;
        }
        /// <summary>
        /// Returns the first non-null bone whose name matches exactly, or null when none does.
        /// </summary>
        private static Transform FindBone(string n, ref BoneList skeleton)
        {
            return skeleton.bones.FirstOrDefault(b => b != null && b.name == n);
        }
    }
}
