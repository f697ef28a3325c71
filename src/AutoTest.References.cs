/*
 * Runs three hand-written coroutines for the AutoTest MonoBehaviour, each an IEnumerator class
 * whose integer state field says where MoveNext resumes. LookupRun scans the loaded prefabs and
 * the dungeon room list for lore-like objects and writes lookup.txt. PoseCompareRun equips
 * reference weapons on the player, photographs them, then optionally sweeps Ivaldi's arm settings
 * and photographs each pose. RefsRun uses Compose to dump the layout and bounds of each matching
 * location, then spawns the photographed ones on flat ground and shoots them. Every step stores
 * its next state and sets current (null, a WaitForSeconds, or the result of Shot or Tp) before
 * returning true, and the runs steer the shared CamPos and CamRot and write into test._shotDir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
    // Searches the game prefabs and the dvergr dungeon rooms for lore objects
    // and writes what it finds to lookup.txt.
    private sealed partial class LookupRun : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// State 0 scans the prefabs and yields one frame. State 1 finds the room list and enters
        /// the room loop below the switch. State 2 resumes that loop after a batch yield. While the
        /// room enumerator is open the state is -3, so Dispose knows it must release it.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            // Any exception disposes the run, which releases an open room enumerator, before it is
            // rethrown to the coroutine runner.
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        search.sb = new StringBuilder();
                        // The pattern matches anywhere in a name, ignoring case, so
                        // "Runestone_Boars" and "dvergr_text_01" both match.
                        search.rx = new Regex("runestone|vegvisir|lore|bosshint|dvergr_text|tablet", RegexOptions.IgnoreCase);
                        // The Exists predicate drops null entries from the prefab list before
                        // their names are read.
                        foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(LookupFilter.Instance.Exists))
                        {
                            if (search.rx.IsMatch(prefab.name))
                                FindMatches(prefab, "prefab " + prefab.name, ref search);
                        }
                        // Yielding null here puts the prefab scan and the room scan on separate
                        // frames.
                        current = null;
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // The DungeonDB singleton is read by reflection, first through an
                        // "instance" property and then through an "m_instance" field. When neither
                        // gives a value, rooms stays null and the summary reports the list as
                        // missing.
                        object dungeonDb = Traverse.Create(typeof(DungeonDB)).Property("instance").GetValue()
                            ?? Traverse.Create(typeof(DungeonDB)).Field("m_instance").GetValue();
                        // Casting to the non-generic IEnumerable lets the loop walk m_rooms
                        // whatever its element type is.
                        rooms = dungeonDb == null ? null : Traverse.Create(dungeonDb).Field("m_rooms").GetValue() as IEnumerable;
                        searched = 0;
                        if (rooms != null)
                        {
                            roomIterator = rooms.GetEnumerator();
                            // From here Dispose and EndRooms treat the enumerator as live.
                            state = -3;
                        }
                        // The break leads into the shared room loop after the switch. With no
                        // rooms, it goes straight to writing the file.
                        break;
                    case 2:
                        // The enumerator kept its position across the yield, so the while loop
                        // carries on with the next room.
                        state = -3;
                        break;
                    default:
                        return false;
                }

                if (roomIterator != null)
                {
                    while (roomIterator.MoveNext())
                    {
                        Traverse room = Traverse.Create(roomIterator.Current);
                        // The room name comes from the Name of m_prefab, then from m_prefab's
                        // string form, and finally falls back to "?".
                        string name = room.Field("m_prefab").Property("Name").GetValue<string>()
                            ?? room.Property("m_prefab").GetValue()?.ToString()
                            ?? "?";
                        // Only rooms whose name contains "dvergr" or "Queen", ignoring case, are
                        // searched. Other rooms are skipped without touching the counter.
                        if (name.IndexOf("dvergr", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("Queen", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        GameObject asset = null;
                        try
                        {
                            // Load has to run before Asset is read. A failure is written into the
                            // output, asset stays null and the room is not counted.
                            room.Field("m_prefab").Method("Load").GetValue();
                            asset = room.Field("m_prefab").Property("Asset").GetValue<GameObject>();
                        }
                        catch (Exception ex)
                        {
                            search.sb.AppendLine("room " + name + ": load failed " + ex.Message);
                        }
                        if (asset != null)
                        {
                            FindMatches(asset, "room " + name, ref search);
                            searched++;
                        }
                        // After every tenth searched room, the run yields a frame. The check also
                        // fires when a matching room fails to load while the count sits at a
                        // multiple of ten, for example 0, so that room costs a frame too.
                        if (searched % 10 == 0)
                        {
                            current = null;
                            state = 2;
                            return true;
                        }
                    }
                    // EndRooms sets the state to -1 and disposes the enumerator. Nulling it means
                    // a later Dispose will not touch it again.
                    EndRooms();
                    roomIterator = null;
                }

                search.sb.AppendLine(string.Format("{0} dvergr rooms searched (rooms list {1})", searched, rooms == null ? "missing" : "found"));
                // The file lands in the shot directory and replaces any earlier lookup.txt.
                string path = Path.Combine(test._shotDir, "lookup.txt");
                File.WriteAllText(path, search.sb.ToString());
                test.Check("lookup written", true, path);
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        /// <summary>
        /// Closes the room loop by marking the run as no longer inside it and disposing the
        /// enumerator when it supports that.
        /// </summary>
        private void EndRooms()
        {
            state = -1;
            if (roomIterator is IDisposable disposable)
                disposable.Dispose();
        }

        object IEnumerator<object>.Current => current;

        /// <summary>
        /// A finished or disposed run cannot be restarted; Lookup must build a new one.
        /// </summary>
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }

    /// <summary>
    /// The player argument is not used; the run only needs the owning test.
    /// </summary>
    private IEnumerator Lookup(Player player) => new LookupRun(0) { test = this };

    private sealed partial class LookupRun
    {
        /// <summary>
        /// The state holds 0 before the start, 1 and 2 as resume points, -3 inside the room loop,
        /// -1 while running or finished, and -2 once disposed.
        /// </summary>
        private int state;
        private object current;
        /// <summary>
        /// This struct carries the output builder and the regex and is passed by ref to
        /// FindMatches, which adds its findings to the builder.
        /// </summary>
        private LookupSearch search;
        public AutoTest test;
        private IEnumerable rooms;
        private int searched;
        private IEnumerator roomIterator;

        public LookupRun(int state)
        {
            this.state = state;
        }

        /// <summary>
        /// State 2 is also a point inside the room loop, so the enumerator is released in that
        /// state as well as in -3.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (state == -3 || state == 2)
                EndRooms();
            search = default(LookupSearch);
            rooms = null;
            roomIterator = null;
            state = -2;
        }
    }

    // The lookup's filter on the game's prefabs.
    private sealed class LookupFilter
    {
        /// <summary>
        /// This single shared instance supplies the Where predicate used by the prefab scan.
        /// </summary>
        public static readonly LookupFilter Instance = new LookupFilter();

        /// <summary>
        /// Unity's overloaded comparison also counts destroyed objects as null here.
        /// </summary>
        internal bool Exists(GameObject prefab) => prefab != null;
    }

    private IEnumerator PoseCompare(Player player, GameObject visual, IvaldiNpc iv, IvaldiLook look, Vector3 home, Vector3 face, float scale)
        => new PoseCompareRun(0) { test = this, player = player, visual = visual, iv = iv, look = look, home = home, face = face, scale = scale };

    // Photographs the player holding the reference weapons beside Ivaldi, then,
    // when the sweep is on, walks Ivaldi through a set of arm poses.
    private sealed class PoseCompareRun : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// States 1 to 5 shoot the reference views of each weapon, 6 and 7 the MaceIron comparison,
        /// 8 starts the sweep, 9 to 11 shoot each pose, and 12 ends the run.
        /// </summary>
        private int state;
        private object current;
        public Player player;
        public Vector3 face, home;
        public AutoTest test;
        public GameObject visual;
        /// <summary>
        /// Passed by ref to FindSpot and PlacePlayer, this struct holds the player, its Rigidbody,
        /// the layer mask, and the face and home vectors.
        /// </summary>
        private PoseSetting locals;
        public IvaldiNpc iv;
        public IvaldiLook look;
        public float scale;

        private Vector3 start;
        /// <summary>
        /// Each entry pairs a view name with a yaw in degrees, taken around the up axis from the
        /// face vector.
        /// </summary>
        private (string side, float deg)[] referenceViews;
        /// <summary>
        /// These hold the static IvaldiLook values as they were before the sweep, so NextPose can
        /// put them back.
        /// </summary>
        private float savedArmBack, savedArmIn, savedForeDrop;
        private Vector3 savedHammerHang;
        private string[] weapons;
        /// <summary>
        /// The weapon loop uses this index first, and the pose loop uses it again after it is reset
        /// in state 8.
        /// </summary>
        private int index;
        private string subject;
        private ItemDrop.ItemData item;
        private string key;
        private (string side, float deg)[] views;
        private int viewIndex;
        private (string side, float deg) view;
        private Vector3 spot;
        /// <summary>
        /// The second value from FindSpot, this caps how far the camera may stand from the spot.
        /// </summary>
        private float clearance;
        private Vector3 viewDir;
        private (float back, float inward, float drop)[] poses;

        public PoseCompareRun(int state)
        {
            this.state = state;
        }

        void IDisposable.Dispose()
        {
            locals = default(PoseSetting);
            referenceViews = null;
            weapons = null;
            subject = null;
            item = null;
            key = null;
            views = null;
            view = default((string, float));
            poses = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                {
                    state = -1;
                    locals.player = player;
                    locals.face = face;
                    locals.home = home;
                    // Logs item type, skill and animation state only for those of the four weapons
                    // whose prefab exists.
                    foreach (string name in new[] { "SledgeDemolisher", "Hammer", "MaceIron", "MaceSilver" })
                    {
                        ItemDrop drop = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                        if (drop != null)
                            test.Note(string.Format("{0}: type {1}, skill {2}, animation {3}", name, drop.m_itemData.m_shared.m_itemType, drop.m_itemData.m_shared.m_skillType, drop.m_itemData.m_shared.m_animationState));
                    }
                    // The player is moved back to this position when the weapon pass ends.
                    start = locals.player.transform.position;
                    locals.pbody = locals.player.GetComponent<Rigidbody>();
                    locals.mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                    if (visual != null)
                        visual.SetActive(true);
                    referenceViews = new (string side, float deg)[] { ("front", 0f), ("side", 90f), ("threequarter", 40f) };
                    weapons = new[] { "Hammer", "MaceIron" };
                    index = 0;
                    // NextWeapon sets the state and current itself, and its return value becomes
                    // MoveNext's.
                    return NextWeapon();
                }
                case 1:
                    state = -1;
                    // The camera stands min(2.2, clearance) metres out along the rotated face
                    // vector and 1.1 m up, aimed at 0.95 m above the spot. With a clearance of
                    // 1.5, it stands 1.5 m out.
                    viewDir = Quaternion.AngleAxis(view.deg, Vector3.up) * locals.face;
                    CamPos = spot + viewDir * Mathf.Min(2.2f, clearance) + Vector3.up * 1.1f;
                    CamRot = Quaternion.LookRotation(spot + Vector3.up * 0.95f - CamPos.Value);
                    // The player is placed on the spot again before the one-second wait and the
                    // shot.
                    PlacePlayer(spot, ref locals);
                    current = new WaitForSeconds(1f);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    // Yielding the Shot result makes the coroutine wait on it before the next
                    // state.
                    current = test.Shot("ref_player_" + key + "_" + view.side);
                    state = 3;
                    return true;
                case 3:
                {
                    state = -1;
                    // Only the front view adds a facing note and a close-up of the right hand,
                    // taken from 0.8 m to the player's right, 0.3 m ahead and 0.1 m up. Without a
                    // RightHand bone, the close-up is skipped.
                    if (view.side == "front")
                    {
                        test.Note(string.Format("player at rest with {0} (facing {1:F0}° off his line): ", subject, Vector3.Angle(locals.player.transform.forward, locals.face)) + MeasurePlayer(locals.player));
                        Transform hand = PlayerBone(locals.player, "RightHand");
                        if (hand != null)
                        {
                            CamPos = hand.position + (locals.player.transform.right * 0.8f + locals.player.transform.forward * 0.3f) + Vector3.up * 0.1f;
                            CamRot = Quaternion.LookRotation(hand.position - CamPos.Value);
                            current = new WaitForSeconds(1f);
                            state = 4;
                            return true;
                        }
                    }
                    return AfterReference();
                }
                case 4:
                    state = -1;
                    current = test.Shot("ref_player_" + key + "_hand");
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    return AfterReference();
                case 6:
                    state = -1;
                    current = test.Shot("compare_" + view.side);
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    if (view.side == "front")
                        test.Note(string.Format("player facing {0:F0}° off his line in compare_front", Vector3.Angle(locals.player.transform.forward, locals.face)));
                    // The finished view is cleared, and the index advances before the next
                    // reference view.
                    view = default((string, float));
                    viewIndex++;
                    return NextView();
                case 8:
                    state = -1;
                    // With the sweep off, the run ends once the weapon pass is done.
                    if (!IvaldiSweep)
                        return false;
                    savedArmBack = IvaldiLook.ArmBack;
                    savedArmIn = IvaldiLook.ArmIn;
                    savedForeDrop = IvaldiLook.ForeDrop;
                    savedHammerHang = IvaldiLook.HammerHang;
                    // Each tuple is arm back, inward and forearm drop. Pose (40, 12, 0.4) gets the
                    // subject "pose_b40_i12_d4" because the drop is multiplied by 10.
                    poses = new (float back, float inward, float drop)[] { (40f, 0f, 0f), (40f, 12f, 0f), (40f, 24f, 0f), (40f, 12f, 0.4f), (40f, 24f, 0.4f) };
                    index = 0;
                    return NextPose();
                case 9:
                    state = -1;
                    // The view list is built again for each pose, because NextPoseView clears it
                    // when a pose is done.
                    views = new (string side, float deg)[] { ("front", 0f), ("side", 90f), ("threequarter", 40f) };
                    viewIndex = 0;
                    return NextPoseView();
                case 10:
                    state = -1;
                    current = test.Shot(subject + "_" + key);
                    state = 11;
                    return true;
                case 11:
                    state = -1;
                    key = null;
                    viewIndex++;
                    return NextPoseView();
                case 12:
                    state = -1;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks the weapon list, noting and skipping names with no prefab. For each weapon found,
        /// it equips an item with stack 1 and full durability and starts its views. Once the list
        /// is used up, it notes Ivaldi's measurements, puts the player back at the start, hides the
        /// visual and waits a second before state 8.
        /// </summary>
        private bool NextWeapon()
        {
            while (index < weapons.Length)
            {
                subject = weapons[index];
                GameObject prefab = ObjectDB.instance.GetItemPrefab(subject);
                if (prefab == null)
                {
                    test.Note(subject + " not found");
                    index++;
                    continue;
                }
                item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                // m_dropPrefab ties the item back to the prefab it was built from.
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_durability = item.GetMaxDurability();
                locals.player.GetInventory().AddItem(item);
                locals.player.EquipItem(item, false);
                key = subject.ToLowerInvariant();
                views = referenceViews;
                viewIndex = 0;
                return NextView();
            }

            weapons = null;
            test.Note("Ivaldi at rest: " + MeasureIvaldi(iv, look));
            BoneList arm = default(BoneList);
            arm.bones = iv.GetComponent<VisEquipment>().m_bodyModel.bones;
            // The bones are looked up in the body model's bone list. l.middle1 is searched under
            // l.hand, and the null-conditional passes null when the hand is missing.
            test.Note("Ivaldi's left arm (mirror source): " + Measure(iv.transform, FindBone("l.upperarm", ref arm), FindBone("l.lowerarm", ref arm), FindBone("l.hand", ref arm), FindBone("l.hand", ref arm)?.Find("l.middle1"), FindBone("hip", ref arm), FindBone("head", ref arm), null, Vector3.zero));
            test.Note("arm: " + IvaldiLook.ArmBones);
            PlacePlayer(start, ref locals);
            if (visual != null)
                visual.SetActive(false);
            current = new WaitForSeconds(1f);
            state = 8;
            return true;
        }

        /// <summary>
        /// For each remaining view, it finds a spot 3.6 m out at that view's angle, places the
        /// player and waits 2.5 s before state 1. After the last view, it unequips and removes the
        /// weapon and moves to the next one.
        /// </summary>
        private bool NextView()
        {
            if (viewIndex < views.Length)
            {
                view = views[viewIndex];
                (Vector3, float) found = FindSpot(view.deg, 3.6f, ref locals);
                spot = found.Item1;
                clearance = found.Item2;
                PlacePlayer(spot, ref locals);
                current = new WaitForSeconds(2.5f);
                state = 1;
                return true;
            }

            views = null;
            locals.player.UnequipItem(item, false);
            locals.player.GetInventory().RemoveItem(item);
            item = null;
            key = null;
            subject = null;
            index++;
            return NextWeapon();
        }

        /// <summary>
        /// Any weapon other than MaceIron goes straight to its next view. MaceIron also gets a
        /// comparison shot after each reference view, framing the midpoint of locals.home and the
        /// spot. The camera sits clearance metres out along the viewDir set in state 1, aimed 0.85
        /// m up.
        /// </summary>
        private bool AfterReference()
        {
            if (subject != "MaceIron")
            {
                viewIndex++;
                return NextView();
            }
            Vector3 between = (locals.home + spot) * 0.5f;
            PlacePlayer(spot, ref locals);
            CamPos = between + viewDir * clearance + Vector3.up * 1.1f;
            CamRot = Quaternion.LookRotation(between + Vector3.up * 0.85f - CamPos.Value);
            current = new WaitForSeconds(1f);
            state = 6;
            return true;
        }

        /// <summary>
        /// Writes each pose into IvaldiLook's static settings and waits 0.5 s before its views.
        /// After the last pose, it restores all four saved values, HammerHang included, and waits
        /// once more before the final state.
        /// </summary>
        private bool NextPose()
        {
            if (index < poses.Length)
            {
                (float back, float inward, float drop) pose = poses[index];
                IvaldiLook.ArmBack = pose.back;
                IvaldiLook.ArmIn = pose.inward;
                IvaldiLook.ForeDrop = pose.drop;
                subject = string.Format("pose_b{0:F0}_i{1:F0}_d{2:F0}", pose.back, pose.inward, pose.drop * 10f);
                current = new WaitForSeconds(0.5f);
                state = 9;
                return true;
            }

            poses = null;
            IvaldiLook.ArmBack = savedArmBack;
            IvaldiLook.ArmIn = savedArmIn;
            IvaldiLook.ForeDrop = savedForeDrop;
            IvaldiLook.HammerHang = savedHammerHang;
            current = new WaitForSeconds(0.5f);
            state = 12;
            return true;
        }

        /// <summary>
        /// Places the camera around Ivaldi at the view's yaw, 1.9 × scale metres out and 1 × scale
        /// up, aimed at 0.8 × scale up. With scale 1 and the side view, it stands 1.9 m to the
        /// side. After the three views, it notes the measurement for the pose.
        /// </summary>
        private bool NextPoseView()
        {
            if (viewIndex < views.Length)
            {
                (string side, float deg) poseView = views[viewIndex];
                key = poseView.side;
                Vector3 at = iv.transform.position;
                CamPos = at + Quaternion.AngleAxis(poseView.deg, Vector3.up) * locals.face * 1.9f * scale + Vector3.up * 1f * scale;
                CamRot = Quaternion.LookRotation(at + Vector3.up * 0.8f * scale - CamPos.Value);
                current = new WaitForSeconds(1f);
                state = 10;
                return true;
            }

            views = null;
            test.Note(subject + ": " + MeasureIvaldi(iv, look));
            subject = null;
            index++;
            return NextPose();
        }

        object IEnumerator<object>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }

    private IEnumerator Refs(Player player) => new RefsRun(0) { test = this, player = player };

    // Lists a location's parts, each named by the piece it belongs to, with their sizes in the location's space,
    // writes its layout (a part a line, as the tower's blueprint has them) and returns its bounds in that space.
    private static Bounds Compose(ZoneSystem.ZoneLocation location, GameObject prefab, StringBuilder text, string layoutDir)
    {
        // Each renderer's world box is mapped into the prefab root's space, so sizes and centres
        // are given relative to the location's origin.
        Transform root = prefab.transform;
        // The first box replaces this empty one instead of being merged into it. Merging would
        // stretch the bounds to include the origin.
        Bounds all = new Bounds();
        int count = 0;
        StringBuilder parts = new StringBuilder();
        List<string> layout = new List<string> { "# " + location.m_prefabName + ": prefab;x;y;z;qx;qy;qz;qw, a part a line in the location's space" };
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Bounds w = r.bounds;
            Bounds b = new Bounds(root.InverseTransformPoint(w.center), Vector3.zero);
            // The bits of i choose the sign on each axis. x is (i&1)*2-1, y is (i&2)-1 and z is
            // (i&4)/2-1, so i=5 gives (1,-1,1). Enclosing all eight corners yields a root-space
            // box that contains the world box.
            for (int i = 0; i < 8; i++)
                b.Encapsulate(root.InverseTransformPoint(w.center + Vector3.Scale(w.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            if (count++ == 0)
                all = b;
            else
                all.Encapsulate(b);
            string owner = Owner(r.transform, root);
            Vector3 at = root.InverseTransformPoint(r.transform.position);
            Quaternion turn = Quaternion.Inverse(root.rotation) * r.transform.rotation;
            // The renderer's own name is added in brackets only when its cleaned name differs from
            // the owner's.
            string part = Clean(r.name) == owner ? "" : " (" + Clean(r.name) + ")";
            parts.AppendLine(string.Format("   {0}{1} size {2:F2} at {3:F2}", owner, part, b.size, b.center));
            // Invariant culture keeps the decimal point as '.', so numbers cannot clash with the
            // ';' separators.
            layout.Add(string.Format(CultureInfo.InvariantCulture, "{0};{1:F3};{2:F3};{3:F3};{4:F4};{5:F4};{6:F4};{7:F4}", owner, at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w));
        }
        text.AppendLine(string.Format("== {0}: {1} parts, size {2:F1}, centre {3:F1}", location.m_prefabName, count, all.size, all.center));
        text.Append(parts).AppendLine();
        // Writes one layout file per prefab name, replacing any earlier one.
        File.WriteAllLines(Path.Combine(layoutDir, location.m_prefabName + ".txt"), layout);
        return all;
    }

    // Dumps the layout of every Mistlands / dvergr location, then spawns the
    // ones to be photographed on flat ground and shoots each from several angles.
    private sealed class RefsRun : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// The state holds 0 for setup, 1 and 2 for settling and spawning at a spot, 3 and 4 for
        /// moving near and building the views, and 5 and 6 for shooting each view.
        /// </summary>
        private int state;
        private object current;
        public AutoTest test;
        public Player player;

        private ZoneSystem zones;
        /// <summary>
        /// Only locations whose Compose succeeded are entered here, and NextLocation skips the
        /// rest.
        /// </summary>
        private Dictionary<string, Bounds> layoutBounds;
        private EnvMan env;
        private List<ZoneSystem.ZoneLocation> photoLocations;
        private List<Vector3> spots;
        private MethodInfo spawnLocation;
        private Type spawnMode;
        private int mask, index;
        private ZoneSystem.ZoneLocation location;
        private Bounds bounds;
        private Vector3 spot, origin;
        private float radius;
        private Vector3 centre;
        private float height;
        /// <summary>
        /// Each view holds its name, a horizontal direction, a distance, a height factor and a time
        /// of day.
        /// </summary>
        private (string name, Vector3 dir, float range, float height, float time)[] views;
        private int viewIndex;
        private string viewName;

        public RefsRun(int state)
        {
            this.state = state;
        }

        void IDisposable.Dispose()
        {
            zones = null;
            layoutBounds = null;
            env = null;
            photoLocations = null;
            spots = null;
            spawnLocation = null;
            spawnMode = null;
            location = null;
            views = null;
            viewName = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
                case 0:
                {
                    state = -1;
                    zones = ZoneSystem.instance;
                    // The location list is read by reflection, with null treated as empty. Repeats
                    // of a prefab name are collapsed to the first, and the rest are sorted by
                    // name.
                    List<ZoneSystem.ZoneLocation> locations = (Traverse.Create(zones).Field("m_locations").GetValue<List<ZoneSystem.ZoneLocation>>() ?? new List<ZoneSystem.ZoneLocation>())
                        .Where(IsRefLocation)
                        .GroupBy(l => l.m_prefabName)
                        .Select(g => g.First())
                        .OrderBy(l => l.m_prefabName)
                        .ToList();
                    test.Check("Mistlands / dvergr locations found", locations.Count > 0, string.Join(", ", locations.Select(l => l.m_prefabName)));

                    StringBuilder text = new StringBuilder();
                    text.AppendLine(string.Format("Mistlands / dvergr locations in this game ({0}), from ZoneSystem.m_locations. Sizes in metres, location space (y up from its origin).", locations.Count));
                    text.AppendLine();
                    string layoutDir = Path.Combine(test._shotDir, "layouts");
                    Directory.CreateDirectory(layoutDir);
                    layoutBounds = new Dictionary<string, Bounds>();
                    foreach (ZoneSystem.ZoneLocation candidate in locations)
                    {
                        GameObject prefab = null;
                        // A load exception is recorded in the text. A null asset without an
                        // exception is skipped with no line.
                        try
                        {
                            candidate.m_prefab.Load();
                            prefab = candidate.m_prefab.Asset;
                        }
                        catch (Exception ex)
                        {
                            text.AppendLine("== " + candidate.m_prefabName + ": could not load (" + ex.Message + ")");
                        }
                        if (prefab == null)
                            continue;
                        try
                        {
                            // An exception from Compose is recorded, and that location stays out
                            // of layoutBounds.
                            layoutBounds[candidate.m_prefabName] = Compose(candidate, prefab, text, layoutDir);
                        }
                        catch (Exception ex)
                        {
                            text.AppendLine("   (dump failed: " + ex.Message + ")");
                        }
                    }
                    File.WriteAllText(Path.Combine(test._shotDir, "composition.txt"), text.ToString());
                    test.Note(string.Format("composition.txt: {0} locations", locations.Count));

                    env = EnvMan.instance;
                    env.m_debugEnv = "Clear";
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0.5f;
                    if (Hud.instance != null)
                        Hud.instance.m_userHidden = true;
                    GameObject playerVisual = Traverse.Create(player).Field("m_visual").GetValue<GameObject>();
                    if (playerVisual != null)
                        playerVisual.SetActive(false);

                    photoLocations = locations.Where(l => PhotoNames.Any(n => l.m_prefabName == n)).ToList();
                    // Spots pair with photoLocations by index. A location skipped for missing
                    // bounds still uses up its spot, and locations beyond the number of spots are
                    // never shot.
                    spots = FlatSpots(player.transform.position, photoLocations.Count, 260f);
                    test.Note(string.Format("{0} flat spots found for {1} locations", spots.Count, locations.Count));
                    spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
                    spawnMode = AccessTools.Inner(typeof(ZoneSystem), "SpawnMode");
                    // Unlike the pose run's mask, this one includes terrain, so the view line
                    // checks can hit the ground.
                    mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle");
                    index = 0;
                    return NextLocation();
                }
                case 1:
                    state = -1;
                    current = new WaitForSeconds(2f);
                    state = 2;
                    return true;
                case 2:
                {
                    state = -1;
                    // The spawn origin sits on the ground height at the chosen spot.
                    origin = new Vector3(spot.x, zones.GetGroundHeight(spot), spot.z);
                    // The radius is the larger horizontal half-size, but at least 6. Extents of 10
                    // by 4 give 10.
                    radius = Mathf.Max(bounds.extents.x, bounds.extents.z, 6f);
                    // The cleared radius is max(2.3r + 30, 90). For r = 10 that is 90, and for r =
                    // 30 it is 99.
                    ClearNature(origin, Mathf.Max(radius * 2.3f + 30f, 90f));
                    bool spawned = true;
                    try
                    {
                        // SpawnLocation is called by reflection with seed 12345 + index, identity
                        // rotation and the "Full" mode parsed from the nested enum. Invoke wraps
                        // errors from the target, so the inner exception's message is the one
                        // logged.
                        spawnLocation.Invoke(zones, new object[] { location, 12345 + index, origin, Quaternion.identity, Enum.Parse(spawnMode, "Full"), new List<GameObject>(), false });
                    }
                    catch (Exception ex)
                    {
                        spawned = false;
                        test.Note(location.m_prefabName + ": spawn failed: " + (ex.InnerException ?? ex).Message);
                    }
                    if (!spawned)
                    {
                        index++;
                        return NextLocation();
                    }
                    // The player is moved radius + 30 m toward negative z from the origin, and the
                    // Tp result is yielded so the run waits on it.
                    current = Tp(player, origin + new Vector3(0f, 0.5f, -(radius + 30f)), false);
                    state = 3;
                    return true;
                }
                case 3:
                    state = -1;
                    current = new WaitForSeconds(3f);
                    state = 4;
                    return true;
                case 4:
                {
                    state = -1;
                    // Adding the bounds centre to the origin is valid because the location was
                    // spawned with identity rotation.
                    centre = origin + bounds.center;
                    height = bounds.size.y;
                    // With r = 10 and a height of 20, the range is max(23, 30) + 10 = 40.
                    float range = Mathf.Max(radius * 2.3f, height * 1.5f) + 10f;
                    // "night" repeats view a's framing at a different time, while c is a close
                    // shot at radius + 8 with no height factor.
                    views = new (string name, Vector3 dir, float range, float height, float time)[]
                    {
                        ("a", new Vector3(-0.75f, 0f, -1f), range, 0.35f, 0.5f),
                        ("b", new Vector3(1f, 0f, 0.35f), range * 0.85f, 0.2f, 0.42f),
                        ("c", new Vector3(0.3f, 0f, -1f), radius + 8f, 0f, 0.5f),
                        ("night", new Vector3(-0.75f, 0f, -1f), range, 0.35f, 0.02f)
                    };
                    viewIndex = 0;
                    return NextView();
                }
                case 5:
                    state = -1;
                    current = test.Shot(location.m_prefabName + "_" + viewName);
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    viewName = null;
                    viewIndex++;
                    return NextView();
                default:
                    return false;
            }
        }

        private bool NextLocation()
        {
            for (; index < photoLocations.Count && index < spots.Count; index++)
            {
                location = photoLocations[index];
                if (!layoutBounds.TryGetValue(location.m_prefabName, out bounds))
                    continue;
                spot = spots[index];
                // The first teleport lands 1 m above the generated terrain height at the spot.
                current = Tp(player, new Vector3(spot.x, WorldGenerator.instance.GetHeight(spot.x, spot.z) + 1f, spot.z), true);
                state = 1;
                return true;
            }
            // Clearing CamPos at the end gives the camera back its normal control.
            CamPos = null;
            return false;
        }

        private bool NextView()
        {
            // After the last view, the time is set back to 0.5, and the run moves to the next
            // location.
            if (viewIndex >= views.Length)
            {
                views = null;
                CamPos = null;
                env.m_debugTime = 0.5f;
                location = null;
                index++;
                return NextLocation();
            }

            (string name, Vector3 dir, float range, float height, float time) view = views[viewIndex];
            viewName = view.name;
            Vector3 camPos = centre + view.dir.normalized * view.range;
            float ground = zones.GetGroundHeight(camPos);
            // The camera stays at least 1.7 m above the ground below it and above origin.y + 1.7 +
            // height × range. With range 40 and factor 0.35, that is 15.7 m above the origin.
            camPos.y = Mathf.Max(ground + 1.7f, origin.y + 1.7f + view.height * view.range);
            // View c aims at min(0.45 × height, 12) m above the origin, and the other views aim at
            // the bounds centre.
            Vector3 target = viewName == "c" ? origin + Vector3.up * Mathf.Min(height * 0.45f, 12f) : centre;
            // Up to 12 times, the camera is raised 4 m while the line to the target is blocked by
            // something outside radius + 4 of the origin. The blocker is measured at the origin's
            // height, and a hit inside that circle counts as the location itself.
            for (int tries = 0; tries < 12; tries++)
            {
                if (!Physics.Linecast(camPos, target, out RaycastHit hit, mask))
                    break;
                Vector3 blocker = hit.point;
                blocker.y = origin.y;
                if (Vector3.Distance(blocker, origin) < radius + 4f)
                    break;
                camPos.y += 4f;
            }
            env.m_debugTime = view.time;
            CamPos = camPos;
            CamRot = Quaternion.LookRotation(target - camPos);
            // The five-second wait before the shot lets the view and time of day settle.
            current = new WaitForSeconds(5f);
            state = 5;
            return true;
        }

        object IEnumerator<object>.Current => current;

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current;
    }
}
