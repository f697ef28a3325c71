/*
 * Captures an elder gjall into one of the ship's two side harnesses. On the ZDO owner, Update
 * scans twice a second while the linked tower is armed. It looks for a live, uncaptured gjall
 * within the configured radius of an empty harness and on that side of the hull. A match starts
 * the Capture coroutine, and the busy flag keeps this ship from starting a second one until it
 * ends. The coroutine aims the side's ballistas, shoots a line from each in turn, reels the gjall
 * into the harness and writes the side's filled flag to the ship's ZDO, which ZeppelinFlight reads
 * to show the harness and to allow flight.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Skidbladnir
{
    /// <summary>
    /// Watches for a live elder gjall near an empty harness while the tower is armed and captures it:
    /// the side's ballistas aim at the gjall and shoot a line each, then the gjall is reeled into the
    /// harness and the harness is marked filled.
    /// </summary>
    internal class ZeppelinCapture : MonoBehaviour
    {
        /// <summary>
        /// Seconds the reel-in lasts; the gjall eases from where it was held to the harness over
        /// this span.
        /// </summary>
        private const float ReelTime = 4f;
        /// <summary>
        /// Seconds each line takes to fly from its ballista's eye to the gjall.
        /// </summary>
        private const float ShotTime = 0.35f;

        private ZNetView _nview;
        private ZeppelinFlight _flight;
        private float _tick;
        /// <summary>
        /// Set for the whole Capture coroutine so Update starts no second capture on this ship; the
        /// coroutine's finally block clears it.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Turret shoot effect, looked up lazily and then reused by ShootEffect.
        /// </summary>
        private static EffectList _shootEffect;

        /// <summary>
        /// Incremented once for each reel-in that runs to the end, counted across every ship in
        /// this process.
        /// </summary>
        internal static int CapturesDone;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _flight = GetComponent<ZeppelinFlight>();
        }

        public TowerAnchor Tower
        {
            get
            {
                // Resolves the linked tower from the ZDOID stored under "skid_tower" by matching
                // it against the loaded TowerAnchor instances; null when the view is invalid, no
                // link is stored or that tower isn't loaded.
                ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                if (zdo == null)
                {
                    return null;
                }
                ZDOID id = zdo.GetZDOID("skid_tower");
                if (id.IsNone())
                {
                    return null;
                }
                return TowerAnchor.Instances.FirstOrDefault(t => t.Zdo != null && t.Zdo.m_uid == id);
            }
        }

        /// <summary>
        /// Side 0 is port; any other value gives starboard.
        /// </summary>
        public Transform Harness(int side) =>
            transform.Find(side == 0 ? "SkidGjall_Port" : "SkidGjall_Starboard");

        private void Update()
        {
            // Only the ZDO owner scans, so a single client starts each capture and writes the
            // filled flag.
            if (_busy || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            _tick -= Time.deltaTime;
            if (_tick > 0f)
            {
                return;
            }
            // The next scan waits half a second after this one.
            _tick = 0.5f;

            TowerAnchor tower = Tower;
            if (tower == null || !tower.Armed)
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            for (int side = 0; side < 2; side++)
            {
                if (zdo.GetBool(side == 0 ? ZeppelinFlight.KeyGjallPort : ZeppelinFlight.KeyGjallStarboard))
                {
                    continue; // already harnessed
                }
                Transform harness = Harness(side);
                if (harness == null)
                {
                    continue;
                }
                // The side test uses the gjall's x in the ship's local space: negative is port,
                // positive starboard. Mathf.Sign returns 1 for 0, so a gjall exactly on the centre
                // line only qualifies for the starboard harness.
                ElderGjall gjall = ElderGjall.Instances.FirstOrDefault(e => e != null && e.Alive && !e.Captured &&
                    Vector3.Distance(e.transform.position, harness.position) < SkidbladnirPlugin.CaptureRadius.Value &&
                    Mathf.Sign(transform.InverseTransformPoint(e.transform.position).x) == (side == 0 ? -1f : 1f));
                if (gjall != null)
                {
                    StartCoroutine(Capture(side, gjall));
                    // At most one capture starts per scan; the other side is checked on a later
                    // scan, after the busy flag clears.
                    break;
                }
            }
        }

        private IEnumerator Capture(int side, ElderGjall gjall)
        {
            _busy = true;
            SkidbladnirPlugin.Log.LogInfo("Capturing an elder gjall on the " + (side == 0 ? "port" : "starboard") + " side");
            // Marked before the first yield, so no later scan, on this ship or another, picks the
            // same gjall again.
            gjall.MarkCaptured();
            Transform harness = Harness(side);

            // The side's two ballistas turn to the gjall and shoot in turn.
            List<BallistaMount> sideMounts = new List<BallistaMount>();
            for (int i = 0; i < 2; i++)
            {
                // Side 0 uses BallistaNames entries 0 and 1, side 1 uses entries 2 and 3; missing
                // mounts are skipped, so the list may hold zero, one or two.
                Transform t = transform.Find(ZeppelinPrefab.BallistaNames[side * 2 + i]);
                BallistaMount m = t != null ? t.GetComponent<BallistaMount>() : null;
                if (m != null)
                {
                    m.Override = gjall.transform;
                    sideMounts.Add(m);
                }
            }

            // A line from each ballista's rope eye to the gjall. Each flies out with its shot;
            // once all are on, the gjall is reeled in.
            List<LineRenderer> ropes = new List<LineRenderer>();
            List<Transform> eyes = new List<Transform>();
            try
            {
                foreach (BallistaMount m in sideMounts)
                {
                    // Without a "SkidRopeEye" child, the line starts at the mount's own origin.
                    Transform eye = ZeppelinPrefab.FindDeep(m.transform, "SkidRopeEye") ?? m.transform;
                    eyes.Add(eye);

                    ShootEffect()?.Create(eye.position, eye.rotation, null, 1f, -1, default(ZDOID));
                    LineRenderer line = MakeLine();
                    if (line != null)
                    {
                        ropes.Add(line);
                    }

                    // The newest line is the flying one: its tip moves from the eye toward the
                    // gjall as t / ShotTime goes from 0 to 1. Earlier lines stay on the gjall, and
                    // Hold pins the gjall where it is.
                    for (float t = 0f; t < ShotTime; t += Time.deltaTime)
                    {
                        if (gjall == null)
                        {
                            yield break;
                        }
                        UpdateLines(ropes, eyes, gjall, ropes.Count - 1, t / ShotTime);
                        Hold(gjall, gjall.transform.position, gjall.transform.rotation);
                        yield return null;
                    }
                    // Pause after each shot before the next mount fires.
                    yield return new WaitForSeconds(0.25f); // wind back, then the next shot
                }

                if (gjall == null)
                {
                    yield break;
                }
                // The start pose is fixed here so the interpolation below runs from one point
                // rather than from wherever the gjall was last frame.
                Vector3 p0 = gjall.transform.position;
                Quaternion r0 = gjall.transform.rotation;
                for (float t = 0f; t < ReelTime; t += Time.deltaTime)
                {
                    if (gjall == null)
                    {
                        yield break;
                    }
                    // SmoothStep eases in and out; at t = 1 of 4 seconds f = 0.25² × (3 − 0.5) ≈
                    // 0.16, so only about a sixth of the way is covered.
                    float f = Mathf.SmoothStep(0f, 1f, t / ReelTime);
                    Hold(gjall, Vector3.Lerp(p0, harness.position, f), Quaternion.Slerp(r0, harness.rotation, f));
                    // Passing ropes.Count matches no index, so every line runs straight from its
                    // eye to the gjall.
                    UpdateLines(ropes, eyes, gjall, ropes.Count, 1f);
                    yield return null;
                }

                // The flag is written only after the full reel-in; leaving early through yield
                // break writes nothing.
                _nview.GetZDO().Set(side == 0 ? ZeppelinFlight.KeyGjallPort : ZeppelinFlight.KeyGjallStarboard, true);
                if (gjall != null)
                {
                    // The networked gjall is removed; the harness model that ZeppelinFlight shows
                    // for the set flag stands in its place.
                    ZNetScene.instance.Destroy(gjall.gameObject);
                }
                CapturesDone++;

                // True when this capture filled the second harness.
                bool both = _nview.GetZDO().GetBool(ZeppelinFlight.KeyGjallPort) && _nview.GetZDO().GetBool(ZeppelinFlight.KeyGjallStarboard);
                SkidbladnirPlugin.Log.LogInfo("Elder gjall harnessed on the " + (side == 0 ? "port" : "starboard") + " side" + (both ? "; Skidbladnir is operational" : ""));

                Player near = Player.m_localPlayer;
                // Messages go only to the local player within 150 units of the ship.
                if (near != null && Vector3.Distance(near.transform.position, transform.position) < 150f)
                {
                    near.Message(MessageHud.MessageType.Center, Loc.L(both ? "$skid_operational" : "$skid_captured"));
                    if (both && !TowerAnchor.RecipeUnlocked)
                    {
                        near.Message(MessageHud.MessageType.TopLeft, Loc.L("$skid_recipe_unlocked"));
                    }
                }
                // The first Ivaldi found within 80 units of the ship speaks.
                IvaldiNpc ivaldi = Object.FindObjectsOfType<IvaldiNpc>().FirstOrDefault(i => Vector3.Distance(i.transform.position, transform.position) < 80f);
                if (ivaldi != null)
                {
                    ivaldi.Say(Loc.L(both ? "$skid_say_done" : "$skid_say_one"));
                }
            }
            finally
            {
                // This runs after a finished capture and also after each early yield break, so
                // mounts are released, lines destroyed and the busy flag cleared either way.
                foreach (BallistaMount m in sideMounts)
                {
                    if (m != null)
                    {
                        m.Override = null;
                    }
                }
                foreach (LineRenderer line in ropes)
                {
                    if (line != null)
                    {
                        Object.Destroy(line.gameObject);
                    }
                }
                _busy = false;
            }
        }

        /// <summary>
        /// Sets the transform and the Rigidbody together and zeroes both velocities so physics
        /// doesn't carry the gjall off between frames.
        /// </summary>
        private static void Hold(ElderGjall gjall, Vector3 pos, Quaternion rot)
        {
            Rigidbody body = gjall.GetComponent<Rigidbody>();
            gjall.transform.SetPositionAndRotation(pos, rot);
            if (body != null)
            {
                body.position = pos;
                body.rotation = rot;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Clones the shared rope template as a two-point world-space line; returns null when there
        /// is no template. LineAttach components are removed immediately so they are gone before
        /// SetActive wakes the clone.
        /// </summary>
        private static LineRenderer MakeLine()
        {
            LineRenderer template = ZeppelinPrefab.RopeTemplate;
            if (template == null)
            {
                return null;
            }
            GameObject go = Object.Instantiate(template.gameObject);
            go.name = "SkidCaptureLine";
            foreach (LineAttach attach in go.GetComponents<LineAttach>())
            {
                Object.DestroyImmediate(attach);
            }
            go.SetActive(true);
            LineRenderer line = go.GetComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            return line;
        }

        // f < 1 pulls the one flying line out from its ballista; the rest run at the gjall.
        private static void UpdateLines(List<LineRenderer> ropes, List<Transform> eyes, ElderGjall gjall, int flying, float f)
        {
            // Lines end at the gjall's character centre point when it has a character, otherwise
            // at its origin.
            Vector3 to = gjall.Character != null ? gjall.Character.GetCenterPoint() : gjall.transform.position;
            for (int i = 0; i < ropes.Count && i < eyes.Count; i++)
            {
                Vector3 from = eyes[i].position;
                ropes[i].SetPosition(0, from);
                ropes[i].SetPosition(1, i == flying ? Vector3.Lerp(from, to, f) : to);
            }
        }

        /// <summary>
        /// Taken from the piece_turret prefab's Turret; while the lookup still yields null it is
        /// retried on each call.
        /// </summary>
        private static EffectList ShootEffect()
        {
            if (_shootEffect == null && ZNetScene.instance != null)
            {
                _shootEffect = ZNetScene.instance.GetPrefab("piece_turret")?.GetComponent<Turret>()?.m_shootEffect;
            }
            return _shootEffect;
        }
    }
}
