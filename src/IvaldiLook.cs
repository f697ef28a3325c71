using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Skidbladnir;

/// <summary>Ivaldi's look: a dvergr suit with a hood or circlet, a lantern on his belt, an
/// optional pickaxe on his back and a sledge held in his right hand.</summary>
/// <remarks><para>
/// The suit, the hood and the props are copies of the game's own prefabs with their colliders,
/// scripts and rigidbodies removed, so nothing in them acts on the character.</para>
/// <para>
/// The model's scale is set from the settings; the props are sized against it and hung on
/// the bones of the body, so they follow the pose.</para></remarks>
internal partial class IvaldiLook : MonoBehaviour
{
    /// <summary>What the tests turn this on with, and put back: both are config, so the suite
    /// would either unpick a player's settings or be judged by them.</summary>
    internal static bool? LookOverride;
    internal static float? ScaleOverride;
    internal static string SuitOverride;
    internal static string HeadOverride;
    internal static bool? BackToolOverride;

    /// <summary>The suit he wears, in the settings' order.</summary>
    internal static readonly string[] SuitChoices =
        new[] { "DvergerSuitArbalest_Ashlands", "DvergerSuitArbalest", "DvergerSuitFire" };

    /// <summary>His head: the hood that came with the suit, bare, the circlet, or a hat.</summary>
    internal const string DefaultHead = "Hood";
    internal static readonly string[] HeadChoices =
        new[] { "Bare", DefaultHead, "Circlet", "Hat" };

    // The sledge he holds, in order of preference.
    internal static readonly string[] HammerPrefabs =
        new[] { "SledgeDemolisher", "SledgeIron" };
    private const string HoodSuit = "DvergerSuitArbalest";

    /// <summary>A hiding name turns off every renderer whose own name or whose parent's name
    /// contains it.</summary>
    internal static readonly string[] HideNames =
        new[] { "staff", "wand" };
    internal static readonly string[] RobeNames = new[] { "mage", "dress", "robe" };

    /// <summary>Bones that move a bare head.</summary>
    private static readonly HashSet<string> HeadBones = new()
    {
        "head", "jaw", "hat1", "hat2", "hat3", "l.brow", "r.brow", "l.cheek", "r.cheek",
    };

    /// <summary>What the hood needs beyond the head: its fabric follows the neck too.</summary>
    private static readonly HashSet<string> HoodBones = new(HeadBones) { "neck" };

    /// <summary>A prop copied from a prefab and hung on one of his bones.</summary>
    internal class Prop
    {
        public string Label, Bone;
        public string[] Prefabs;
        /// <summary>The direct child copied, when the prefab's renderer is not on the prefab
        /// root.</summary>
        public string Child = "attach";
        /// <summary>
        /// In his frame, scaled with him.
        /// </summary>
        public Vector3 Offset;
        /// <summary>Along and across the bone, before any bank.</summary>
        public Vector3 Along = Vector3.up, Across = Vector3.right;
        /// <summary>
        /// The world length of the long side at scale 1.
        /// </summary>
        public float Length = 1;
        /// <summary>Rooted at a point along the object rather than at its origin.</summary>
        public float GripFromEnd = -1;
        /// <summary>Banked onto the line from this bone to <see cref="Bone"/>.</summary>
        public string TiltFrom;
        public bool GripCentre;
        public float Tilt = 1;
    }

    internal static readonly Prop BeltLantern = new()
    {
        Label = "lantern on the belt",
        Prefabs = new[] { "Lantern" },
        Bone = "hip",
        Child = "default",
        GripFromEnd = 0f,
        Offset = new Vector3(-0.30f, 0.02f, 0.12f),
        Along = new Vector3(0.05f, -1f, 0.1f),
        Across = Vector3.forward,
        Length = 0.36f,
    };

    /// <summary>A pickaxe carried on the back, hung off spine3.</summary>
    internal static readonly Prop BackPickaxe = new()
    {
        Label = "pickaxe on the back",
        Prefabs = new[] { "PickaxeBlackMetal", "PickaxeIron" },
        Bone = "spine3",
        Offset = new Vector3(0f, 0f, -0.42f),
        Along = new Vector3(0.65f, 1f, 0f),
        Across = Vector3.back,
        Length = 0.75f,
        GripFromEnd = 0.38f,
    };

    /// <summary>A dvergr helmet worn as a circlet on the head, banked halfway towards the
    /// line of the neck.</summary>
    internal static readonly Prop Circlet = new()
    {
        Label = "circlet",
        Prefabs = new[] { "HelmetDverger" },
        Bone = "head",
        GripCentre = true,
        TiltFrom = "neck",
        Tilt = 0.5f,
        Offset = new Vector3(0f, 0.15f, 0.02f),
        Along = Vector3.forward,
        Across = Vector3.right,
        Length = 0.38f,
    };

    internal static float Scale
    {
        get
        {
            // The scale is kept between 0.5 and 2.5.
            return Mathf.Clamp(ScaleOverride ?? SkidbladnirPlugin.IvaldiScale.Value, 0.5f, 2.5f);
        }
    }

    private static bool On
        => LookOverride ?? SkidbladnirPlugin.IvaldiCustomLook.Value;

    internal static string Suit => SuitOverride ?? SkidbladnirPlugin.IvaldiSuit.Value;
    internal static string Head => HeadOverride ?? SkidbladnirPlugin.IvaldiHead.Value;
    internal static bool BackTool => BackToolOverride ?? SkidbladnirPlugin.IvaldiBackTool.Value;

