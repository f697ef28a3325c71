/*
 * Stages the scenes of an automated tour: each setup coroutine moves the player, sets the
 * environment, spawns props or creatures, and leaves state in shared fields for later steps and
 * helpers. DawnSetup fixes _towerBearing, which BeastSetup and ElderSetup build on. MeetSetup
 * fixes _ivaldiFrom for TurnIvaldi. MineOutsideSetup leaves the mine door in _focus for
 * MineInsideSetup, and ElderSetup's _elder is destroyed and replaced by HarnessSetup. Spawn
 * records creatures in _extras, Swing and Nearest read them, and ClearExtras destroys them and
 * puts the local player back into ghost mode.
 */
using System;

using System.Collections;

using System.Collections.Generic;

using System.Linq;

using HarmonyLib;

using UnityEngine;
namespace Skidbladnir;
partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Reads the private m_visual field through Harmony's Traverse and toggles it only when its
    /// state differs; a missing visual is skipped.
    /// </summary>
    private static void ShowPlayer(Player p, bool on)
    {
        var visual = Traverse.Create(p).Field("m_visual").GetValue<GameObject>();
        if (visual && visual.activeSelf != on) visual.SetActive(on);
    }
    /// <summary>
    /// For each item name, reuses a matching inventory item (by drop prefab name) or adds one, then
    /// equips it if needed; names with no ObjectDB prefab are skipped.
    /// </summary>
    private static void Dress(Player p)
    {
        var inv = p.GetInventory();
        foreach (var name in new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather", "SwordMistwalker", "ShieldCarapace" })
        {
            if (!ObjectDB.instance.GetItemPrefab(name)) continue;
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == name)
                ?? inv.AddItem(name, 1, 1, 0, 0L, "", false, false);
            if (item != null && !p.IsItemEquiped(item)) p.EquipItem(item, false);
        }
    }
    /// <summary>
    /// Returns a callback whose second argument is elapsed time; each cue fires once when time
    /// reaches its mark, and several can fire in one call. With cues at 1 and 3 and calls at t =
    /// 0.5, 2, 4, the first fires at 2 and the second at 4. A throwing cue is swallowed and still
    /// counts as done.
    /// </summary>
    private static Action<float, float> Cues(params (float at, Action act)[] cues)
    { var done = new bool[cues.Length]; return (_, t) => { for (int i = 0; i < cues.Length; i++) if (!done[i] && t >= cues[i].at) { done[i] = true; try { cues[i].act(); } catch { } } }; }
    // ============================================================================ setups

    private static void Face(Player p, Character c) { if (!c) return; Vector3 d = c.transform.position - p.transform.position; d.y = 0; if (d.sqrMagnitude < 1e-2f) return; p.transform.rotation = Quaternion.LookRotation(d); Look(p, c.transform.position + Vector3.up * 1.2f); }
    /// <summary>
    /// Claims network ownership before damaging, and deals slash damage of three times max health
    /// plus 500 (max health 200 gives 1100); dead or destroyed targets are ignored.
    /// </summary>
    private static void Kill(Player p, Character c) { if (!c || c.IsDead()) return; var nv = c.GetComponent<ZNetView>(); if (nv && nv.IsValid()) nv.ClaimOwnership(); var hit = new HitData { m_damage = { m_slash = c.GetMaxHealth() * 3f + 500f }, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - p.transform.position).normalized, m_pushForce = 40f }; hit.SetAttacker(p); c.Damage(hit); }
    private IEnumerator DawnSetup(Player player)
    {
        // The first guess handed to BestBearing is the anchor's yaw plus 210°; the result is kept
        // in _towerBearing for later scenes.
        _towerBearing = BestBearing(_ => Anchor.transform.position + Vector3.up * 32f, [95f, 84f, 72f], [6f, 12f, 18f], Anchor.transform.eulerAngles.y + 210f);
        // The shot position is 70 m out from the anchor along the chosen bearing.
        yield return Setup(player, "Mistlands_clear", 0.33f, false, Anchor.transform.position + Bearing(_towerBearing) * 70f);
        Note($"dawn shot from bearing {_towerBearing:F0}°");
    }
    private IEnumerator ArriveSetup(Player player)
    {
        DressFor(player, "mist"); SetEnv("Mistlands_clear", 0.30f); ShowPlayer(player, true);
        // 17m outside the door, facing it.
        Vector3 tc = TowerPrefab.TurretCentre;
        // Tower offsets are in anchor-local space and go through Anchor.World; the start is then
        // dropped to 0.5 m above the ground.
        Vector3 start = Anchor.World(tc + TowerPrefab.DoorDir * 17f);
        start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.5f;
        yield return Tp(player, start);
        // The walk direction is flattened to the horizontal before normalising, so height
        // differences don't tilt the walk.
        _walkDir = (Anchor.World(tc) - start); _walkDir.y = 0; _walkDir.Normalize();
        player.transform.rotation = Quaternion.LookRotation(_walkDir);
        Look(player, player.GetEyePoint() + _walkDir);
    }
    /// <summary>
    /// Takes the first IvaldiNpc found with no sort order; returns null when there is none.
    /// </summary>
    private IvaldiNpc Ivaldi() => FindObjectsByType<IvaldiNpc>(FindObjectsSortMode.None).FirstOrDefault();
    private IEnumerator MeetSetup(Player player)
    {
        // Clearing WalkDir stops any walk left over from the previous scene.
        WalkDir = null;
        SetEnv("Mistlands_clear", 0.32f);
        Vector3 home = Anchor.World(TowerPrefab.IvaldiHome);
        // The offset is rotated by the anchor, so the standing spot keeps its place relative to
        // the tower whatever its heading.
        yield return Tp(player, home + Anchor.transform.rotation * new Vector3(-3.2f, 0.3f, 2.2f));
        var iv = Ivaldi();
        // Without the NPC the setup ends here, before _ivaldiFrom is set.
        if (!iv) yield break;
        Vector3 face = iv.transform.position - player.transform.position; face.y = 0;
        player.transform.rotation = Quaternion.LookRotation(face);
        Look(player, iv.transform.position + Vector3.up * 1.3f);
        // The start heading for TurnIvaldi faces the anchor's left side.
        _ivaldiFrom = Quaternion.LookRotation(-Anchor.transform.right);
    }
    // Turns Ivaldi from his starting heading towards the player by k.
    private void TurnIvaldi(Player player, float k)
    {
        var iv = Ivaldi(); if (!iv) return;
        var nv = iv.GetComponent<ZNetView>();
        // Ownership is claimed first so this client is the one setting his rotation.
        if (nv && nv.IsValid()) nv.ClaimOwnership();
        Vector3 face = player.transform.position - iv.transform.position; face.y = 0;
        // k = 0 keeps the start heading, k = 1 faces the player fully, and 0.5 lands halfway.
        iv.transform.rotation = Quaternion.Slerp(_ivaldiFrom, Quaternion.LookRotation(face), k);
    }

    // ---- 3: the beasts.

    private IEnumerator BeastSetup(Player player)
    {
        ClearExtras();
        // The walk target lies 55 m from the anchor, 120° round from the dawn bearing, so
        // DawnSetup must have set _towerBearing first.
        yield return WalkTowards(player, Anchor.transform.position + Bearing(_towerBearing + 120f) * 55f, 0f, 12f, "Mistlands_clear", 0.36f);
        WalkDir = null;
        // ClearExtras turned ghost mode on; it is switched off before the fight is spawned.
        player.SetGhostMode(false);
        // Offsets are rotated by the player's heading, so all three land ahead: the brute 8 m out
        // and the seekers either side.
        foreach (var (pref, off) in new[] { ("Seeker", new Vector3(2.5f, 0f, 4.5f)), ("Seeker", new Vector3(-3f, 0f, 6f)), ("SeekerBrute", new Vector3(0.5f, 0f, 8f)) })
            Spawn(pref, player.transform.position + player.transform.rotation * off, null, true);
        yield return new WaitForSeconds(1.5f);
    }
    // ---- 4: hull → forge.

    private IEnumerator HullSetup(Player player)
    {
        ClearExtras();
        // The stage is only ever raised here, never lowered.
        if (Anchor.Stage < 1) Anchor.SetStage(1);
        // Reuses the meeting placement, then turns Ivaldi fully towards the player.
        yield return MeetSetup(player);
        TurnIvaldi(player, 1f);
        player.StartEmote("point", true);
    }
    private IEnumerator ForgeSetup(Player player)
    {
        Vector3 tc = TowerPrefab.TurretCentre;
        // Cross(up, door) is the horizontal right of the door axis, so the forge sits 7 m
        // doorwards and 4 m to the side.
        Vector3 spot = Anchor.World(tc + TowerPrefab.DoorDir * 7f + Vector3.Cross(Vector3.up, TowerPrefab.DoorDir) * 4f);
        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
        // Spawned as a non-creature, so it is not added to _extras and ClearExtras leaves it
        // standing; it faces back against the door direction.
        var forge = Spawn("blackforge", spot, Quaternion.LookRotation(-(Anchor.transform.rotation * TowerPrefab.DoorDir)), false);
        // _focus ends up null if the forge prefab could not be spawned.
        _focus = forge ? forge.transform : null;
        // 1.8m out from the forge, towards the door.
        Vector3 at = spot + (Anchor.transform.rotation * TowerPrefab.DoorDir) * 1.8f;
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
        SetEnv("Mistlands_clear", 0.50f);
        yield return Tp(player, at);
        Vector3 face = spot - player.transform.position; face.y = 0;
        player.transform.rotation = Quaternion.LookRotation(face);
        Look(player, spot + Vector3.up * 1f);
    }
    // ---- 5: the mine, from outside.
    private IEnumerator MineOutsideSetup(Player player)
    {
        _focus = null;
        yield return PlaceWalkSetup(player, "Mine", ["DvergrTownEntrance"], Heightmap.Biome.Mistlands, "Mistlands_clear", 0.55f);
        var door = FindObjectsByType<Teleport>(FindObjectsSortMode.None)
            .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
        // Only a door within 60 m counts; otherwise _focus stays null and MineInsideSetup will
        // stay outside.
        if (door && Vector3.Distance(door.transform.position, player.transform.position) < 60f)
        {
            _focus = door.transform; _mineDoor = door.transform.position;
            // 14m out along the door's forward axis.
            Vector3 start = door.transform.position + door.transform.forward * 14f;
            start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.5f;
            yield return Tp(player, start);
            _walkDir = door.transform.position - start; _walkDir.y = 0; _walkDir.Normalize();
            player.transform.rotation = Quaternion.LookRotation(_walkDir);
            Note($"mine door at {door.transform.position}");
        }
        else Note("mine: no door found near the entrance");
    }
    private IEnumerator MineInsideSetup(Player player)
    {
        WalkDir = null;
        // Depends on _focus still holding the mine door from MineOutsideSetup.
        var door = _focus ? _focus.GetComponent<Teleport>() : null;
        if (!door || !door.m_targetPoint) { Note("mine: no way in; staying outside"); yield break; }
        var inside = door.m_targetPoint.transform;
        // Lands 1.5 m in front of the door's target point and 0.3 m up.
        player.TeleportTo(inside.position + inside.forward * 1.5f + Vector3.up * 0.3f, inside.rotation, true);
        yield return new WaitForSeconds(0.5f);
        // Waits up to 60 s for the teleport to finish.
        yield return WaitFor(() => !player.IsTeleporting(), 60f);
        yield return new WaitForSeconds(2f);  // let the interior zone actually generate under us
        // Forces the environment through EnvMan's debug override.
        EnvMan.instance.m_debugEnv = "InfectedMine";
        // OpenWay picks the clearest horizontal direction, leaning towards the door's target
        // facing.
        _walkDir = OpenWay(player, inside.forward);
        player.transform.rotation = Quaternion.LookRotation(_walkDir);
        Look(player, player.GetEyePoint() + _walkDir);
        Note($"inside the mine at {player.transform.position}");
        // the guardians that live down here, ahead of us
        player.SetGhostMode(false);
        // Side offset is (ahead − 3.5) × 0.6 to the right: ticks at 2.6 m and 3.4 m sit 0.54 m and
        // 0.06 m left, and the seeker at 6 m sits 1.5 m right.
        foreach (var (pref, ahead) in new[] { ("Tick", 2.6f), ("Tick", 3.4f), ("Seeker", 6f) })
            Spawn(pref, player.transform.position + _walkDir * ahead
                + Vector3.Cross(Vector3.up, _walkDir) * (ahead - 3.5f) * 0.6f + Vector3.up * 0.5f, null, true);
        yield return new WaitForSeconds(0.6f);
    }
    // ---- 6: ash → sulfur → charred.
    private IEnumerator AshSetup(Player player)
    {
        DressFor(player, "ash");
        yield return PlaceWalkSetup(player, "Ashlands", ["CharredStone", "Charred"], Heightmap.Biome.AshLands, "Ashlands_ashrain", 0.62f);
    }
    private IEnumerator SulfurSetup(Player player)
    {
        WalkDir = null;   // stop walking
        DressFor(player, "pick");
        // Candidates are rock-like objects within 80 m; sorting on the bool puts names containing
        // "sulfur" first, then the nearest.
        var rocks = FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(n => n && (n.GetComponent<MineRock5>() || n.GetComponent<MineRock>() || n.GetComponent<Destructible>())
                && Vector3.Distance(n.transform.position, player.transform.position) < 80f)
            .OrderByDescending(n => n.name.IndexOf("sulfur", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .ThenBy(n => Vector3.Distance(n.transform.position, player.transform.position)).ToList();
        var rock = rocks.FirstOrDefault();
        if (!rock) { Note("sulfur: no rock nearby"); yield break; }
        _focus = rock.transform;
        Vector3 from = player.transform.position - rock.transform.position; from.y = 0;
        // If the player stands on the rock's centre there is no direction, so it falls back to
        // world forward.
        from = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward;
        // Stands 2.2 m from the rock on the player's side, then faces back at it.
        Vector3 at = rock.transform.position + from * 2.2f;
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
        yield return Tp(player, at);
        player.transform.rotation = Quaternion.LookRotation(-from);
        Look(player, rock.transform.position + Vector3.up * 0.6f);
        Note($"mining {rock.name}");
    }
    private IEnumerator CharredSetup(Player player)
    {
        ClearExtras();
        DressFor(player, "ash");
        // The walked line is the player's current heading, flattened.
        Vector3 at = player.transform.forward; at.y = 0; at.Normalize();
        _walkDir = at;
        player.SetGhostMode(false);
        // 7m ahead, spread across the walked line.
        foreach (var (pref, side) in new[] { ("Charred_Melee", -3f), ("Charred_Melee", 2.5f), ("Charred_Archer", 0f) })
            Spawn(pref, player.transform.position + at * 7f + Vector3.Cross(Vector3.up, at) * side, null, true);
        yield return new WaitForSeconds(1.5f);
    }
    // ---- 7: back to the tower, up the hill, the harness.
    private IEnumerator ReturnSetup(Player player)
    {
        ClearExtras();
        DressFor(player, "mist");
        // First moves near _site, then waits up to 60 s for the anchor to exist and be built
        // before using its geometry.
        yield return Tp(player, _site + new Vector3(0f, 5f, -40f), true);
        yield return WaitFor(() => Anchor && Anchor.Built, 60f);
        SetEnv("Mistlands_clear", 0.70f); ShowPlayer(player, true);
        Vector3 tc = TowerPrefab.TurretCentre;
        // Starts 22 m out along the door axis, farther than the 17 m of the arrival scene.
        Vector3 start = Anchor.World(tc + TowerPrefab.DoorDir * 22f);
        start.y = ZoneSystem.instance.GetGroundHeight(start) + 0.5f;
        yield return Tp(player, start);
        _walkDir = Anchor.World(tc) - start; _walkDir.y = 0; _walkDir.Normalize();
        player.transform.rotation = Quaternion.LookRotation(_walkDir);
    }
    private IEnumerator ElderSetup(Player player)
    {
        WalkDir = null;          // stop walking before the camera looks at the landing spot
        ShowPlayer(player, false);
        // Stage is raised to 3 only if lower; then waits up to 20 s for the zeppelin.
        if (Anchor.Stage < 3) Anchor.SetStage(3);
        yield return WaitFor(() => Anchor.Zeppelin, 20f);
        // Searches bearings from a point 48.5 m above the anchor, starting 50° round from the dawn
        // bearing.
        _elderBearing = BestBearing(_ => Anchor.transform.position + Vector3.up * 48.5f,
            [62f], [28.5f], _towerBearing + 50f);
        yield return Setup(player, "Mistlands_clear", 0.74f, false, Anchor.transform.position + Bearing(_elderBearing) * 50f);
        // The elder is spawned only once; an existing one is kept where it is.
        if (!_elder)
        {
            // Placed 30 m out along the shot bearing and 40.5 m up.
            _elder = Anchor.SpawnElder(Anchor.transform.position + Bearing(_elderBearing) * 30f + Vector3.up * 40.5f);
            // Freeze him, so the shot only ever sees where he was put.
            yield return new WaitForSeconds(1f);
            if (_elder)
            {
                // Disabling every BaseAI and making the body kinematic keeps him from moving.
                foreach (var ai in _elder.GetComponents<BaseAI>()) ai.enabled = false;
                var rb = _elder.GetComponent<Rigidbody>(); if (rb) rb.isKinematic = true;
            }
        }
        Note($"elder shot from bearing {_elderBearing:F0}°");
    }
    // ---- 8: the harness.
    private IEnumerator HarnessSetup(Player player)
    {
        // The elder from ElderSetup is removed through ZNetScene before a new one is placed.
        if (_elder) { ZNetScene.instance.Destroy(_elder.gameObject); _elder = null; }
        // With no zeppelin the setup stops, leaving no elder.
        var z = Anchor.Zeppelin; if (!z) yield break;
        var capture = z.GetComponent<ZeppelinCapture>();
        Transform h0 = capture ? capture.Harness(0) : null;
        // Up and beside the first harness, or above the zeppelin if it has none.
        Vector3 at = h0 ? h0.position - z.transform.right * 12f + Vector3.up * 4f : z.transform.position + Vector3.up * 10f;
        _elder = Anchor.SpawnElder(at);
        yield return new WaitForSeconds(0.3f);
    }

    // Nearest living extra.
    private Character Nearest(Player p) => _extras.Where(c => c && !c.IsDead()).OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
    private void Swing(Player p)
    {
        // Turns to the nearest living extra, else to _focus.
        var t = Nearest(p)?.transform ?? _focus;   // turn in to it
        // Targets closer than 0.1 m horizontally are not turned to, as LookRotation needs a
        // direction.
        if (t) { Vector3 face = t.position - p.transform.position; face.y = 0; if (face.sqrMagnitude > 1e-2f) { p.transform.rotation = Quaternion.LookRotation(face); Look(p, t.position + Vector3.up * 1f); } }
        // Attacks are throttled to one every 0.8 s, while turning still happens every call.
        if (Time.time < _nextSwing) return;
        _nextSwing = Time.time + 0.8f;
        p.StartAttack(null, false);
    }

    // ---- small things
    private GameObject Spawn(string prefab, Vector3 at, Quaternion? rot = null, bool creature = true)
    {
        var pre = ZNetScene.instance.GetPrefab(prefab);
        if (!pre) { Note($"no prefab {prefab}"); return null; }
        // Height is only raised, never lowered: at y = 10 over ground at 12, a creature lands at
        // 12.3.
        at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at) + (creature ? 0.3f : 0f));
        var go = Instantiate(pre, at, rot ?? Quaternion.identity);
        var c = go.GetComponent<Character>();
        // Only creatures with a Character are tracked, so Nearest and ClearExtras see them.
        if (creature && c) _extras.Add(c);
        return go;
    }
    private void ClearExtras()
    {
        // Destroyed through ZNetScene; entries already gone are skipped.
        foreach (var c in _extras) if (c) ZNetScene.instance.Destroy(c.gameObject);
        // Also resets the focus and the block and dodge flags.
        _extras.Clear(); _focus = null; BlockHold = DodgeOnce = false;
        if (Player.m_localPlayer) Player.m_localPlayer.SetGhostMode(true);
    }
    private static Vector3 OpenWay(Player p, Vector3 prefer)
    {
        // Tries 12 bearings 30° apart, sphere-casting 0.45 m wide from 1 m above the feet for up
        // to 12 m. Each score is the clear distance plus half its alignment with prefer: two fully
        // open ways score 12.5 along prefer and 11.5 against it. Starting at −1 guarantees some
        // bearing wins, and ties keep the earlier bearing.
        Vector3 best = prefer; float bestD = -1f;
        for (float az = 0f; az < 360f; az += 30f)
        {
            Vector3 d = Bearing(az);
            float clear = Physics.SphereCast(p.transform.position + Vector3.up, .45f, d, out var h, 12f, SolidMask, QueryTriggerInteraction.Ignore)
                ? h.distance : 12f;
            clear += Vector3.Dot(d, prefer) * .5f;  // a slight lean towards the preferred way
            if (clear > bestD) { bestD = clear; best = d; }
        }
        return best;
    }
}
