/*
 * Builds diagnostic text about the player, the Ivaldi NPC and Dvergr prefabs. MeasurePlayer and
 * MeasureIvaldi look up their rigs' own bone names and pass them to a shared Measure routine,
 * which reports arm, hand and held-item geometry in the root's local frame. Clearance tests
 * whether Ivaldi's capsule overlaps scene colliders at home and around his wander ring.
 * DumpDverger walks the prefab and item lists, using DumpBody, Describe, Size and BonePath to
 * print components, renderers and bones.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Returns the right-arm measurement for the player, or, if any of the six required bones
    /// cannot be found, a message naming those bones.
    /// </summary>
    private static string MeasurePlayer(Player p)
    {
        VisEquipment vis = p.GetComponent<VisEquipment>();
        // The right-hand item is read through VisRightInstance. With no VisEquipment or no item,
        // item stays null and Measure leaves out the item section.
        GameObject item = vis != null ? VisRightInstance.GetValue(vis) as GameObject : null;
        // Every required name is checked, so the failure message lists all missing bones at once
        // rather than only the first.
        List<string> missing = new[] { "RightArm", "RightForeArm", "RightHand", "RightHandMiddle1", "Hips", "Head" }
            .Where(n => PlayerBone(p, n) == null)
            .ToList();
        Transform handBone = PlayerBone(p, "RightHand");
        if (handBone != null)
        {
            // Logs the hand bone's path and its position in player space. It also logs how many
            // transforms share the name RightHand, which shows whether that name is ambiguous in
            // the hierarchy.
            SkidbladnirPlugin.Log.LogInfo(string.Format("player hand bone {0} at {1}; ", BonePath(handBone, p.transform), p.transform.InverseTransformPoint(handBone.position))
                + string.Format("bones named RightHand: {0}", p.GetComponentsInChildren<Transform>(true).Count(t => t.name == "RightHand")));
        }
        if (missing.Count > 0)
        {
            // Lists each distinct transform name under the player that contains "Right", inactive
            // ones included, so the rig's actual naming can be read from the output.
            return "missing bones " + string.Join(",", missing) + "; right-side bones: "
                + string.Join(",", p.GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.Contains("Right")).Distinct());
        }
        // The grip point is the item's world position. With no item, Vector3.zero is passed but
        // never read.
        return Measure(p.transform, PlayerBone(p, "RightArm"), PlayerBone(p, "RightForeArm"), PlayerBone(p, "RightHand"), PlayerBone(p, "RightHandMiddle1"), PlayerBone(p, "Hips"), PlayerBone(p, "Head"), item, item != null ? item.transform.position : Vector3.zero);
    }

    /// <summary>
    /// Ivaldi's rig uses lower-case dotted bone names, which are searched in the body model's
    /// skinned bone array rather than by hierarchy lookup.
    /// </summary>
    private static string MeasureIvaldi(IvaldiNpc iv, IvaldiLook look)
    {
        Transform[] bones = iv.GetComponent<VisEquipment>().m_bodyModel.bones;
        Transform Bone(string n)
        {
            // Null entries are skipped, the first exact name match wins, and an absent name yields
            // null.
            return bones.FirstOrDefault(o => o != null && o.name == n);
        }
        Transform hand = Bone("r.hand");
        Transform root = iv.transform;
        Transform upper = Bone("r.upperarm");
        Transform fore = Bone("r.lowerarm");
        // The knuckle is found only as a direct child of the hand. If it is missing, Measure
        // simply omits the wrist part.
        Transform finger = hand != null ? hand.Find("r.middle1") : null;
        Transform hip = Bone("hip");
        Transform head = Bone("head");
        GameObject item = look != null ? look.HammerInstance : null;
        Vector3 grip = look != null && look.FistCentre.HasValue ? look.FistCentre.Value : Vector3.zero;
        return Measure(root, upper, fore, hand, finger, hip, head, item, grip);
    }

    /// <summary>
    /// Builds one line of text. upper, fore, hand, hip and head are required, while finger and item
    /// add optional sections.
    /// </summary>
    private static string Measure(Transform root, Transform upper, Transform fore, Transform hand, Transform finger, Transform hip, Transform head, GameObject item, Vector3 grip)
    {
        // Directions are converted into the root's frame and normalized, so results do not depend
        // on which way the character faces in the world.
        Vector3 Local(Vector3 v)
        {
            return root.InverseTransformDirection(v).normalized;
        }
        string Direction(Vector3 w)
        {
            Vector3 u = Local(w);
            // Forward is atan2(z, -y) and out is atan2(x, -y). For example, local (0, -0.71, 0.71)
            // gives 45° off straight down, 45° forward and 0° out.
            return string.Format("({0:F2},{1:F2},{2:F2}) = {3:F0}° off straight down, {4:F0}° forward, {5:F0}° out",
                u.x, u.y, u.z, Vector3.Angle(u, Vector3.down), Mathf.Atan2(u.z, -u.y) * Mathf.Rad2Deg, Mathf.Atan2(u.x, -u.y) * Mathf.Rad2Deg);
        }
        if (upper == null || fore == null || hand == null || hip == null || head == null)
        {
            return "bones missing";
        }
        // Heights are measured from the root's y, and hand and hip heights become fractions of
        // head height. For example, a head 1.8 above the root and a hand 0.9 above it gives 0.50.
        float ground = root.position.y;
        float headHeight = head.position.y - ground;
        StringBuilder sb = new StringBuilder();
        Vector3 upperArm = fore.position - upper.position;
        Vector3 forearm = hand.position - fore.position;
        // The elbow angle is taken between the upper-arm and forearm vectors, so 0° means a
        // straight arm.
        sb.Append(string.Format("upper arm {0}; forearm {1}; elbow bent {2:F0}°", Direction(upperArm), Direction(forearm), Vector3.Angle(upperArm, forearm)));
        if (finger != null)
        {
            sb.Append(string.Format("; hand (wrist to middle knuckle) {0}, wrist bent {1:F0}°", Direction(finger.position - hand.position), Vector3.Angle(forearm, finger.position - hand.position)));
        }
        // Offsets are taken in root-local units, then multiplied by the root's y lossy scale and
        // by 100 to give centimetres. For a root scaled 1.2, a local 0.5 reads as 60 cm.
        Vector3 fromHip = root.InverseTransformPoint(hand.position) - root.InverseTransformPoint(hip.position);
        float scale = root.lossyScale.y;
        sb.Append(string.Format("; hand {0:F2} of head height (hip {1:F2}), {2:F0} cm from the hip down/up, {3:F0} cm out, {4:F0} cm forward",
            (hand.position.y - ground) / headHeight, (hip.position.y - ground) / headHeight, fromHip.y * scale * 100f, fromHip.x * scale * 100f, fromHip.z * scale * 100f));
        if (item != null)
        {
            var axes = IvaldiLook.Axes(item);
            Vector3 axis = axes.Item1;
            float length = axes.Item3;
            Vector3 butt = axes.Item4;
            // The butt, and the point one length along the axis from it, are moved to world space,
            // so the item's own scale and rotation shape the reported length and direction.
            Vector3 buttWorld = item.transform.TransformPoint(butt);
            Vector3 headWorld = item.transform.TransformPoint(butt + axis * length);
            Vector3 along = (headWorld - buttWorld).normalized;
            float worldLength = (headWorld - buttWorld).magnitude;
            // The grip is projected onto the butt-to-head line and divided by the world length,
            // and Max avoids dividing by zero. Example: a 1.0 m item gripped 0.3 m from the butt
            // gives 0.30, and a grip behind the butt gives a negative value.
            float gripped = Vector3.Dot(grip - buttWorld, along) / Mathf.Max(worldLength, 0.0001f);
            sb.Append(string.Format("; item {0} {1:F2} m, butt-to-head {2}, {3:F0}° from the forearm, gripped {4:F2} of its length from the butt",
                item.name, worldLength, Direction(along), Vector3.Angle(forearm, along), gripped));
        }
        return sb.ToString();
    }

    /// <summary>
    /// free ends up true only when no foreign collider overlaps Ivaldi's capsule at home or at any
    /// of eight points around the anchor.
    /// </summary>
    private static string Clearance(IvaldiNpc iv, TowerAnchor anchor, out bool free)
    {
        // free stays true on the early "no capsule" return.
        free = true;
        StringBuilder sb = new StringBuilder();
        CapsuleCollider capsule = iv.GetComponent<CapsuleCollider>();
        if (capsule == null)
        {
            return "no capsule";
        }
        Bounds body = capsule.bounds;
        sb.Append(string.Format("body {0:F2} x {1:F2} m", body.size.x, body.size.y));
        ZeppelinFlight zeppelin = anchor.Zeppelin;
        if (zeppelin != null)
        {
            // Gap to the hull side, in the zeppelin's frame: the absolute sideways offset from the
            // hull centre, minus the hull half-width, minus the body half-width. Example: 3.0 −
            // 2.5 − 0.4 gives 0.10 m, and a negative result means overlap.
            float side = Mathf.Abs(zeppelin.transform.InverseTransformPoint(iv.transform.position).x - zeppelin.HullCenter.x) - zeppelin.HullExtents.x - body.extents.x;
            sb.Append(string.Format("; {0:F2} m clear of the hull's side (hull half-width {1:F1})", side, zeppelin.HullExtents.x));
        }
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        // The capsule end centres sit one x-extent in from the bounds' ends. The bottom is raised
        // 0.2 m so the floor under his feet is not counted.
        Vector3 top = body.center + Vector3.up * (body.extents.y - body.extents.x);
        Vector3 bottom = body.center - Vector3.up * (body.extents.y - body.extents.x) + Vector3.up * 0.2f;
        // Without a BaseAI the range is 0, so all eight ring tests repeat the home position.
        float range = iv.GetComponent<BaseAI>()?.m_randomMoveRange ?? 0f;
        List<string> touches = new List<string>();
        // Step -1 tests the current spot. Steps 0 to 7 test points that are range metres away at
        // 45° intervals, turned by the anchor's rotation.
        for (int step = -1; step < 8; step++)
        {
            Vector3 offset = step < 0 ? Vector3.zero : anchor.transform.rotation * (Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward * range);
            // The radius is shrunk to 95% so that colliders merely grazing the body are not
            // reported.
            foreach (Collider hit in Physics.OverlapCapsule(bottom + offset, top + offset, body.extents.x * 0.95f, mask))
            {
                if (!hit.transform.IsChildOf(iv.transform))
                {
                    touches.Add(hit.transform.root.name + "/" + hit.name + (step < 0 ? " at home" : string.Format(" at {0}°", step * 45)));
                }
            }
        }
        free = touches.Count == 0;
        sb.Append(string.Format("; wander range {0:F1} m", range));
        // Duplicates are removed only in the text, while free is decided from the full list.
        sb.Append(touches.Count == 0 ? "; touches nothing above his feet" : "; touches " + string.Join(", ", touches.Distinct()));
        return sb.ToString();
    }

    /// <summary>
    /// ZNetScene.instance, ObjectDB.instance and Localization.instance are all dereferenced without
    /// checks, so each must exist before this runs.
    /// </summary>
    private static string DumpDverger(GameObject live)
    {
        StringBuilder sb = new StringBuilder();
        ZNetScene scene = ZNetScene.instance;
        List<GameObject> bodies = scene.m_prefabs
            .Where(p => p != null && p.name.StartsWith("Dverger", StringComparison.OrdinalIgnoreCase) && p.GetComponent<Humanoid>() != null)
            .OrderBy(p => p.name)
            .ToList();
        sb.AppendLine(string.Format("Dvergr bodies ({0}): ", bodies.Count) + string.Join(", ", bodies.Select(p => p.name)));
        sb.AppendLine();
        foreach (GameObject body in bodies)
        {
            DumpBody(sb, body, false);
        }
        sb.AppendLine("################ Ivaldi as he is now (live instance) ################");
        DumpBody(sb, live, true);
        sb.AppendLine("################ Item prefabs that could dress him ################");
        foreach (GameObject prefab in ObjectDB.instance.m_items
            .Where(i => i != null && PropWords.Any(w => i.name.ToLowerInvariant().Contains(w)))
            .OrderBy(i => i.name))
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Transform attach = prefab.transform.Find("attach");
            // Size is measured only on the attach child. Prefabs without one show "no".
            string size = attach != null ? Size(attach.gameObject) : "-";
            sb.AppendLine(prefab.name
                + "\t" + (drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "")
                + "\t" + (drop != null ? drop.m_itemData.m_shared.m_itemType.ToString() : "")
                + "\tattach " + (attach != null ? "yes " + size : "no")
                + "\tchildren: " + string.Join(",", prefab.transform.Cast<Transform>().Select(t => t.name)));
        }
        sb.AppendLine();
        sb.AppendLine("################ Other prefabs (props) ################");
        sb.AppendLine(string.Join(", ", scene.m_prefabs
            .Where(p => p != null && p.GetComponent<ItemDrop>() == null && (p.name.ToLowerInvariant().Contains("dvergrprops") || p.name.ToLowerInvariant().Contains("dverger")))
            .Select(p => p.name)
            .OrderBy(n => n)));
        return sb.ToString();
    }

    /// <summary>
    /// Returns the combined world bounds of all renderers under g, inactive ones included, or an
    /// empty string when there are none.
    /// </summary>
    private static string Size(GameObject g)
    {
        Renderer[] renderers = g.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
        {
            return "";
        }
        // Seeding with the first renderer's bounds, rather than a default Bounds, keeps the world
        // origin out of the union.
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer renderer in renderers)
        {
            bounds.Encapsulate(renderer.bounds);
        }
        return string.Format("{0:F2}x{1:F2}x{2:F2}", bounds.size.x, bounds.size.y, bounds.size.z);
    }

    /// <summary>
    /// Appends one block per object, and a live object additionally gets its non-renderer
    /// transforms with their lossy scale.
    /// </summary>
    private static void DumpBody(StringBuilder sb, GameObject go, bool live)
    {
        Transform root = go.transform;
        CapsuleCollider capsule = go.GetComponent<CapsuleCollider>();
        sb.AppendLine(string.Format("== {0}  scale {1:F2}, capsule h {2:F2} r {3:F2}, ", go.name, root.localScale.x, capsule != null ? capsule.height : 0f, capsule != null ? capsule.radius : 0f)
            + string.Format("ai {0}, faction {1}", go.GetComponent<BaseAI>()?.GetType().Name, go.GetComponent<Character>()?.m_faction));
        Humanoid humanoid = go.GetComponent<Humanoid>();
        foreach (FieldInfo field in typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Only fields starting with m_random, plus m_defaultItems and m_unarmedWeapon, are
            // read, including private ones.
            if (field.Name.StartsWith("m_random") || field.Name == "m_defaultItems" || field.Name == "m_unarmedWeapon")
            {
                sb.AppendLine("   " + field.Name + ": " + Describe(field.GetValue(humanoid), 0));
            }
        }
        VisEquipment vis = go.GetComponent<VisEquipment>();
        if (vis != null)
        {
            sb.Append("   VisEquipment:");
            foreach (FieldInfo field in typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(vis);
                // Unity's overloaded == catches destroyed or unassigned objects. The plain null
                // check below catches real nulls, which the type pattern does not match.
                if (value is UnityEngine.Object unityObject && unityObject == null)
                {
                    continue;
                }
                if (value == null)
                {
                    continue;
                }
                if (value is string text && text.Length == 0)
                {
                    continue;
                }
                if (value is int number && number == 0)
                {
                    continue;
                }
                // Floats, vectors and other structs fall through and are not printed.
                if (value is UnityEngine.Object || value is string || value is int || value is bool || value is IEnumerable)
                {
                    sb.Append(" " + field.Name + "=" + Describe(value, 1) + ";");
                }
            }
            sb.AppendLine();
        }
        sb.AppendLine("   renderers (path | type | enabled/active | mesh | materials):");
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            // The mesh comes from the skinned renderer's shared mesh, or else from a MeshFilter on
            // the same object. If neither exists, the mesh prints as empty.
            string mesh = skinned != null ? skinned.sharedMesh?.name : renderer.GetComponent<MeshFilter>()?.sharedMesh?.name;
            sb.AppendLine("     " + BonePath(renderer.transform, root)
                + " | " + renderer.GetType().Name
                + " | " + (renderer.enabled ? "on" : "off") + "/" + (renderer.gameObject.activeInHierarchy ? "active" : "inactive")
                + " | " + mesh
                + " | " + string.Join(",", renderer.sharedMaterials.Where(m => m != null).Select(m => m.name)));
        }
        if (live)
        {
            sb.AppendLine("   bones and children (path, lossy scale):");
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // Renderer-carrying transforms were already listed above, so this leaves bones and
                // empty holders.
                if (t.GetComponent<Renderer>() == null)
                {
                    sb.AppendLine(string.Format("     {0}  {1:F3}", BonePath(t, root), t.lossyScale.x));
                }
            }
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Joins the names from t up to, but excluding, root, outermost first. t equal to root gives
    /// "", and if root is not an ancestor the walk runs to the scene top.
    /// </summary>
    private static string BonePath(Transform t, Transform root)
    {
        List<string> names = new List<string>();
        for (Transform current = t; current != null && current != root; current = current.parent)
        {
            names.Add(current.name);
        }
        names.Reverse();
        return string.Join("/", names);
    }

    private static string Describe(object v, int depth)
    {
        if (v == null)
        {
            return "null";
        }
        if (v is UnityEngine.Object unityObject)
        {
            return unityObject != null ? unityObject.name : "null";
        }
        if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum)
        {
            return v.ToString();
        }
        if (v is IEnumerable items)
        {
            // Collections are expanded before the depth check, so depth limits only the nesting of
            // field expansion.
            return "[" + string.Join(", ", items.Cast<object>().Select(x => Describe(x, depth + 1))) + "]";
        }
        // Past depth 3, objects fall back to ToString instead of listing their public fields.
        if (depth > 3)
        {
            return v.ToString();
        }
        return "{" + string.Join(" ", v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.Name + "=" + Describe(f.GetValue(v), depth + 1))) + "}";
    }

    private static bool IsRefLocation(ZoneSystem.ZoneLocation l)
    {
        if (l == null)
        {
            return false;
        }
        string text = (l.m_prefabName + " " + l.m_name).ToLowerInvariant();
        // Matches case-insensitively on either the prefab name or the location name, and a null
        // location returns false.
        return text.Contains("mistlands") || text.Contains("dverg");
    }

    private static string Clean(string n)
    {
        n = n.Replace("(Clone)", "");
        // Removes a trailing numbered suffix, so "Dverger(Clone) (3)" becomes "Dverger (3)" after
        // the Replace and then "Dverger".
        n = Regex.Replace(n, "\\s*\\(\\d+\\)\\s*$", "");
        return n.Trim();
    }
}