    internal static float HammerScale
        => Mathf.Clamp(SkidbladnirPlugin.IvaldiHammerScale.Value, 0.2f, 1.2f);
    internal static string Report = "";
    internal static string HammerReport = "";

    /// <summary>The props he wears with the current settings.</summary>
    private IEnumerable<Prop> Props()
    {
        yield return BeltLantern;
        if (BackTool)
            yield return BackPickaxe;
        if (Head == "Circlet")
            yield return Circlet;
    }

    private static readonly FieldInfo RightInstanceField =
        AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
    private static readonly FieldInfo RightNameField =
        AccessTools.Field(typeof(VisEquipment), "m_rightItem");
    private static readonly FieldInfo HumanoidRight =
        AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly FieldInfo HumanoidLeft =
        AccessTools.Field(typeof(Humanoid), "m_leftItem");

    private ItemDrop.ItemData HeldRight() => HumanoidRight?.GetValue(_humanoid) as ItemDrop.ItemData;
    private ItemDrop.ItemData HeldLeft() => HumanoidLeft?.GetValue(_humanoid) as ItemDrop.ItemData;

    private readonly List<Renderer> _hidden = new();
    private readonly List<GameObject> _props = new();
    private readonly List<ItemDrop.ItemData> _stowed = new();
    private VisEquipment _vis;
    private Humanoid _humanoid;
    private ZNetView _nview;
    private Vector3 _baseScale;
    private bool _built;
    private string _builtKey;

    private void Awake()
    {
        _vis = GetComponent<VisEquipment>();
        _humanoid = GetComponent<Humanoid>();
        _nview = GetComponent<ZNetView>();
        _baseScale = transform.localScale;
    }

    /// <summary>What the scale setting makes this, relative to the prefab's own size.</summary>
    internal float CurrentScale => _baseScale.y > 0f ? transform.localScale.y / _baseScale.y : 1f;
    /// <summary>The sledge instance in his right hand, when he holds one.</summary>
    internal GameObject HammerInstance => _hammerInst;
    private bool _suitOn;
    /// <summary>
    /// The settings that change what Build makes. Scale is left out because it is applied every
    /// frame.
    /// </summary>
    private static string Key => Suit + "|" + Head + "|" + BackTool;

    private ItemDrop.ItemData _hammer;
    private GameObject _hammerInst;
    /// <summary>The direction, in his own frame, the hand is turned to so the handle lies
    /// along it.</summary>
    internal static Vector3 HammerHang = new(0.35f, -0.55f, 0.75f);
    /// <summary>Flip the handle's direction along the finger roots.</summary>
    internal static bool HeadPastThumb = true;
    /// <summary>How much of the turn onto the hang is taken, 0 to 1.</summary>
    internal static float HandTurn = 1f;
    internal static float HammerThickness => Mathf.Clamp(SkidbladnirPlugin.IvaldiHammerThickness.Value, 0.5f, 4f);
    internal static float HammerGrip => Mathf.Clamp(SkidbladnirPlugin.IvaldiHammerGrip.Value, 0f, 0.9f);
    internal static float HammerRoll => SkidbladnirPlugin.IvaldiHammerRoll.Value;
    /// <summary>How far the finger joints are folded, in degrees.</summary>
    internal static float FingerCurl = 20;
    internal static Vector2 GripShift = new(2f, 1.5f);
    internal static string GripBones = "";
    private Transform _rootA, _rootB;
    /// <summary>The finger and thumb joints of the gripping hand.</summary>
    private readonly List<Transform> _fist = new();
    internal Vector3? FistCentre { get; private set; }

    /// <summary>Finds the finger roots of the hand: the current naming (r.index1 ...
    /// r.little1 or r.pinky1) and, failing that, r.middle1 and r.ring1.</summary>
    private bool FindGrip(Transform hand)
    {
        Transform FirstBone(params string[] names)
            => names.Select(n => hand.Find(n)).FirstOrDefault(b => b != null);
        _fist.Clear();
        _rootA = FirstBone("r.index1");
        // The little finger root goes by either name.
        _rootB = FirstBone("r.little1", "r.pinky1");
        if (_rootA == null || _rootB == null)
        {
            SkidbladnirPlugin.Log.LogWarning("Ivaldi's hand: no index/little finger roots; bones are "
                + string.Join(", ", hand.Cast<Transform>().Select(b => b.name)));
            _rootA = FirstBone("r.middle1");
            _rootB = FirstBone("r.ring1");
            if (_rootA == null || _rootB == null) return false;
        }
        foreach (var f in new[] { "index", "middle", "ring", "little", "pinky" })
            for (var b = hand.Find("r." + f + "1"); b != null; b = b.childCount > 0 ? b.GetChild(0) : null)
                _fist.Add(b);
        var thumb = FirstBone("r.thumb1");
        GripBones = $"handle along {_rootA.name} -> {_rootB.name}; fist centre from "
            + $"{_fist.Count} finger joints" + (thumb != null ? " and the thumb" : "");
        if (thumb != null)
            for (var b = thumb; b != null; b = b.childCount > 0 ? b.GetChild(0) : null)
                _fist.Add(b);
        SkidbladnirPlugin.Log.LogInfo("Ivaldi's grip: " + GripBones);
        return true;
    }

