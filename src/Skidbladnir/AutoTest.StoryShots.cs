/*
 * Builds the trailer reel as an ordered list of timed shots and supplies the setup coroutines and
 * per-frame helpers those shots call. Each TShot spans From to To seconds on one clock. Its
 * optional Setup coroutine stages the world: it teleports the player, sets the environment, spawns
 * props and sets the hull stage. Its Each action runs per frame, and its Camera function returns
 * the framing; both receive a fraction k and the clock time e. Setups leave state in fields such
 * as _focus, _walkDir, _site, _ash, _sea, _aimer and _flyover, which later lambdas and setups
 * read, so shots depend on running in list order.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Skidbladnir
{
    /// <summary>
    /// Drives the client through the trailer's scenes.
    /// </summary>
    partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Equips the player with one of three fixed outfits: "ash" and "pick" select their own
        /// lists, and any other string selects the carapace outfit.
        /// </summary>
        void DressFor(Player p, string set)
        {
            // _gear remembers the last outfit requested, so calling again with the same set does
            // nothing, even if items were unequipped in between.
            if (_gear == set) return;
            _gear = set;
            var names = set == "ash"
                ? new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh", "SwordNiedhogg", "ShieldFlametal" }
                : set == "pick"
                    ? new[] { "PickaxeBlackMetal" }
                    : new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather", "SwordMistwalker", "ShieldCarapace" };
            var inv = p.GetInventory();
            foreach (var name in names)
            {
                // Names with no registered prefab are noted and skipped, so a missing item never
                // stops the rest of the outfit.
                if (ObjectDB.instance.GetItemPrefab(name) == null) { Note("no item " + name); continue; }
                // Reuses an inventory item whose drop prefab has this name; otherwise it adds one,
                // passing 4 as the quality argument. A null result from AddItem skips equipping.
                var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name) ?? inv.AddItem(name, 1, 4, 0, 0, "");
                // Equipping only when not already equipped keeps the call idempotent, so repeated
                // dressing does not toggle items off.
                if (item != null && !p.IsItemEquiped(item)) p.EquipItem(item, false);
            }
        }

        /// <summary>
        /// Every part of the reel, in order, with the one clock shared by
        /// rendering and the soundtrack.
        /// </summary>
        private List<TShot> StoryShots(Player player)
        {
            // Read once while the list is built; every storm camera lambda captures this value.
            float deck = TowerPrefab.DeckTop;
            // Cue times fall inside shot 06 (18.55–20.55 s), so both fire during that shot's Each.
            var cue6 = Cues((18.6f, () => SpawnSeekers(player)), (18.9f, () => Cue("CUE: seeker crack")));
            // Shared by the two closures below: the 20.4 s cue stores the planted character, and
            // the 20.6 s cue damages it.
            Character victim = null;
            // The hit carries an empty DamageTypes. The null-conditional and the Unity bool test
            // skip the hit or zero the point if the victim is missing or destroyed.
            var cue7 = Cues((20.4f, () => victim = PlantDistress()), (20.6f, () => victim?.Damage(new HitData { m_damage = new HitData.DamageTypes(), m_point = (victim ? victim.transform.position + Vector3.up * 1.2f : Vector3.zero), m_dir = _walkDir })));
            // Four audio cues spread across shot 13 (32.55–34.55 s).
            var cue13 = Cues((32.7f, () => Cue("CUE: hook water")), (33.4f, () => Cue("CUE: skip")), (33.55f, () => Cue("CUE: accent")), (34.1f, () => Cue("CUE: roll")));
            // Lightning times in clock seconds; each pairs by index with the strength in power,
            // e.g. 53.55 s with 5.
            var strikes = new[] { 52.5f, 53.55f, 56.55f, 59.55f };
            var power = new[] { 7f, 5f, 5f, 4f };
            // One storm action shared by shots 20 to 25, so strikes keyed to the clock fire
            // whichever of those shots is running.
            Action<float, float> storm = (k, e) => StormEach(k, e, strikes, power);
            // Chooses a framing by clock time; the thresholds match the From of shots 21–25, so
            // one function serves all six storm shots. For example, e = 55 falls between 53.55 and
            // 56.55 and gives StormUnderShot.
            Func<float, float, Cam> stormCam = (k, e) => e < 52.5f ? StormFrontShot(deck, k) : e < 53.55f ? StormBowShot(deck) : e < 56.55f ? StormUnderShot(deck, k)
                : e < 57.55f ? SweepShot(player) : e < 58.55f ? StormBroadsideShot(deck, k) : FarewellShot(player, k);
            // Shots are contiguous: each To equals the next From, so the reel covers 0 to 60.5 s
            // without gaps.
            return new List<TShot>
            {
                new TShot { Name = "01_mist_sea", From = 0f, To = 4.55f, Setup = () => MistSeaSetup(player),
                    Each = (k, e) => { if (Hud.ShowLabel) Hud.Label = $"T+{e:F1}s owner={OwnerOf(Anchor.Zeppelin)} roll={(Anchor.Zeppelin ? Anchor.Zeppelin.RollAngle : 0):F1}"; ShowPlayer(player, false); },
                    Camera = (k, e) => {
                        // The orbit starts 90° left of the chosen tower bearing and swings a
                        // further 25° over the shot. For a bearing of 100, r1 runs from 10 to −15
                        // degrees at radius 41.5 m.
                        float r1 = _towerBearing - 90f + Mathf.Lerp(0f, -25f, k);
                        // The camera sits 43.2 m up in anchor space and looks at a point 44.3 m
                        // above the anchor's origin, so the view stays near level across the
                        // orbit.
                        return new Cam { Pos = Anchor.World(new Vector3(Mathf.Sin(r1*Mathf.Deg2Rad)*41.5f, 43.2f, Mathf.Cos(r1*Mathf.Deg2Rad)*41.5f)),
                                         LookAt = Anchor.World(new Vector3(0, 44.3f, 0)) };
                    } },
                new TShot { Name = "02_ridge", From = 4.55f, To = 8.55f, Setup = () => RidgeSetup(player),
                    Each = Cues((5.5f, () => Cue("CUE: dive"))) + ((k, e) => ShowPlayer(player, false)),
                    Camera = (k, e) => e < 5.5f
                        ? new Cam { Pos = _focus.position + Vector3.up * 0.95f + _walkDir * 0.4f, LookAt = _focus.position + Vector3.up * 0.95f + _walkDir * 8f, Fov = 85f }
                        : new Cam { Pos = _focus.position + Vector3.up * 2.2f + new Vector3(-3f, 0.5f, 1.5f), LookAt = _focus.position + Vector3.up * 29f } },
                new TShot { Name = "03_stair", From = 8.55f, To = 12.55f, Setup = () => StairSetup(player),
                    Each = (k, e) => { Climb(player);
                        // Climb re-steers WalkDir every frame, so the walk follows the spiral
                        // rather than a straight line.
                        ShowPlayer(player, false); },
                    Camera = (k, e) => new Cam { Pos = Anchor.World(TowerPrefab.TurretCentre + Quaternion.Euler(0, -Mathf.Sign(TowerPrefab.SpiralDelta) * 45f, 0) * TowerPrefab.QuadrantDir(0).normalized * 4f) + Vector3.up * 6f,
                                                   LookAt = player.transform.position + Vector3.up * 1f } },
                new TShot { Name = "04_empty_deck", From = 12.55f, To = 16.55f, Setup = () => EmptyDeckSetup(player),
                    Each = (k, e) => ShowPlayer(player, false),
                    Camera = (k, e) => new Cam { Pos = _site + new Vector3(0f, -0.8f, -6.2f), LookAt = _site + new Vector3(0f, -0.8f, 30f) } },
                new TShot { Name = "05_ruin_chest", From = 16.55f, To = 18.55f, Setup = () => RuinSetup(player),
                    Camera = (k, e) => new Cam { Pos = _focus.position + Vector3.up * 1.2f + TrailerVec.Flat(player.transform.position - _focus.position) * 3.4f, LookAt = _focus.position + Vector3.up * 0.5f } },
                new TShot { Name = "06_seekers", From = 18.55f, To = 20.55f,
                    Each = (k, e) => { cue6(k, e); ShowPlayer(player, false); RestPlayer(player, k > 0.12f); },
                    Camera = (k, e) => k > 0.12f
                        ? new Cam { Pos = _focus.position + Vector3.up * 2.4f - TrailerVec.Flat(_walkDir) * 9f, LookAt = player.transform.position + _walkDir * 2f }
                        : new Cam { Pos = player.transform.position - TrailerVec.Flat(_walkDir) * 3f + Vector3.up * 0.5f, LookAt = player.transform.position + _walkDir * 8f, Fov = 90f } },
                new TShot { Name = "07_slowmo_kill", From = 20.55f, To = 22.55f,
                    Slow = t => t < 20.6f ? Mathf.Lerp(1f, 0.4f, t - 20.55f) : t < 22.29f ? 0.12f : t < 22.39f ? Mathf.Lerp(0.12f, 1f, (t - 22.29f) * 10f) : 1f,
                    Each = (k, e) => { cue7(k, e); ShowPlayer(player, false); player.transform.position = _site + new Vector3(0f, 7f, -0.8f);
                        // The player is pinned every frame at a fixed offset from _site, facing
                        // _walkDir, so the slowed kill stays framed by the fixed anchor-space
                        // camera.
                        player.transform.rotation = Quaternion.LookRotation(_walkDir); },
                    Camera = (k, e) => new Cam { Pos = Anchor.World(new Vector3(-3.2f, 3f, -1.6f)), LookAt = Anchor.World(new Vector3(-5f, 2.7f, 0.2f)), Fov = (e < 20.6f ? Mathf.Lerp(58f, 52f, e - 20.55f) : Mathf.Lerp(50f, 24f, (e - 20.6f) / 1.65f)) } },
                new TShot { Name = "08_hooks", From = 22.55f, To = 24.55f, Setup = () => HooksSetup(player),
                    Each = Cues((23.4f, () => Cue("CUE: impact"))),
                    Camera = (k, e) => _focus == null ? new Cam { Pos = _site, LookAt = _site } : new Cam { Pos = (e < 23.4f ? _focus.position + new Vector3(-6f, 8f, 0f) : Vector3.Lerp(_focus.position + new Vector3(-6f, 8f, 0f), _site + Vector3.up * 4f, (e - 23.4f) / 1.2f)), LookAt = _focus.position + _focus.forward * 3f + Vector3.up * 1f } },
                new TShot { Name = "09_plates", From = 24.55f, To = 26.55f, Setup = () => PlatesSetup(player),
                    Camera = (k, e) => { Vector3 fwd = TrailerVec.Flat(_site + new Vector3(0f, 1f, 25f) - player.transform.position);
                        // The camera stands 12 m along z from the site, backs off 0.5 m along the
                        // player's flat direction to a point 25 m out, and rises 1.35 m.
                        return new Cam { Pos = _site + new Vector3(0f, 1f, 12f) - fwd * 0.5f + Vector3.up * 1.35f, LookAt = _site + new Vector3(0f, 1f, 12f) + fwd * 3f + Vector3.up * 0.5f }; } },
                new TShot { Name = "10_reveal_hull", From = 26.55f, To = 28.55f, Setup = () => RevealSetup(player, 1),
                    Camera = (k, e) => { var church = _site + new Vector3(30f, 5.2f, 0f) + Quaternion.Euler(0, 0.7f * Mathf.Sin(e*0.8f), 0) * new Vector3(0f, 8f, -24f);
                        // The pivot is 30 m along x from the site and wobbles ±0.7° of yaw. The
                        // camera keeps its x/z but is lifted to an absolute height of 34 to 36 m
                        // as k grows.
                        return new Cam { Pos = new Vector3(church.x, 34f + k * 2f, church.z), LookAt = church + Vector3.up * 1.5f, OrbitK = 0f }; } },
                new TShot { Name = "11_sail_south", From = 28.55f, To = 30.55f, Setup = () => SailSetup(player),
                    Each = (k, e) => { SailStep(); ShowPlayer(player, true); }, Camera = (k, e) => SailShot(player) },
                new TShot { Name = "12_ash_stride", From = 30.55f, To = 32.55f, Setup = () => AshStrideSetup(player),
                    Each = (k, e) => { ShowPlayer(player, true); RestPlayer(player, true); }, Camera = (k, e) => AshStrideShot(player, k) },
                new TShot { Name = "13_charred", From = 32.55f, To = 34.55f, Setup = () => CharredSetup(player),
                    Each = (k, e) => { cue13(k, e); SailStep(); ShowPlayer(player, true); if (WalkDir == null) { ZNetView.m_forceDisableInterpolation = true; _boltT = 0f; }
                        // _boltT is accumulated frame time; the statement above resets it to zero
                        // on any frame where WalkDir is null, and it times the bolt, turn and
                        // flight below.
                        _boltT += Time.deltaTime;
                        // Hook 0 covers the start of the shot up to 33.4 s. Hooks 1 and 2 overlap
                        // from 33.55 s to the end and use the opposite direction.
                        Hook(0, 32.55f, 33.4f, k, Vector3.forward);
                        Hook(1, 33.4f, 34.55f, k, -Vector3.forward);
                        Hook(2, 33.55f, 34.55f, k, -Vector3.forward);
                        // Picks the ballista in view by fraction, with the same thresholds as the
                        // camera. k = 0.4 gives hook 1, whose partner is 2; hook 0 pairs with 3
                        // and hook 2 with 1.
                        int hook = k < 0.2941f ? 0 : k < 0.5882f ? 1 : 2;
                        int other = hook == 0 ? 3 : hook == 1 ? 2 : 1;
                        // Yaw tracks roll: roll/20 + 0.5 maps −10..10° of roll onto −10..10° of
                        // yaw, so a roll of 5 gives 5°. A roll beyond ±10° zeroes the yaw.
                        if (BallistaAt(hook)) BallistaAt(hook).localRotation = Quaternion.Euler(0, Mathf.Lerp(-10f, 10f, Anchor.Zeppelin.RollAngle / 20f + 0.5f) * (Mathf.Abs(Anchor.Zeppelin.RollAngle) > 10f ? 0f : 1f), 0);
                        // Aim point 1 m up and 4 m ahead of the active ballista, seen from the
                        // player's eye.
                        Vector3 eye = player.GetEyePoint(); Vector3 c = BallistaAt(hook).position + Vector3.up + BallistaAt(hook).forward * 4f;
                        // The end rotation faces the puppet body's position flattened to ground
                        // level, measured from the player.
                        Quaternion from = Quaternion.LookRotation(c - eye); Quaternion to = TrailerVec.FlatRotation(new Vector3(AvatarPuppet.Instance.body.transform.position.x, 0f, AvatarPuppet.Instance.body.transform.position.z) - player.transform.position);
                        // Slerp clamps its factor, so 2.45× makes the turn finish once (_boltT −
                        // 0.35)/0.41 reaches about 0.41, at _boltT ≈ 0.52 s. It starts at 0.35 s.
                        ShowPlayer(player, false); player.transform.rotation = Quaternion.Slerp(from, to, 2.45f * Mathf.Clamp01((_boltT - 0.35f) / 0.41f));
                        // Only at normal time scale: for the first 0.35 s the player is parked
                        // 5000 m up and out of frame. The rest state applies after 0.1 s.
                        if (Time.timeScale == 1f) { RestPlayer(player, _boltT > 0.1f); if (_boltT < 0.35f) player.transform.position = Vector3.up * 5000f; }
                        // For the first 0.2 s the bolt is drawn from the partner ballista, then
                        // from the active one.
                        int src = _boltT < 0.2f ? other : hook;
                        // Flight runs from 0 at _boltT = 0.2 s to 1 at 0.61 s.
                        float flight = Mathf.Clamp01((_boltT - 0.2f) / 0.41f);
                        // Every live net view with this projectile prefab name is repositioned
                        // each frame, overriding its own motion.
                        foreach (var z in FindObjectsOfType<ZNetView>()) if (z && z.GetPrefabName() == "XLTRH_gol_gjall_projectile")
                        {
                            // The bolt is lerped between the two mounts at 1.95 m up and pushed 8
                            // m along the active mount's forward. A small lift of
                            // 0.02·sin(π·flight) arcs it, peaking mid-flight. The base offset is
                            // 0.003 m, or 0.006 m less on the frame that crosses 0.2 s.
                            z.transform.position = Vector3.Lerp(BallistaAt(src).position + Vector3.up * 1.95f, BallistaAt(hook).position + Vector3.up * 1.95f, flight) + BallistaAt(hook).forward * 8f
                                + Vector3.up * (0.009f + (_boltT >= 0.2f && _boltT - Time.deltaTime < 0.2f ? -0.006f : -0.003f)) + Vector3.up * (0.02f * Mathf.Sin(flight * Mathf.PI));
                            // Orientation blends the two mounts' forward vectors by the same
                            // flight fraction as the position.
                            z.transform.rotation = Quaternion.LookRotation(Vector3.Lerp(BallistaAt(src).forward, BallistaAt(hook).forward, flight)); } },
                    Camera = (k, e) => { if (k < 0.2941f) { var port = BallistaAt(0); return Jump(1.42f, new Cam { Pos = port.position + Vector3.up * 1.1f - port.right * 0.9f + port.forward * 0.5f,
                            OrbitK = k * 2.2f, Fov = e < 32.55f ? 12.34f : 38.96f, LookAt = port.position + Vector3.up * 1f + port.forward * 9f }); }
                        // Middle third: the camera looks down on the forward ballista from 12 m
                        // left, 10 m back and 4 m above, zooming from 46° to 20° as k rises.
                        if (k < 0.5882f) { var forward = BallistaAt(1); Vector3 c = forward.position + Vector3.up * 1.3f + forward.forward * 2.2f;
                            // The look point sits 6 m below and 4 m ahead of the mount point, so
                            // the view tilts down across the deck.
                            return Jump(1.42f, new Cam { Pos = c + Vector3.up * 4f + new Vector3(-12f, 0, -10f), LookAt = c - Vector3.up * 6f + forward.forward * 4f, Fov = Mathf.Lerp(46f, 20f, k) }); }
                        // Last third: world coordinates, circling (33, −8) at radius 8 and 27 m
                        // up, looking at (30, 3, 0).
                        return Jump(1.42f, new Cam { Pos = new Vector3(33 + 8*Mathf.Sin(k*3f), 27f, -8 + 8*Mathf.Cos(k*3f)), LookAt = new Vector3(30, 3f, 0), Fov = 82f }); } },
                new TShot { Name = "14_sulfur", From = 34.55f, To = 36.55f, Setup = () => SulfurSetup(player),
                    Each = (k, e) => { SailStep(); ShowPlayer(player, true); RestPlayer(player, true); player.transform.rotation = Quaternion.Slerp(player.transform.rotation, Quaternion.LookRotation(TrailerVec.Flat(_ash - player.transform.position)), k); },
                    Camera = (k, e) => new Cam { Pos = AshStrideShot(player, k).Pos + new Vector3(0, Mathf.Lerp(0, 34f, (e - 34.55f) / 1.2f), 0), LookAt = player.transform.position + Vector3.up*1.2f, Fov = 70f } },
                new TShot { Name = "15_coat_bolts", From = 36.55f, To = 38.55f, Setup = () => BoltsSetup(player),
                    Camera = (k, e) => new Cam { Pos = player.transform.position + TrailerVec.Flat(_site + new Vector3(0,1.5f,0.5f) - player.transform.position)*3f + Vector3.up*0.5f, LookAt = _site + new Vector3(0,1.5f,0.5f) + Vector3.up*0.3f, Fov = 35f } },
                new TShot { Name = "16_reveal_loaded", From = 38.55f, To = 40.55f, Setup = () => RevealSetup(player, 3), Each = (k,e) => { Aim(1f - k); if (Time.timeScale == 1f) player.transform.rotation = TrailerVec.FlatRotation(_aimer.transform.forward); },
                    Camera = (k, e) => { var ship = Anchor.Zeppelin; Vector3 c = ship.transform.position + ship.transform.forward * (4f + Mathf.Lerp(0f, -20f, k));
                        // The point slides from 4 m ahead of the ship to 16 m behind it as k goes
                        // 0→1. The camera sits 2 m below and 2.5 m to the left of it in ship axes.
                        return new Cam { Pos = c - ship.transform.up * 2f - ship.transform.right * 2.5f, LookAt = c + ship.transform.forward * 1.8f, OrbitK = 0f }; } },
                new TShot { Name = "17_elder", From = 40.55f, To = 44.55f, Setup = () => ElderSetup(player), Each = (k, e) => { ShowPlayer(player, true); player.transform.rotation = _elder.transform.rotation; _elder.m_animator.SetFloat("forward", 0); AvatarControl.StrideMetres = 0f; },
                    Camera = (k, e) => new Cam { Pos = Vector3.Lerp(player.transform.position, _elder.transform.position, 0.55f) + TrailerVec.Flat(_site - Vector3.Lerp(player.transform.position, _elder.transform.position, 0.5f))*2.6f + Vector3.up*(1.45f + 0.1f*Mathf.Sin(e*1.7f)), LookAt = Vector3.Lerp(player.transform.position, _elder.transform.position, 0.55f) + Vector3.up*1.4f, Fov = 40f } },
                new TShot { Name = "18_fire", From = 44.55f, To = 46.55f, Setup = () => FireSetup(player),
                    Camera = (k, e) => { var latrine = GameObject.Find("latrine(Clone)")?.transform ?? _focus; Vector3 flat = TrailerVec.Flat(latrine.position - player.transform.position);
                        // Falls back to _focus when no latrine object exists. The camera pulls
                        // back 4.5 to 5.3 m behind the player, and the FOV cuts from 68° to 28° at
                        // 45 s.
                        return new Cam { Pos = player.transform.position - flat * (4.5f + k*0.8f) + Vector3.up * 1.55f, LookAt = latrine.position + Vector3.up * 0.75f, Fov = e < 45f ? 68f : 28f }; } },
                new TShot { Name = "19_reveal_harness", From = 46.55f, To = 48.55f,
                    Camera = (k, e) => { if (e < 47.55f) { var ship = Anchor.Zeppelin;
                        // A fixed world point; only the ship's own frame moves the camera in this
                        // half.
                        var c = new Vector3(30f, 0f, 0f);
                        // The camera stands 40 m off the ship's right side, 3 m forward and 1 m
                        // up. The FOV narrows from 50° to 42° halfway through.
                        return new Cam { Pos = ship.transform.position + ship.transform.forward * 3f + ship.transform.up + ship.transform.right * 40f,
                            LookAt = c + Vector3.up * 2f, Fov = k < 0.5f ? 50f : 42f, OrbitK = 0f }; }
                        // Same wobbling pivot as shot 10, so the second half cuts back to that
                        // framing.
                        var church = _site + new Vector3(30f, 5.2f, 0f) + Quaternion.Euler(0, 0.7f*Mathf.Sin(e*0.8f), 0) * new Vector3(0f, 8f, -24f);
                        // SmoothStep eases the absolute height from 33.6 m to 36.2 m over the
                        // shot.
                        return new Cam { Pos = new Vector3(church.x, 33.6f + 2.6f*Mathf.SmoothStep(0, 1, k), church.z), LookAt = church + Vector3.up * 1.5f, OrbitK = 0f }; } },
                new TShot { Name = "20_storm_dark", From = 48.55f, To = 52.5f, Setup = () => StormSetup(player), Each = storm, Camera = stormCam },
                new TShot { Name = "21_reveal", From = 52.5f, To = 53.55f, Each = storm, Camera = stormCam },
                new TShot { Name = "22_below", From = 53.55f, To = 56.55f, Each = storm, Camera = stormCam },
                new TShot { Name = "23_helm", From = 56.55f, To = 57.55f, Setup = () => FlightStormSetup(player), Each = storm, Camera = stormCam },
                new TShot { Name = "24_sweep", From = 57.55f, To = 58.55f, Each = storm, Camera = stormCam },
                new TShot { Name = "25_gammeltroll", From = 58.55f, To = 60.5f, Setup = () => GammelSetup(player),
                    Each = Cues((59f, () => Cue("CUE: dungeon clock")), (59f, () => Cue("CUE: bass"))) + ((k, e) => StormEach(k, e, strikes, power)), Camera = stormCam },
            };
        }

        /// <summary>
        /// Resets the hull stage, picks a bearing with BestBearing, stages the player 90 m out
        /// along it, and spawns one flyover zeppelin.
        /// </summary>
        private System.Collections.IEnumerator MistSeaSetup(Player player)
        {
            if (Anchor.Stage != 0) Anchor.SetStage(0);
            // BestBearing receives the height 38 m above the anchor, two parallel candidate lists
            // and a default of the anchor's yaw plus 210°. Its result drives every later use of
            // _towerBearing.
            _towerBearing = BestBearing(_ => Anchor.transform.position + Vector3.up * 38f, new[] { 118f, 109f, 100f }, new[] { 40f, 42f, 44f }, Anchor.transform.eulerAngles.y + 210f);
            yield return Setup(player, "Mistlands_clear", 0.38f, false, Anchor.transform.position + Bearing(_towerBearing) * 90f);
            var prefab = ZeppelinPrefab.Prefab;
            // Spawned once: the _flyover check stops a rerun of this setup from adding a second
            // hull.
            if (prefab != null && _flyover == null)
            {
                _flyover = UnityEngine.Object.Instantiate(prefab, Anchor.transform.position + Vector3.up * 120f, Quaternion.identity);
                var f = _flyover.GetComponent<ZNetView>().GetZDO();
                // Both ZDO flags are set before anything else touches the spawned hull.
                f.Set("skid_gjall_p", true);
                f.Set("skid_gjall_s", true);
                var rb = _flyover.GetComponent<Rigidbody>();
                // A kinematic body is not moved by physics, so the hull holds its spawn position
                // 120 m up.
                if (rb) rb.isKinematic = true;
            }
            Note($"mist sea from bearing {_towerBearing:F0}°");
        }

        private System.Collections.IEnumerator RidgeSetup(Player player)
        {
            // The flyover from shot 01 is removed here so it never appears in later shots.
            if (_flyover != null) { ZNetScene.instance.Destroy(_flyover); _flyover = null; }
            DressFor(player, "mist");
            // The highest ground 110-150 m out with a clear line of sight up to the hull.
            float hi = float.MinValue;
            // Fallback 120 m out along the tower bearing if no probe has a clear line.
            Vector3 pos = Anchor.transform.position + Bearing(_towerBearing) * 120f;
            // Probes 24 bearings every 15° at 110, 130 and 150 m, 72 points in all.
            for (float az = 0f; az < 360f; az += 15f)
                for (float rad = 110f; rad <= 150f; rad += 20f)
                {
                    var c = Anchor.transform.position + Bearing(az) * rad;
                    float g = ZoneSystem.instance.GetGroundHeight(c);
                    var top = new Vector3(c.x, g + 1.8f, c.z);
                    var toU = Anchor.transform.position + Vector3.up * 30f - top;
                    // The sphere-cast runs from 1.8 m above ground toward a point 30 m above the
                    // anchor and stops 20 m short, so the hull itself does not count as blocking.
                    bool clear = !Physics.SphereCast(top, 0.5f, toU.normalized, out var cast, toU.magnitude - 20f, SolidMask, QueryTriggerInteraction.Ignore);
                    // A strict > keeps the first clear probe on ties. Blocked probes never win,
                    // however high.
                    if (clear && g > hi) { hi = g; pos = new Vector3(c.x, g, c.z); }
                }
            yield return Setup(player, "Mistlands_clear", 0.44f, true, pos);
            // Faces the player along the ground toward the anchor; shot 02's camera and later
            // setups reuse _walkDir.
            _walkDir = TrailerVec.Flat(Anchor.transform.position - player.transform.position);
            player.transform.rotation = Quaternion.LookRotation(_walkDir);
            Look(player, Anchor.transform.position + Vector3.up * 30f);
            // Shot 02's camera follows _focus, so it must be set before that shot starts.
            _focus = player.transform;
        }

        private System.Collections.IEnumerator StairSetup(Player player)
        {
            WalkDir = null;
            SetEnv("Mistlands_clear", 0.47f);
            var turret = TowerPrefab.TurretCentre;
            // The landing is 1.2 m from the turret centre, turned 45° against the spiral's sign
            // and 0.8 m up. Shot 03's camera uses the same turn at 4 m, so it sees the landing.
            Vector3 landing = Anchor.World(turret + Quaternion.Euler(0f, -Mathf.Sign(TowerPrefab.SpiralDelta) * 45f, 0f) * TowerPrefab.QuadrantDir(0).normalized * 1.2f + Vector3.up * 0.8f);
            yield return Tp(player, landing, false);
        }

        private void Climb(Player player)
        {
            Vector3 stair = Anchor.World(TowerPrefab.TurretCentre);
            Vector3 rel = player.transform.position - stair; rel.y = 0f;
            Vector3 toTurret = TrailerVec.Flat(rel);
            // This holds a 1.2 m circle. The 90° turn gives the tangent, and the radial term
            // pushes outward when closer than 1.2 m and inward when farther. At 1.5 m, (1.2−1.5)·3
            // = −0.9 leans the step back toward the centre.
            Vector3 around = TrailerVec.Flat(Quaternion.Euler(0f, Mathf.Sign(TowerPrefab.SpiralDelta) * 90f, 0f) * toTurret + toTurret * Mathf.Clamp((1.2f - rel.magnitude) * 3f, -1f, 1f));
            // Assigning WalkDir each frame keeps the walk on the circle as the player moves.
            WalkDir = around;
            Look(player, player.GetEyePoint() + around);
        }

        private System.Collections.IEnumerator EmptyDeckSetup(Player player)
        {
            WalkDir = null;
            yield return MeetSetup(player);
            SetEnv("Mistlands_clear", 0.48f);
        }

        private System.Collections.IEnumerator RuinSetup(Player player)
        {
            ClearExtras();
            WalkDir = null;
            Vector3 from = _site;
            // Finds the location nearest _site whose prefab name contains any listed substring,
            // ignoring case.
            var loc = ZoneSystem.instance.GetLocationList()
                .Where(l => l.m_location != null && l.m_location.m_prefabName != null
                    && new[] { "GuardTower", "Lighthouse", "Harbour", "Excavation", "Viaduct", "DvergrBossEntrance" }
                        .Any(n => l.m_location.m_prefabName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(l => Vector3.Distance(l.m_position, from)).FirstOrDefault();
            // With no match, the default element has a null m_location, so the target becomes 200
            // m along x from _site.
            Vector3 target = loc.m_location != null ? loc.m_position : _site + new Vector3(200f, 0, 0);
            Note($"ruin: {(loc.m_location != null ? loc.m_location.m_prefabName : "none")} at {target}");
            // Drops in 40 m above and 10 m off the target, then waits 4 s before walking.
            yield return Tp(player, target + new Vector3(10f, 40f, 0f), true);
            yield return new WaitForSeconds(4f);
            yield return WalkTowards(player, target, 0f, 14f, "Mistlands_clear", 0.5f);
            WalkDir = null;
            Transform chest = null;
            // The chest goes 1.3 m ahead at ground height, turned to face back toward the player.
            Vector3 drop = player.transform.position + _walkDir * 1.3f;
            drop.y = ZoneSystem.instance.GetGroundHeight(drop);
            // Tries candidates in order; the first prefab that spawns wins and ends the loop.
            foreach (var cand in new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "TreasureChest_dvergr_loose_stone", "piece_chest_blackmetal" })
            {
                var c = Spawn(cand, drop, Quaternion.LookRotation(-_walkDir));
                if (c == null) continue;
                chest = c.transform;
                Note("chest: " + cand);
                break;
            }
            _focus = chest;
            // With no chest, _focus stays null; shot 08's camera and HooksSetup both check for
            // null.
            if (chest == null) yield break;
            player.transform.rotation = Quaternion.LookRotation(_walkDir);
            Look(player, chest.position);
            ShowPlayer(player, true);
            DressFor(player, "mist");
            player.SetGhostMode(false);
            CrouchHold = true;
        }

        private void SpawnSeekers(Player player)
        {
            Vector3 toward = _walkDir;
            var side = Vector3.Cross(Vector3.up, toward);
            // Offsets are relative to the walk direction, with side pointing right. Two seekers
            // land 4 m back and 2 m right, and 3 m back and 3 m left; the brute lands 7 m straight
            // behind.
            foreach (var (name, offset) in new (string, Vector3)[] { ("Seeker", -toward * 4f + side * 2f), ("Seeker", -toward * 3f - side * 3f), ("SeekerBrute", -toward * 7f) })
                Spawn(name, player.transform.position + offset, null, true);
        }

        private System.Collections.IEnumerator HooksSetup(Player player)
        {
            // Only living extras are destroyed, but the list is cleared either way.
            foreach (var c in _extras) if (c != null && !c.IsDead()) ZNetScene.instance.Destroy(c.gameObject);
            _extras.Clear();
            BlockHold = false;
            if (_focus != null)
            {
                // Places the player 1.1 m from the focus on the player's own side, 0.2 m above the
                // ground.
                Vector3 pose = _focus.position + TrailerVec.Flat(player.transform.position - _focus.position) * 1.1f;
                pose.y = ZoneSystem.instance.GetGroundHeight(pose) + 0.2f;
                yield return Tp(player, pose, false);
                player.transform.rotation = Quaternion.LookRotation(TrailerVec.Flat(_focus.position - player.transform.position));
            }
            CrouchHold = true;
        }

        private System.Collections.IEnumerator PlatesSetup(Player player)
        {
            CrouchHold = false;
            ClearExtras();
            yield return Tp(player, _site + new Vector3(0f, 5f, -40f), true);
            // Waits up to 60 s for the anchor to finish building before any stage change.
            yield return WaitFor(() => Anchor != null && Anchor.Built, 60f);
            if (Anchor.Stage != 0) Anchor.SetStage(0);
            yield return MeetSetup(player);
            TurnIvaldi(player, 1f);
            SetEnv("Mistlands_clear", 0.5f);
            var craftsman = Ivaldi();
            if (craftsman != null)
            {
                var pile = Vector3.Lerp(craftsman.transform.position, player.transform.position, 0.35f) + Vector3.up * 1.2f;
                // Six plates in two rows of three, 0.25 m apart, each 0.15 m higher and turned 40°
                // more. For k = 4, x = 0, y = 0.6 and z = 0.25.
                for (int k = 0; k < 6; k++)
                    Spawn("CeramicPlate", pile + new Vector3((k % 3 - 1) * 0.25f, k * 0.15f, (k / 3) * 0.25f), Quaternion.Euler(0f, k * 40f, 0f));
            }
        }

        private System.Collections.IEnumerator RevealSetup(Player player, int stage)
        {
            // Called with stage 1 for shot 10 and stage 3 for shot 16.
            if (Anchor.Stage != stage) Anchor.SetStage(stage);
            // Waits up to 15 s for the zeppelin, then 1.5 s more before staging the player.
            yield return WaitFor(() => Anchor.Zeppelin != null, 15f);
            yield return new WaitForSeconds(1.5f);
            Vector3 perch = Anchor.World(new Vector3(-6.5f, 40.8f, -14f));
            yield return Tp(player, perch, false);
            var ship = Anchor.Zeppelin;
            if (ship) player.transform.rotation = Quaternion.LookRotation(TrailerVec.Flat(ship.transform.position - player.transform.position));
            if (ship) Look(player, ship.transform.position + Vector3.up * 4f);
            // Stage 3 sets the later environment value of 0.60 instead of 0.52.
            SetEnv("Mistlands_clear", stage == 3 ? 0.60f : 0.52f);
            ShowPlayer(player, true);
            // One shared aim for every ballista of the ship.
            if (stage == 3 && ship != null && _aimer == null)
            {
                _aimer = new GameObject("TrailerAim");
                // Created once. Every mount, inactive ones included, reads the same aimer
                // transform, so moving it in Aim turns all ballistae together.
                foreach (var m in ship.GetComponentsInChildren<BallistaMount>(true)) m.Override = _aimer.transform;
            }
        }
        private void Aim(float k)
        {
            var zep = Anchor.Zeppelin;
            if (zep == null || _aimer == null) return;
            // k = 0 places the target 40 m above and 5 m ahead of the ship, and k = 1 places it 40
            // m to the ship's left and 6 m up. Shot 16 passes 1 − k, so the aim swings from the
            // left side to overhead.
            _aimer.transform.position = zep.transform.position + Vector3.Lerp(Vector3.up * 40f + zep.transform.forward * 5f, -zep.transform.right * 40f + Vector3.up * 6f, k);
        }
        private Transform BallistaAt(int i)
        {
            var z = Anchor != null ? Anchor.Zeppelin : null;
            // Returns null when there is no anchor or zeppelin, or no child with that name.
            return z ? z.transform.Find(ZeppelinPrefab.BallistaNames[i]) : null;
        }

        private System.Collections.IEnumerator SailSetup(Player player)
        {
            ClearExtras();
            DressFor(player, "ash");
            var loc = ZoneSystem.instance.GetLocationList()
                .Where(l => l.m_location != null && l.m_location.m_prefabName != null && l.m_location.m_prefabName.IndexOf("Charred", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(l => Vector3.Distance(l.m_position, _site)).FirstOrDefault();
            // With no charred location found, the fallback is (0, 0, −9000).
            _ash = loc.m_location != null ? loc.m_position : new Vector3(0, 0, -9000);
            // Points from _ash toward the world origin along the ground.
            var outward = TrailerVec.Flat(-_ash);
            var ws = WorldGenerator.instance;
            // Default start 600 m out, used if no probe below finds deep water.
            _seaStart = _ash + outward * 600f;
            // The first span out from the charred location that is deep water.
            for (var span = 200f; span < 2500f; span += 50f)
            {
                var probe = _ash + outward * span;
                // Stops at the first probe, from 200 m up to 2450 m in 50 m steps, whose terrain
                // is more than 8 m below water level.
                if (ws.GetHeight(probe.x, probe.z) < ZoneSystem.instance.m_waterLevel - 8f) { _seaStart = probe; break; }
            }
            // The start is set to water level, and _seaDir points from it back toward _ash.
            _seaStart.y = ZoneSystem.instance.m_waterLevel; _seaDir = TrailerVec.Flat(_ash - _seaStart);
            yield return Tp(player, _seaStart + Vector3.up * 30f, true);
            yield return new WaitForSeconds(4f);
            // Falls back to the second prefab when the first is not registered.
            var prefab = ZNetScene.instance.GetPrefab("VikingShip") ?? ZNetScene.instance.GetPrefab("Karve");
            // Spawned once; a rerun keeps the existing ship.
            if (prefab != null && (_sea == null)) _sea = UnityEngine.Object.Instantiate(prefab, _seaStart, Quaternion.LookRotation(_seaDir));
            yield return new WaitForSeconds(2f);
            // Boards the player 2 m up and 2 m forward on the ship once it has settled for 2 s.
            if (_sea != null) yield return Tp(player, _sea.transform.position + Vector3.up * 2f + _seaDir * 2f, false);
            player.transform.rotation = Quaternion.LookRotation(_seaDir);
            SetEnv("Ashlands_SeaStorm", 0.72f);
            ShowPlayer(player, true);
            Note($"sailing from {_seaStart} towards {_ash}");
        }
        private void SailStep()
        {
            if (_sea == null) return;
            // Ownership is claimed before the velocity is written, each step.
            var z = _sea.GetComponent<ZNetView>(); if (z != null && z.IsValid()) z.ClaimOwnership();
            // Sets horizontal speed to 7 m/s along _seaDir and keeps the vertical component, so
            // the ship's vertical motion is left to physics.
            var rb = _sea.GetComponent<Rigidbody>(); if (rb != null) { var v = rb.linearVelocity; var d = _seaDir * 7f; rb.linearVelocity = new Vector3(d.x, v.y, d.z); }
        }
        private System.Collections.IEnumerator AshStrideSetup(Player player)
        {
            // The ship is destroyed before the ash walk so it does not appear in later shots.
            if (_sea != null) { ZNetScene.instance.Destroy(_sea); _sea = null; }
            DressFor(player, "ash");
            yield return PlaceWalkSetup(player, "Ashlands",
                new[] { "CharredStone", "Charred" }, Heightmap.Biome.AshLands, "Ashlands_ashrain", 0.5f);
        }

        /// <summary>
        /// Builds hull stage 2, points the craftsman at ballista 2 and stacks four sulfur stones
        /// between them.
        /// </summary>
        private System.Collections.IEnumerator BoltsSetup(Player player)
        {
            ClearExtras();
            DressFor(player, "mist");
            yield return Tp(player, _site + new Vector3(0f, 5f, -40f), true);
            yield return WaitFor(() => Anchor != null && Anchor.Built, 60f);
            // Stage 2 is set only after the 60 s build wait, then up to 15 s is allowed for the
            // zeppelin.
            if (Anchor.Stage != 2) Anchor.SetStage(2);
            yield return WaitFor(() => Anchor.Zeppelin != null, 15f);
            yield return new WaitForSeconds(1f);
            SetEnv("Mistlands_clear", 0.58f);
            ShowPlayer(player, false);
            yield return Tp(player, Anchor.World(new Vector3(-6f, 40.8f, 10f)), false);
            var mount = BallistaAt(2);
            // _focus becomes the third ballista mount and stays null if that child is missing.
            _focus = mount;
            var craftsman = Ivaldi();
            if (craftsman != null && mount != null)
            {
                var ownerZ = craftsman.GetComponent<ZNetView>();
                // Ownership is claimed before the craftsman is rotated.
                if (ownerZ != null && ownerZ.IsValid()) ownerZ.ClaimOwnership();
                var at = TrailerVec.Flat(mount.position - craftsman.transform.position);
                craftsman.transform.rotation = Quaternion.LookRotation(at);
                // Stones sit 0.8 m toward the mount, starting 1 m up and 0.2 m apart, so the top
                // one is at 1.6 m.
                for (int k = 0; k < 4; k++) Spawn("SulfurStone", craftsman.transform.position + at * 0.8f + Vector3.up * (1f + k * 0.2f));
            }
        }
    }
}
