/*
 * Drives one scripted tour of a scene and checks and photographs a character in it. It waits for
 * tower sites and teleports the player near the one with the highest MistShare. It waits for the
 * tower to be built, moves it to stage 3, and waits for the zeppelin and an IvaldiNpc. It then
 * scans times of day for a low sun and picks the time and turn that light his front while every
 * camera view stays unblocked. It poses him at the home point and checks his size, grounding,
 * hammer and clearance. Every shot after that sets the shared CamPos and CamRot and yields Shot,
 * and the static overrides on IvaldiLook and AutoTest are cleared at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
    /**
     * Raise the tower, wait for the ship to moor and Ivaldi to stand on its deck, then check him
     * and photograph him: under a sun picked for his front, his grip, every head kind, the tool on
     * his back, a close shot and the ship.
     */
    IEnumerator IvaldiTour(Player player)
    {
        // Any site at all is needed to continue, so an empty list is checked right after the wait.
        yield return WaitFor(() => SkidWorld.SitesReady, 300f);
        if (SkidWorld.Sites.Count == 0)
        {
            Check("tower sites", false);
            yield break;
        }
        // OrderByDescending is a stable sort, so among sites with equal MistShare the first in
        // list order is chosen.
        var site = SkidWorld.Sites.OrderByDescending(MistShare).First();
        // The offset is in world axes: 5 m up and 40 m toward negative z from the site, not
        // relative to the tower.
        yield return Tp(player, site + new Vector3(0, 5, -40), true);
        // The poll checks Count before indexing, so the lambda cannot throw while no anchor exists
        // yet.
        yield return WaitFor(() => TowerAnchor.Instances.Count > 0 && TowerAnchor.Instances[0].Built, 90f);
        var anchor = TowerAnchor.Instances.FirstOrDefault();
        Check("tower raised and built", anchor != null && anchor.Built);
        if (anchor == null) yield break;
        anchor.SetStage(3);
        yield return WaitFor(() => anchor.Zeppelin != null && FindObjectOfType<IvaldiNpc>() != null, 30f);

        var ivaldi = FindObjectsOfType<IvaldiNpc>().FirstOrDefault();
        Check("ship moored, Ivaldi on the deck", anchor.Zeppelin != null && ivaldi != null);
        if (ivaldi == null) yield break;
        var deckY = TowerPrefab.DeckTop;
        // Deck coordinates are tower-local and anchor.World converts them, so the player lands
        // half a metre above the deck top wherever the tower is turned.
        yield return Tp(player, anchor.World(new Vector3(-6f, deckY + 0.5f, -14f)), false);
        yield return new WaitForSeconds(3f);

        // A failed dump only adds a note; the tour goes on either way.
        try
        {
            File.WriteAllText(Path.Combine(_shotDir, "dverger.txt"), DumpDverger(ivaldi.gameObject));
            Note("dverger.txt written");
        }
        catch (Exception e)
        {
            Note("dump failed: " + e);
        }

        var env = EnvMan.instance;
        // With m_debugTimeOfDay on, setting m_debugTime below is what moves the sun for the scan
        // and the shots.
        env.m_debugEnv = "Clear";
        env.m_debugTimeOfDay = true;
        if (Hud.instance != null) Hud.instance.m_userHidden = true;
        // The player's m_visual is private, so Harmony's Traverse reads it by reflection and hides
        // it so the player's own body stays out of the photos.
        var visual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
        if (visual != null) visual.SetActive(false);
        var home = anchor.World(TowerPrefab.IvaldiHome);
        // The tower's local back direction in world space is the default way Ivaldi faces and the
        // base for every camera angle.
        var facing = anchor.transform.rotation * Vector3.back;
        var views = new[]
        {
            (name: "front", angle: 0f, distance: 1.9f, height: 1f, aim: 0.9f),
            (name: "threequarter", angle: 40f, distance: 1.9f, height: 1.05f, aim: 0.9f),
            (name: "side", angle: 90f, distance: 1.9f, height: 1f, aim: 0.9f),
        };

        /** Every time of day whose sun stands between 15 and 40 degrees. */
        var lit = new List<(float time, Vector3 sun)>();
        // The steps cover 0.33 to 0.67 in 0.02 steps, 18 samples. The 0.671 bound keeps the last
        // one despite float drift in the running sum.
        for (var time = 0.33f; time <= 0.671f; time += 0.02f)
        {
            env.m_debugTime = time;
            // Two frames pass before the light is read, giving the environment time to turn the
            // light for the new time.
            yield return null;
            yield return null;
            var sun = env.m_dirLight != null ? env.m_dirLight.transform.forward : Vector3.down;
            // The light's forward points away from the sun, so -y is the sine of its elevation:
            // forward.y = -0.5 gives asin(0.5) = 30°, which is kept.
            var altitude = Mathf.Asin(Mathf.Clamp(-sun.y, -1f, 1f)) * Mathf.Rad2Deg;
            if (altitude >= 15f && altitude <= 40f) lit.Add((time, sun));
        }
        // If no sample falls in 15–40°, one fallback entry with straight-down light keeps lit[0]
        // valid below.
        if (lit.Count == 0) lit.Add((0.38f, Vector3.down));

        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var fullScale = IvaldiLook.Scale;
        // A facing passes only if all three views have an unobstructed line from the aim point on
        // his body to the camera spot, ignoring triggers.
        bool Open(Vector3 toward) => views.All(v =>
        {
            var target = home + Vector3.up * v.aim * fullScale;
            var camera = home + Quaternion.AngleAxis(v.angle, Vector3.up) * toward * v.distance * fullScale
                + Vector3.up * v.height * fullScale;
            return !Physics.Linecast(target, camera, mask, QueryTriggerInteraction.Ignore);
        });

        /** The time and facing that light his front best, preferring the deck's own line, with every view clear. */
        var photoTime = lit[0].time;
        // There are 13 turns from -90° to 90° for each lit time. The dot product is 1 when the
        // light travels against his facing, striking his front. Each degree of turn costs 1/1800:
        // a perfect frontal light at 30° scores 0.983, below 1.0 at 0°. The linecasts in Open run
        // only for candidates that would beat the best. If none is open, the first lit time and
        // the deck's own facing stay.
        var best = float.MinValue;
        var bestFacing = facing;
        foreach (var (time, sun) in lit)
            for (var turn = -90; turn <= 90; turn += 15)
            {
                var dir = Quaternion.AngleAxis(turn, Vector3.up) * facing;
                // With the straight-down fallback this vector is zero and normalizes to zero, so
                // only the turn penalty decides.
                var flat = new Vector3(sun.x, 0f, sun.z);
                var score = Vector3.Dot(flat.normalized, -dir) - Mathf.Abs(turn) / 1800f;
                if (score > best && Open(dir))
                {
                    best = score;
                    photoTime = time;
                    bestFacing = dir;
                }
            }
        env.m_debugTime = photoTime;
        facing = bestFacing;
        // One frame lets the light settle at the chosen time before it is read for the report.
        yield return null;

        var light = env.m_dirLight != null ? env.m_dirLight.transform.forward : Vector3.down;
        var lightFlat = new Vector3(light.x, 0f, light.z);
        Note(string.Format("photo light: time {0:F2}, sun {1:F0}° up, ", photoTime,
                Mathf.Asin(Mathf.Clamp(-light.y, -1f, 1f)) * Mathf.Rad2Deg)
            + string.Format("{0:F2} onto his front, turned {1:F0}° from the deck's line",
                Vector3.Dot(lightFlat.normalized, -facing),
                Vector3.SignedAngle(anchor.transform.rotation * Vector3.back, facing, Vector3.up)));
        IvaldiPose = facing;
        IvaldiLook.LookOverride = true;
        var body = ivaldi.GetComponent<Rigidbody>();
        // Both the transform and the rigidbody are moved, and velocity is zeroed, so physics does
        // not carry him back off the home point; four seconds follow for him to settle.
        ivaldi.transform.position = home;
        if (body != null)
        {
            body.position = home;
            body.linearVelocity = Vector3.zero;
        }
        ivaldi.transform.rotation = Quaternion.LookRotation(facing);
        yield return new WaitForSeconds(4f);

        var look = ivaldi.GetComponent<IvaldiLook>();
        var scale = look != null ? look.CurrentScale : 1f;
        var character = ivaldi.GetComponent<Character>();
        // His height in tower-local space minus the deck top; the check allows half a metre either
        // way.
        var offDeck = anchor.transform.InverseTransformPoint(ivaldi.transform.position).y - deckY;
        Check("Ivaldi at his size, standing on the deck",
            Mathf.Abs(scale - IvaldiLook.Scale) < 0.01f && character.IsOnGround() && Mathf.Abs(offDeck) < 0.5f,
            $"scale {scale:F2}, {offDeck:F2} m from deck height, {(character.IsOnGround() ? "grounded" : "not grounded")}");
        Check("he holds the hammer (equipped, scaled)",
            look != null && look.HammerInstance != null, IvaldiLook.HammerReport);
        // Clearance returns its report text and sets clear through the out parameter.
        var clearance = Clearance(ivaldi, anchor, out var clear);
        Note(clearance);
        Check("Ivaldi clears the ship and the tower wherever he wanders", clear, clearance);
        if (IvaldiPoseRef)
            yield return PoseCompare(player, visual, ivaldi, look, home, facing, scale);

        /** The hand and its grip, hood on. */
        IvaldiLook.HeadOverride = "Hood";
        yield return new WaitForSeconds(2f);
        Note("grip: " + IvaldiLook.GripBones + "; " + IvaldiLook.HammerReport);
        var hands = new[]
        {
            ("hand_side", 90f, 0.05f, 0.5f), ("hand_front", 15f, 0.05f, 0.5f),
            ("hand_threequarter", 50f, 0.12f, 0.5f), ("hand_below", 70f, -0.35f, 0.45f),
            ("hand_behind", 140f, 0.05f, 0.5f), ("hand_above", 60f, 0.4f, 0.4f),
        };
        foreach (var (name, angle, up, distance) in hands)
        {
            // Without look or a FistCentre, the fist is taken as 0.6 of his scale above his
            // position.
            var fist = (look != null ? look.FistCentre : null) ?? ivaldi.transform.position + Vector3.up * 0.6f * scale;
            var dir = Quaternion.AngleAxis(angle, Vector3.up) * facing;
            // A negative up value, as in hand_below, puts the camera under the fist.
            CamPos = fist + dir * distance * scale + Vector3.up * up * scale;
            CamRot = Quaternion.LookRotation(fist - CamPos.Value);
            yield return new WaitForSeconds(1.5f);
            yield return Shot(name);
        }

        /** Every hammer thickness, finger curl and grip shift of the sweep, then the grip as it was. */
        if (IvaldiSweep && !IvaldiPoseRef && look != null)
        {
            // The current thickness, curl and shift are saved here and restored after the loop so
            // later shots use the grip as it was.
            var thickness = SkidbladnirPlugin.IvaldiHammerThickness.Value;
            var curl = IvaldiLook.FingerCurl;
            var shift = IvaldiLook.GripShift;
            foreach (var (t, c, k) in SweepCases)
            {
                SkidbladnirPlugin.IvaldiHammerThickness.Value = t;
                IvaldiLook.FingerCurl = c;
                IvaldiLook.GripShift = k;
                // For example t = 0.5, c = 30 and k = (2, -1) give "sweep_t5_c30_k2_f-1".
                var sweep = string.Format("sweep_t{0:F0}_c{1:F0}_k{2:F0}_f{3:F0}", t * 10f, c, k.x, k.y);
                yield return new WaitForSeconds(0.5f);
                var closeUps = new[]
                {
                    ("front", 15f, 0.05f, 0.45f), ("threequarter", 50f, 0.12f, 0.45f),
                    ("side", 90f, 0.05f, 0.45f), ("below", 70f, -0.3f, 0.4f), ("body", 90f, 0.4f, 1.9f),
                };
                foreach (var (view, angle, up, distance) in closeUps)
                {
                    var fist = look.FistCentre ?? ivaldi.transform.position + Vector3.up * 0.6f * scale;
                    // The body view orbits his feet and aims 0.9 of his scale up; every other view
                    // orbits and aims at the fist.
                    var target = view == "body" ? ivaldi.transform.position + Vector3.up * 0.9f * scale : fist;
                    CamPos = (view == "body" ? ivaldi.transform.position : fist)
                        + Quaternion.AngleAxis(angle, Vector3.up) * facing * distance * scale
                        + Vector3.up * up * scale;
                    CamRot = Quaternion.LookRotation(target - CamPos.Value);
                    yield return new WaitForSeconds(1f);
                    yield return Shot(sweep + "_" + view);
                }
            }
            SkidbladnirPlugin.IvaldiHammerThickness.Value = thickness;
            IvaldiLook.FingerCurl = curl;
            IvaldiLook.GripShift = shift;
            yield return new WaitForSeconds(0.5f);
        }

        /** Every head kind from every view. */
        var heads = IvaldiHands ? new[] { "Hood" } : new[] { "Bare", "Hood", "Circlet" };
        foreach (var head in heads)
        {
            IvaldiLook.HeadOverride = head;
            yield return new WaitForSeconds(2f);
            Note(head + ": " + IvaldiLook.Report);
            foreach (var (view, angle, distance, height, aim) in views)
            {
                var at = ivaldi.transform.position;
                var dir = Quaternion.AngleAxis(angle, Vector3.up) * facing;
                CamPos = at + dir * distance * scale + Vector3.up * height * scale;
                CamRot = Quaternion.LookRotation(at + Vector3.up * aim * scale - CamPos.Value);
                yield return new WaitForSeconds(2f);
                yield return Shot(head.ToLowerInvariant() + "_" + view);
            }
        }

        /** Every head kind close up. */
        foreach (var head in new[] { "Bare", "Hood", "Circlet" })
        {
            IvaldiLook.HeadOverride = head;
            yield return new WaitForSeconds(1.5f);
            var at = ivaldi.transform.position;
            CamPos = at + Quaternion.AngleAxis(30f, Vector3.up) * facing * 1.4f * scale + Vector3.up * 1.35f * scale;
            CamRot = Quaternion.LookRotation(at + Vector3.up * 1.15f * scale - CamPos.Value);
            yield return new WaitForSeconds(1.5f);
            yield return Shot(head.ToLowerInvariant() + "_head");
        }
        IvaldiLook.HeadOverride = null;

        /** His back, with and without the pickaxe on it. */
        foreach (var pickaxe in IvaldiHands ? new[] { false } : new[] { false, true })
        {
            IvaldiLook.BackToolOverride = pickaxe;
            yield return new WaitForSeconds(2f);
            var at = ivaldi.transform.position;
            CamPos = at + Quaternion.AngleAxis(150f, Vector3.up) * facing * 1.9f * scale + Vector3.up * 1.1f * scale;
            CamRot = Quaternion.LookRotation(at + Vector3.up * 0.9f * scale - CamPos.Value);
            yield return new WaitForSeconds(2f);
            yield return Shot(pickaxe ? "default_back_pickaxe" : "default_back");
        }
        IvaldiLook.BackToolOverride = null;
        yield return new WaitForSeconds(1f);

        // This close shot is taken after the head and back-tool overrides are cleared, showing his
        // default look.
        var stand = ivaldi.transform.position;
        CamPos = stand + Quaternion.AngleAxis(25f, Vector3.up) * facing * 1.1f * scale + Vector3.up * 1.25f * scale;
        CamRot = Quaternion.LookRotation(stand + Vector3.up * 1.05f * scale - CamPos.Value);
        yield return new WaitForSeconds(2f);
        yield return Shot("default_close");

        // Both camera and target are tower-local points, so the wide ship shot frames the same
        // part of the deck whichever way the tower is turned.
        CamPos = anchor.World(new Vector3(2f, deckY + 2.4f, -21f));
        CamRot = Quaternion.LookRotation(anchor.World(new Vector3(6.5f, deckY + 2.4f, -8f)) - CamPos.Value);
        yield return new WaitForSeconds(3f);
        yield return Shot("default_ship_wide");

        Note("default: " + IvaldiLook.Report);
        // These shared overrides stay set until cleared here, so later tests start from the
        // defaults.
        CamPos = null;
        IvaldiPose = null;
        IvaldiLook.LookOverride = null;
        IvaldiLook.ScaleOverride = null;
    }
}