    internal static string ArmBones = "";
    private Transform _rUpper, _rLower, _lUpper, _lLower, _lHand;
    /// <summary>How much of the arm is posed with the hammer, 0 to 1.</summary>
    internal static float ArmRelax;
    /// <summary>How far the arm is turned back, in degrees.</summary>
    internal static float ArmBack = 40;
    /// <summary>How far the arm is turned in, in degrees, and how far the forearm drops
    /// towards straight down, 0 to 1.</summary>
    internal static float ArmIn = 12, ForeDrop = 0.4f;

    /// <summary>
    /// Poses the right arm as a mirror of the left: the shoulder, the upper arm, the forearm
    /// and the hand are each turned towards the mirrored direction of their left counterpart,
    /// by <see cref="ArmRelax"/>.
    /// </summary>
    private void RelaxArm(Transform hand)
    {
        if (ArmRelax <= 0f) return;
        // The arm bones are found again whenever the hand's parent changes.
        if (_rUpper == null || _rLower != hand.parent)
            if (!FindArms(hand)) return;

        // Sagittal-plane mirror: the left's directions in his own frame, reflected.
        Vector3 m(Vector3 x) { var y = transform.InverseTransformDirection(x); y.x = -y.x; return transform.TransformDirection(y); }

        // The shoulder first, mirrored off the line from the left shoulder bone to the left
        // upper arm; only where both parents are shoulder bones.
        var shR = _rUpper.parent; var shL = _lUpper.parent;
        if (shR != null && shL != null && shR.name.EndsWith("shoulder") && shL.name.EndsWith("shoulder"))
        {
            var swing = Quaternion.FromToRotation(_rUpper.position - shR.position, m(_lUpper.position - shL.position));
            // Slerp from identity by ArmRelax takes that fraction of the swing, applied in world
            // space.
            shR.rotation = Quaternion.Slerp(Quaternion.identity, swing, ArmRelax) * shR.rotation;
        }

        // The mirrored targets, turned back and in, the forearm dropped towards straight down.
        var liftRot = Quaternion.AngleAxis(ArmBack * ArmRelax, transform.right);
        var dirLower = Quaternion.AngleAxis(-ArmIn * ArmRelax, transform.forward) * liftRot
            * m(_lLower.position - _lUpper.position).normalized;
        var dirHand = liftRot * m(_lHand.position - _lLower.position).normalized;
        dirHand = Vector3.Slerp(dirHand, Vector3.down, ForeDrop * ArmRelax).normalized;
        var uArm = (_rLower.position - _rUpper.position).normalized;
        var uHand = (hand.position - _rLower.position).normalized;

        // The upper arm onto its target, keeping the bend of the elbow in the same plane.
        var u0 = Vector3.ProjectOnPlane(uHand, uArm);
        var u1 = Vector3.ProjectOnPlane(dirHand, dirLower);
        // Keeps the elbow's bend in its plane. A straight arm gives no plane, so a plain from-to
        // turn is used instead.
        var fore = u0.sqrMagnitude > 1e-6f && u1.sqrMagnitude > 1e-6f
            ? Quaternion.LookRotation(dirLower, u1) * Quaternion.Inverse(Quaternion.LookRotation(uArm, u0))
            : Quaternion.FromToRotation(uArm, dirLower);
        _rUpper.rotation = Quaternion.Slerp(Quaternion.identity, fore, ArmRelax) * _rUpper.rotation;
        // The upper arm has moved the hand, so its direction is read again.
        uHand = (hand.position - _rLower.position).normalized;
        _rLower.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(uHand, dirHand), ArmRelax) * _rLower.rotation;

        // The hand: matched to the mirrored left hand by its middle finger and by the line
        // from its index to its little finger.
        var lM = _lHand.Find("l.middle1"); var lI = _lHand.Find("l.index1"); var lL = _lHand.Find("l.little1");
        var rM = hand.Find("r.middle1"); var rI = hand.Find("r.index1"); var rL = hand.Find("r.little1");
        if (lM == null || lI == null || lL == null || rM == null || rI == null || rL == null) return;
        var refM = liftRot * m(lM.position - _lHand.position);
        var refN = liftRot * m(lL.position - lI.position);
        var currM = rM.position - hand.position;
        var currN = rL.position - rI.position;
        var cap = Quaternion.LookRotation(refM, Vector3.ProjectOnPlane(refN, refM))
            * Quaternion.Inverse(Quaternion.LookRotation(currM, Vector3.ProjectOnPlane(currN, currM)));
        hand.rotation = Quaternion.Slerp(Quaternion.identity, cap, ArmRelax) * hand.rotation;
    }

    /// <summary>
    /// Holds the hammer in his hand: the hand is turned onto the hang, the hammer is laid along
    /// the line of the finger roots, rolled, and moved so its grip point sits in the fist; then
    /// the fingers are curled round it.
    /// </summary>
    private void LateUpdate()
    {
        // A length of zero means no mesh was measured, so there is nothing to align.
        if (_hammerInst == null || !On || _hammerAxes.Length <= 0) return;
        var copy = _hammerInst.transform;
        if (copy.parent == null) return;
        RelaxArm(copy.parent);
        // The finger roots are found again whenever the hammer hangs from a different hand.
        if (_rootA == null || _rootB == null || _rootA.parent != copy.parent)
            if (!FindGrip(copy.parent)) return;

        // The handle's line is the line of the finger roots.
        var flip = HeadPastThumb ? -1f : 1f;
        var along = (_rootB.position - _rootA.position) * flip;
        // Finger roots in the same place give no direction.
        if (along.sqrMagnitude < 1e-8f) return;
        along.Normalize();

        // Turn the hand onto the hang first.
        var hang = transform.rotation * HammerHang.normalized;
        if (HandTurn > 0f)
        {
            // Slerp from identity takes HandTurn of the full turn. It is multiplied on the left,
            // so it turns the hand in world space.
            var turn = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(along, hang), HandTurn);
            copy.parent.rotation = turn * copy.parent.rotation;
            // The hand turn has moved the finger roots, so the line is read again. Without this,
            // the handle would be laid along the line from before the turn.
            along = (_rootB.position - _rootA.position) * flip; along = along.normalized;
        }

        // Roll it onto whichever of his up and forward axes lies best across the handle.
        var u = Vector3.ProjectOnPlane(transform.up, along);
        var v = Vector3.ProjectOnPlane(transform.forward, along);
        // The longer projection is used, so a handle lying close to his up axis or his forward
        // axis still gets a usable across direction.
        var across = u.sqrMagnitude >= v.sqrMagnitude ? u : v;
        across = Quaternion.AngleAxis(HammerRoll, along) * across.normalized;
        // The rotation that carries the hammer's own long and across axes onto the finger-root
        // line and the chosen across direction. It must follow the hand turn, because the turn
        // moves the finger roots.
        copy.rotation = Quaternion.LookRotation(along, across) * Quaternion.Inverse(Quaternion.LookRotation(_hammerAxes.Along, _hammerAxes.Across));

        // The fist centre: the mean of the finger joints, brought onto the plane through the
        // middle of the finger roots.
        var fistSum = Vector3.zero;
        foreach (var b in _fist) fistSum += b.position;
        // An empty fist divides by 1 and gives zero rather than NaN.
        fistSum /= Mathf.Max(_fist.Count, 1);
        var wrist = (_rootA.position + _rootB.position) * 0.5f;
        // Only the part of the mean across the handle is kept, so the grip point does not slide
        // along the handle line.
        var mid = wrist + Vector3.ProjectOnPlane(fistSum - wrist, along);
        if (GripShift != Vector2.zero)
        {
            // Shifted towards the finger roots and sideways, towards the thumb.
            var side = wrist - mid;
            if (side.sqrMagnitude > 1e-8f)
            {
                side = side.normalized;
                var second = Vector3.Cross(along, side);
                var thumb = _fist.FirstOrDefault(b => b.name.StartsWith("r.thumb"));
                // The second direction is flipped when needed so it points to the thumb's side of
                // the handle.
                if (thumb != null && Vector3.Dot(thumb.position - mid, second) < 0f) second = -second;
                // GripShift is in centimetres, scaled with him. At scale 1, (2, 1.5) moves the
                // centre 2 cm towards the finger roots and 1.5 cm towards the thumb; at scale 2,
                // those become 4 cm and 3 cm.
                mid += (side * GripShift.x + second * GripShift.y) * 0.01f * CurrentScale;
            }
        }
        var axes = _hammerAxes;
        // The grip point in the hammer's own units is measured from the butt along the long axis.
        // For example, with a length of 1.2 and a grip of 0.15, it sits 0.18 from the butt.
        var point = axes.Butt + axes.Along * axes.Length * HammerGrip;
        // Moves the hammer so its grip point lands on the fist centre. This must come after the
        // rotation, since TransformPoint uses the rotation just set.
        copy.position += mid - copy.TransformPoint(point);
        FistCentre = mid;

        // The fingers curl about the handle's line, towards the fist centre.
        if (FingerCurl > 0f)
            foreach (var b in new System.Collections.Generic.List<Transform>(_fist))
            {
                // The thumb is left unfolded.
                if (b.name.StartsWith("r.thumb")) continue;
                // The last joint of a finger has no child, so its direction is taken from its
                // parent instead.
                var next = b.childCount > 0 ? b.GetChild(0).position - b.position : b.position - b.parent.position;
                // The sign makes each joint fold towards the fist centre, whichever side of the
                // handle it lies on.
                var s = Mathf.Sign(Vector3.Dot(Vector3.Cross(next, mid - b.position), along));
                b.rotation = Quaternion.AngleAxis(FingerCurl * s, along) * b.rotation;
            }

        if (!_dumped)
        {
            _dumped = true;
            var inward = Vector3.Cross(along, across);
            string Cm(Vector3 p)
            {
                var d = (p - wrist) * 100f;
                return $"({Vector3.Dot(d, along):F1},{Vector3.Dot(d, across):F1},{Vector3.Dot(d, inward):F1})";
            }
            SkidbladnirPlugin.Log.LogInfo("Ivaldi's fist (cm; along the handle, forward, inward): "
                + string.Join(" ", _fist.Select(b => b.name + Cm(b.position))) + " handle" + Cm(mid));
        }
    }
    private bool _dumped;

    private bool FindArms(Transform hand)
    {
        _rLower = hand.parent;
        _rUpper = _rLower != null ? _rLower.parent : null;
        // The left arm is taken off the body model's own bones.
        var bones = _vis != null && _vis.m_bodyModel != null ? _vis.m_bodyModel.bones : new Transform[0];
        Transform B(string n) => bones.FirstOrDefault(c => c != null && c.name == n);
        _lUpper = B("l.upperarm"); _lLower = B("l.lowerarm"); _lHand = B("l.hand");
        var ok = _rUpper != null && _lUpper != null && _lLower != null && _lHand != null
            && _lHand.parent == _lLower;
        ArmBones = ok
            ? $"right arm ({_rUpper.name}, {_rLower.name}, {hand.name}) mirrors the left ({_lUpper.name}, {_lLower.name}, {_lHand.name})"
            : $"arm bones not found under {hand.name}";
        SkidbladnirPlugin.Log.LogInfo("Ivaldi's arm: " + ArmBones);
        if (!ok) _rUpper = null;
        return ok;
    }

    /// <summary>Whether he carries the pickaxe on his back by default.</summary>
    internal const bool DefaultBackTool = false;

    /// <summary>Reads the handle out of the object: the long axis and its direction, the next
    /// widest axis, the length, the point on the handle line at its near end, and the index of
    /// the long axis (-1 when there is no mesh). The handle line is taken from the vertices
    /// near that end where the mesh is readable, and from the bounds centre otherwise.</summary>
    internal static (Vector3, Vector3, float, Vector3, int) Axes(GameObject go)
    {
        var min = Vector3.positiveInfinity; var max = Vector3.negativeInfinity;
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            var b = f.sharedMesh.bounds;
            for (var i = 0; i < 8; i++)
            {
                var c = go.transform.InverseTransformPoint(f.transform.TransformPoint(b.center
                    + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                min = Vector3.Min(min, c); max = Vector3.Max(max, c);
            }
        }
        // With no mesh, min is still +infinity. The result is a length of 0 and a long axis of -1,
        // which LateUpdate and ScaleHammer both test.
        if (min.x > max.x) return (Vector3.up, Vector3.forward, 0f, Vector3.zero, -1);
        var size = max - min; var centre = (min + max) * 0.5f;
        var order = new[] { 0, 1, 2 }.OrderByDescending(i => size[i]).ToArray();
        // The long axis points from the object's origin towards its centre. For example, a y
        // extent of -0.1 to 1.1 has its centre at 0.5, so the axis is +y and the handle's end is
        // at y = -0.1.
        var along = Vector3.zero; along[order[0]] = centre[order[0]] >= 0 ? 1 : -1;
        var across = Vector3.zero; across[order[1]] = 1;
        var line = centre;
        line[order[0]] = along[order[0]] > 0 ? min[order[0]] : max[order[0]];
        var how = "bounds centre";
        // Where the vertices near the handle's end lie is the line that is really wanted.
        var sum = Vector3.zero; var n = 0;
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
        {
            // The vertices of a mesh that is not readable cannot be read from script.
            if (f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
            foreach (var v in f.sharedMesh.vertices)
            {
                var p = go.transform.InverseTransformPoint(f.transform.TransformPoint(v));
                // Only vertices within 20% of the length of the near end are counted; for a length
                // of 1.2, that means within 0.24.
                if (Mathf.Abs(p[order[0]] - line[order[0]]) > size[order[0]] * 0.2f) continue;
                sum += p; n++;
            }
        }
        if (n > 0)
        {
            var avg = sum / n;
            var offAxis = 0f;
            for (var i = 0; i < 3; i++) if (i != order[0])
            {
                offAxis = Mathf.Max(offAxis, Mathf.Abs(avg[i] - line[i]));
                // Only the coordinates across the handle are replaced. The coordinate along it
                // stays at the end.
                line[i] = avg[i];
            }
            how = $"handle line from {n} vertices ({offAxis / size[order[0]] * 100:F1}% of the length off the bounds centre)";
        }
        SkidbladnirPlugin.Log.LogInfo($"Ivaldi's hammer axes: {go.name} is {size.x:F3} x {size.y:F3} x {size.z:F3}, long axis {"xyz"[order[0]]} towards {(along[order[0]] > 0 ? "+" : "-")}, "
            + $"head's long side {"xyz"[order[1]]}; {how}");
        return (along, across, size[order[0]], line, order[0]);
    }

    // The hammer's axes, measured when a new instance turns up in his hand.
    private (Vector3 Along, Vector3 Across, float Length, Vector3 Butt, int LongAxis) _hammerAxes;
    /// <summary>The defaults for the hammer's thickness, grip point and roll settings.</summary>
    internal const float DefaultHammerThickness = 2, DefaultHammerGrip = 0.15f, DefaultHammerRoll = 0;

    /// <summary>Finds the sledge instance in his right hand, turns off its colliders and
    /// upgrade glow, and scales it against his own scale and its parent's.</summary>
    private void ScaleHammer(bool on)
    {
        var previous = _hammerInst;
        // Cleared first, so every early return leaves no hammer and LateUpdate skips it.
        _hammerInst = null;
        if (_vis == null || RightInstanceField == null || RightNameField == null) return;
        var inst = RightInstanceField.GetValue(_vis) as GameObject;
        var held = RightNameField.GetValue(_vis);
        // The field is matched either as a name or as the stable hash of a name; both forms are
        // compared.
        var name = HammerPrefabs.FirstOrDefault(n => held is string text ? text == n : held is int hash && hash == n.GetStableHashCode());
        if (inst == null || name == null) return;
        _hammerInst = inst;

        // Measuring and disabling are done once per new instance, not every frame.
        if (inst != previous)
        {
            _hammerAxes = Axes(inst);
            // The held item keeps its colliders; he only holds it.
            foreach (var c in inst.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            foreach (var t in inst.GetComponentsInChildren<Transform>(true).Where(t => t.name == "UpgraderGlow"))
                t.gameObject.SetActive(false);
        }
        if (!on) return;

        // For example, a hammer scale of 0.8 at a scale of 1.5 gives ts = 0.8 × 1.5 × 0.78 =
        // 0.936.
        var ts = HammerScale * CurrentScale * 0.78f;
        var parent = inst.transform.parent;
        // The scale is divided by the parent's world scale so the hammer's world size is ts; the
        // minimum keeps a zero-scaled parent from dividing by zero.
        var p = parent != null ? Mathf.Max(parent.lossyScale.y, 0.0001f) : 1f;
        // Thicker across than along: the long axis takes the plain scale, the head's long
        // side the square root of the thickness, the rest the whole thickness.
        var s = Vector3.one * (ts / p * HammerThickness);
        // With a thickness of 2, the long axis gets ts/p, the head's long side about 1.41 times
        // that, and the third axis 2 times. With no mesh, the long axis is -1 and only the across
        // axis, z, is reduced.
        if (_hammerAxes.LongAxis >= 0)
            s[_hammerAxes.LongAxis] = ts / p;
        for (var i = 0; i < 3; i++)
            if (Mathf.Abs(_hammerAxes.Across[i]) > 0.5f)
                s[i] = ts / p * Mathf.Sqrt(HammerThickness);
        // Written and logged only when the scale changes, not every frame.
        if ((inst.transform.localScale - s).sqrMagnitude > 1e-12f)
        {
            inst.transform.localScale = s;
            var hand = parent != null ? parent.name : "?";
            HammerReport = $"{name} held in {hand}, world scale {ts:F2}, {_hammerAxes.Length * ts:F2} m long along its "
                + $"{"xyz"[Mathf.Max(_hammerAxes.LongAxis, 0)]} axis, thickness x{HammerThickness:F2}, grip {HammerGrip:F2}, roll {HammerRoll:F0}°";
            SkidbladnirPlugin.Log.LogInfo("Ivaldi's hammer: " + HammerReport);
        }
    }

    /// <summary>Gives him a sledge and puts it in his hand, stowing what he held; when the
    /// look is off, takes the sledge away and equips again what he held before, if he still
    /// has it in his inventory. Only on the owner of the object.</summary>
    private void HoldHammer(bool want)
    {
        // Only the owner changes the inventory and the equipment.
        if (_humanoid == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var inv = _humanoid.GetInventory();
        if (want)
        {
            // If the sledge given earlier has left his inventory, a new one is made.
            if (_hammer == null || !inv.ContainsItem(_hammer))
            {
                _hammer = null;
                var prefab = HammerPrefabs.Select(FindPrefab).FirstOrDefault(
                    p => p != null && p.GetComponent<ItemDrop>() != null);
                if (prefab == null) { HammerReport = "no hammer prefab"; return; }
                var made = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                made.m_dropPrefab = prefab; made.m_stack = 1;
                made.m_durability = made.GetMaxDurability();
                if (!inv.AddItem(made)) { HammerReport = "no room in his inventory"; return; }
                _hammer = made;
            }
            var heldRight = HeldRight();
            // Already in his hand, so nothing is stowed again.
            if (heldRight == _hammer) return;
            foreach (var h in new[] { heldRight, HeldLeft() })
                if (h != null && !_stowed.Contains(h)) _stowed.Add(h);
            _humanoid.EquipItem(_hammer, false);
        }
        else if (_hammer != null)
        {
            _humanoid.UnequipItem(_hammer, false);
            inv.RemoveItem(_hammer);
            _hammer = null;
            foreach (var h in _stowed)
                if (inv.ContainsItem(h)) _humanoid.EquipItem(h, false);
            _stowed.Clear();
        }
    }


    private void Update()
    {
        var s = _baseScale * Scale;
        if ((transform.localScale - s).sqrMagnitude > 0.000001f) transform.localScale = s;

        var want = On;
        // Changed settings tear the look down, so the check below builds it again with the new
        // settings in the same frame.
        if (want && _built && _builtKey != Key) Teardown();
        if (want != _built)
        {
            if (want) Build(); else Teardown();
        }
        // The inventory and hidden-renderer work runs every 2 seconds, not every frame.
        if ((_rescan -= Time.deltaTime) <= 0f)
        {
            _rescan = 2f;
            // A failing equip is reported, so it does not stop the rest of Update.
            try { HoldHammer(want); }
            catch (Exception ex) { HammerReport = "equip failed: " + ex.Message; }
            if (_built) CollectHidden();
        }
        ScaleHammer(want);
        if (!_built) return;
        foreach (var r in _hidden)
        {
            if (r == null || !r.enabled) continue;
            // The hammer in his hand stays drawn.
            if (_hammerInst != null && r.transform.IsChildOf(_hammerInst.transform)) continue;
            r.enabled = false;
        }
    }

    private void OnDestroy()
    {
        Teardown();
    }

    private bool IsProp(Transform t)
        => _props.Any(p => p != null && t.IsChildOf(p.transform));

    /// <summary>Collects the renderers to hide: what hangs off his hands, what carries a
    /// hiding name, and, while the suit is on, what carries a robe name. The props and the
    /// hammer are left alone.</summary>
    private void CollectHidden()
    {
        var held = new List<Transform>();
        if (_vis != null)
        {
            if (_vis.m_rightHand != null) held.Add(_vis.m_rightHand);
            if (_vis.m_leftHand != null) held.Add(_vis.m_leftHand);
        }
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (_hidden.Contains(r) || IsProp(r.transform)) continue;
            if (_hammerInst != null && r.transform.IsChildOf(_hammerInst.transform)) continue;
            // The own name and the parent's name are lowercased and joined with "|", so one
            // Contains checks both and a match cannot span the two names.
            var text = (r.name.ToLowerInvariant() + "|" + (r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : ""));
            if (held.Any(t => r.transform.IsChildOf(t))
                || HideNames.Any(text.Contains)
                || (_suitOn && RobeNames.Any(text.Contains)))
                if (r.enabled) _hidden.Add(r);
        }
    }

    private float _rescan;

    private static GameObject LookOnly(GameObject source, Transform parent, string name)
    {
        // Set only for the span of Instantiate and cleared in finally, even when Instantiate
        // throws, so later instantiations are not affected.
        ZNetView.m_forceDisableInit = true;
        GameObject copy;
        try { copy = Object.Instantiate(source, parent, false); }
        finally { ZNetView.m_forceDisableInit = false; }
        copy.name = name;
        // The source may be an inactive child; the copy is shown either way.
        copy.SetActive(true);
        // Nothing in a copy can act on Ivaldi: no colliders, no scripts.
        foreach (var c in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(b);
        foreach (var r in copy.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(r);
        // The upgrade glow is put out.
        foreach (var t in copy.GetComponentsInChildren<Transform>(true).Where(t => t.name == "UpgraderGlow"))
            t.gameObject.SetActive(false);
        return copy;
    }

    /// <summary>Looked up in the item database first, then among the scene's prefabs.</summary>
    private static GameObject FindPrefab(string name)
        => (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null)
           ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);

    /// <summary>Copies a suit prefab's <c>attach_skin</c> next to his body model.</summary>
    private GameObject CopySuit(string prefabName, string name)
    {
        var body = _vis != null ? _vis.m_bodyModel : null;
        var prefab = FindPrefab(prefabName);
        var skin = prefab != null ? prefab.transform.Find("attach_skin") : null;
        if (body == null || skin == null) return null;
        return LookOnly(skin.gameObject, body.transform.parent, name);
    }

    /// <summary>Rebinds a copy's skinned renderers onto his own bones by bone name. Bones
    /// that <paramref name="fold"/> picks are bound to a zero-scaled object under
    /// <paramref name="foldAt"/>, so the parts they carry vanish.</summary>
    private void Rebind(GameObject go, System.Func<string, bool> fold = null, string foldAt = "head")
    {
        var map = new Dictionary<string, Transform>();
        foreach (var b in _vis.m_bodyModel.bones)
            if (b != null && !map.ContainsKey(b.name)) map[b.name] = b;
        Transform folded = null;
        if (fold != null && map.TryGetValue(foldAt, out var headBone))
        {
            folded = new GameObject("ivaldi_fold").transform;
            folded.SetParent(headBone, false);
            // Zero scale collapses every vertex weighted to these bones to a point, so the parts
            // they carry vanish.
            folded.localScale = Vector3.zero;
            // Kept with the props, so Teardown destroys it.
            _props.Add(folded.gameObject);
        }
        foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            r.bones = r.bones.Select(b => b == null ? null
                : (folded != null && fold(b.name)) ? folded
                : map.TryGetValue(b.name, out var t) ? t : b).ToArray();
            if (r.rootBone != null && map.TryGetValue(r.rootBone.name, out var root)) r.rootBone = root;
            // Keeps the copy skinned even when Unity would judge its bounds to be off screen.
            r.updateWhenOffscreen = true;
        }
    }

    /// <summary>Copies the suit's skin onto his body; its own hat or hood, on the bones of the head, is
    /// folded away when asked.</summary>
    private GameObject MakeSuit(string suitPrefab, bool dropHeadgear, out string how)
    {
        var copy = CopySuit(suitPrefab, "ivaldi_suit");
        if (copy == null)
        {
            how = _vis == null || _vis.m_bodyModel == null ? "no body model" : FindPrefab(suitPrefab) == null ? suitPrefab + " not found" : "no attach_skin";
            return null;
        }
        // The suit's own headgear is kept only when Head is "Hat"; otherwise it is folded away.
        Rebind(copy, dropHeadgear ? HeadBones.Contains : null);
        how = dropHeadgear ? "its headgear folded away" : "with its own headgear";
        return copy;
    }

    private GameObject MakeHood(out string how)
    {
        var copy = CopySuit(HoodSuit, "ivaldi_hood");
        if (copy == null) { how = HoodSuit + " not found"; return null; }
        // This reverses the suit's fold: everything except the head and neck bones collapses at
        // the neck, leaving only the hood.
        Rebind(copy, b => !HoodBones.Contains(b), "neck");
        how = "DvergerSuitArbalest's hood";
        return copy;
    }

    private GameObject MakeProp(Prop p, out string used)
    {
        used = "none";
        GameObject source = null;
        foreach (var name in p.Prefabs)
            if ((source = FindPrefab(name)) != null) { used = name; break; }
        if (source == null) { used = "none of " + string.Join("/", p.Prefabs); return null; }
        // A bone of the same name inside an earlier prop is passed over.
        var slot = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == p.Bone && !IsProp(t));
        if (slot == null) { used = used + " (no bone " + p.Bone + ")"; return null; }
        // Direct child only, when the prefab's renderer sits on one.
        var child = p.Child != null ? source.transform.Find(p.Child) : null;
        // The copy starts at identity under his root, so the corners below are measured in its own
        // frame.
        var copy = LookOnly(child != null ? child.gameObject : source, transform, "ivaldi_" + p.Label);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;
        var corners = new List<Vector3>();
        foreach (var r in copy.GetComponentsInChildren<MeshRenderer>(true))
        {
            var f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            var b = f.sharedMesh.bounds;
            for (var i = 0; i < 8; i++)
                corners.Add(copy.transform.InverseTransformPoint(r.transform.TransformPoint(b.center
                    + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
        }
        // No mesh means nothing to size, so the copy is destroyed and the prop skipped.
        if (corners.Count == 0) { Object.Destroy(copy); used = used + " (no mesh)"; return null; }
        var min = corners.Aggregate(Vector3.Min);
        var max = corners.Aggregate(Vector3.Max);
        var size = max - min;
        var centre = (min + max) * 0.5f;
        // The long axis is the object's direction on the body; the next-widest is laid across.
        var order = new[] { 0, 1, 2 }.OrderByDescending(i => size[i]).ToArray();
        var along = Vector3.zero; along[order[0]] = centre[order[0]] >= 0 ? 1 : -1;
        var across = Vector3.zero; across[order[1]] = 1;
        var scale = CurrentScale;
        // Banked towards the line from the tilt bone, when there is one.
        var shaft = p.TiltFrom != null ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == p.TiltFrom && !IsProp(t)) : null;
        var lookRot = transform.rotation;
        if (shaft != null && (slot.position - shaft.position).sqrMagnitude > 1e-6f)
        {
            // A Tilt of 0.5 sets up halfway between his up axis and the line from the tilt bone to
            // the slot.
            var up = Vector3.Slerp(transform.up, (slot.position - shaft.position).normalized, p.Tilt);
            lookRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, up), up);
        }
        var want = lookRot * p.Along.normalized;
        var sideways = Vector3.ProjectOnPlane(lookRot * p.Across, want);
        // Used when Across lies along Along and gives no sideways direction.
        if (sideways.sqrMagnitude < 1e-4f) sideways = Vector3.ProjectOnPlane(lookRot * Vector3.forward, want);
        var rot = Quaternion.LookRotation(want, sideways.normalized) * Quaternion.Inverse(Quaternion.LookRotation(along, across));

        // Taken back out of the bone's own scale.
        var want_len = p.Length / Mathf.Max(size[order[0]], 0.001f);
        copy.transform.SetParent(slot, false);
        var parent = slot.lossyScale;
        // Divided per axis by the bone's world scale, so the world size is want_len × scale × base
        // scale whatever the bone's own scale.
        copy.transform.localScale = new Vector3(want_len * scale * _baseScale.y / Mathf.Max(parent.x, 0.0001f),
                                                 want_len * scale * _baseScale.y / Mathf.Max(parent.y, 0.0001f),
                                                 want_len * scale * _baseScale.y / Mathf.Max(parent.z, 0.0001f));

        var pivot = Vector3.zero;
        // GripCentre takes precedence over GripFromEnd; a negative GripFromEnd leaves the pivot at
        // the origin.
        if (p.GripCentre) pivot = centre;
        else if (p.GripFromEnd >= 0) { pivot = centre; pivot[order[0]] = along[order[0]] > 0 ? min[order[0]] : max[order[0]]; pivot += along * (p.GripFromEnd / want_len); }
        var len = want_len * scale * _baseScale.y;
        copy.transform.SetPositionAndRotation(
            slot.position + lookRot * p.Offset * scale * _baseScale.y - rot * pivot * len, rot);
        used = used + " on " + slot.name;

        var bounds = copy.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer).Select(r => r.bounds).ToList();
        if (bounds.Count > 0)
        {
            var b = bounds[0]; foreach (var x in bounds) b.Encapsulate(x);
            SkidbladnirPlugin.Log.LogInfo($"Ivaldi prop {p.Label}: centre {transform.InverseTransformPoint(b.center)}, size {b.size}, {bounds.Count} meshes, "
                + $"active {copy.activeInHierarchy}, enabled {copy.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled)}/{copy.GetComponentsInChildren<Renderer>(true).Length}");
        }
        return copy;
    }

    private void Build()
    {
        // Set first, so Teardown can clean up whatever gets made if a later step fails.
        _built = true; _builtKey = Key;
        var bits = new List<string>();
        // The suit he wears, or his robe kept when it will not load.
        var pieces = MakeSuit(Suit, Head != "Hat", out var suitHow);
        // This gates the robe hiding in CollectHidden and the hood.
        _suitOn = pieces != null;
        if (pieces != null) { _props.Add(pieces); bits.Add("suit = " + Suit + " (" + suitHow + ")"); }
        else bits.Add("suit = none (" + Suit + " not found; robe kept)");
        if (Head == DefaultHead && _suitOn)
        {
            var hood = MakeHood(out var hoodHow);
            if (hood != null) _props.Add(hood);
            bits.Add("hood = " + hoodHow);
        }
        // Runs after the suit and hood are in _props, so their renderers are not matched by the
        // robe names.
        CollectHidden();
        foreach (var p in Props())
        {
            string how;
            GameObject made = null;
            // A failing prop is reported, and the rest are still built.
            try { made = MakeProp(p, out how); }
            catch (Exception ex) { how = "failed: " + ex.Message; }
            if (made != null) _props.Add(made);
            bits.Add(p.Label + " = " + how);
        }
        bits.Add("head = " + Head);
        Report = "wears " + string.Join("; ", bits) + " | hidden "
            + string.Join(", ", _hidden.Where(r => r != null).Select(r => r.name).Distinct());
        SkidbladnirPlugin.Log.LogInfo($"Ivaldi's look: {Report}");
    }

    private void Teardown()
    {
        if (!_built) return;
        _built = false;
        // Turns back on everything the look turned off.
        foreach (var r in _hidden) if (r != null) r.enabled = true;
        _hidden.Clear();
        foreach (var p in _props) if (p != null) Object.Destroy(p);
        _props.Clear();
    }
}
