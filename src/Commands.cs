/*
 * Registers the mod's console commands the first time the game's terminal initialises, via a
 * Harmony postfix, and widens the cheat check for server admins through a second postfix. Each
 * command is a lambda that reads its arguments, finds its target (the local player, the nearest
 * zeppelin within 200 m, or the nearest tower within 150 or 300 m) and writes its reply to the
 * same console. Changes go out through the zeppelin's ZDO keys, config entries, a world global
 * key, or calls into the flight, tower, blueprint, waymark and bomb classes. Shared static state
 * is small: the hold toggle and its anchor point, and one light object reused by every lightning
 * coroutine, which runs on SkidWorld.Instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Skidbladnir
{
    /// <summary>
    /// Dev cheats: conjure a zeppelin (both gjall harnessed, so it flies at once), pick which gjall it has harnessed,
    /// retune the ballistae and the gjall live, list the tower sites, move the quest on and rework the tower.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Postfix on Terminal.InitTerminal; every command below is created with new and the result
        /// is dropped, so creating a command is itself what makes it known to the console.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// Static and never cleared, so if InitTerminal runs again in the same session the
            /// commands are not built a second time.
            /// </summary>
            private static bool _done;
            private static void Postfix()
            {
                if (_done) return;
                _done = true;

                // Spawns in mid-air rather than on the ground, which only works because both
                // harness flags are set right after, so the ship is flight-ready from its first
                // frame.
                new Terminal.ConsoleCommand("skid_spawn", "- (cheat) spawn a flight-ready zeppelin in the air in front of you, both gjall harnessed", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    // Null-checked because ZNetScene.instance can be absent (no world loaded), and
                    // GetPrefab gives null if the prefab failed to register.
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skidbladnir") : null;
                    if (player == null || prefab == null) { args.Context.AddString("Zeppelin prefab missing (see the BepInEx log)."); return; }
                    // Height is dropped before normalising so looking up or down doesn't tilt the
                    // spawn point or the ship's heading.
                    var heading = player.transform.forward; heading.y = 0f; heading.Normalize();
                    // Worked numbers: the ship appears 25 m ahead on the level and 8 m above the
                    // player's feet, facing the way the player faces.
                    var pos = player.transform.position + heading * 25f + Vector3.up * 8f;
                    var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(heading));
                    // Assumes the prefab carries a ZNetView; the two bools are the per-ship port
                    // and starboard harness flags that skid_gjall also writes.
                    var zdo = go.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("skid_gjall_p", true);
                    zdo.Set("skid_gjall_s", true);
                    args.Context.AddString("Skidbladnir is aloft. Climb aboard, take the helm: W/S speed, A/D steer, Jump/Crouch climb and descend.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_gjall", "<port|starboard|both|none> - (cheat) set which gjall the nearest zeppelin has harnessed", (Terminal.ConsoleEventArgs args) =>
                {
                    var zep = Nearest();
                    if (zep == null) { args.Context.AddString("No zeppelin nearby."); return; }
                    // The word is lowercased and a missing argument means "both". Any other word,
                    // "none" or a typo alike, matches neither test below, so both flags go false,
                    // and the reply echoes the word as typed.
                    var a = args.Length > 1 ? args[1].ToLowerInvariant() : "both";
                    var zdo = zep.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("skid_gjall_p", a == "port"  || a == "both");
                    zdo.Set("skid_gjall_s", a == "starboard" || a == "both");
                    args.Context.AddString("Harnessed: " + a + ". It flies only with both.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tune",
                    "[outboard|along|rail|side|height|forward|scale|tilt|bow|stern] [value] - (cheat) move the ballistas/gjall on every zeppelin live (saved to the config); no arguments prints the current values",
                    (Terminal.ConsoleEventArgs args) => {
                        // Only a setting name plus a value that parses as an invariant-culture
                        // float changes anything; "1.5" parses in every locale. With no arguments,
                        // or a value that doesn't parse, nothing is set and the command just
                        // prints the current layout.
                        if (args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        {
                            switch (args[1].ToLowerInvariant())
                            {
                                case "outboard": SkidbladnirPlugin.BallistaOutboard.Value = v; break;
                                case "along":    SkidbladnirPlugin.BallistaAlong.Value    = v; break;
                                case "rail":     SkidbladnirPlugin.BallistaRail.Value     = v; break;
                                case "side":     SkidbladnirPlugin.GjallSide.Value        = v; break;
                                case "height":   SkidbladnirPlugin.GjallHeight.Value      = v; break;
                                case "forward":  SkidbladnirPlugin.GjallForward.Value     = v; break;
                                case "scale":    SkidbladnirPlugin.GjallScale.Value       = v; break;
                                case "tilt":     SkidbladnirPlugin.GjallTilt.Value        = v; break;
                                case "bow":      SkidbladnirPlugin.RigBow.Value           = v; break;
                                case "stern":    SkidbladnirPlugin.RigStern.Value         = v; break;
                                // An unknown name returns here, before the layout is reapplied or
                                // printed.
                                default: args.Context.AddString("Unknown setting."); return;
                            }
                            // The prefab template is updated first so zeppelins spawned from now
                            // on carry the new layout, then every live instance is updated in
                            // place.
                            if (ZeppelinPrefab.Prefab != null) ZeppelinPrefab.ApplyLayout(ZeppelinPrefab.Prefab.transform);
                            foreach (var z in ZeppelinFlight.Instances) ZeppelinPrefab.ApplyLayout(z.transform);
                        }
                        // Printed to the console and also written to the log, so tuned values can
                        // be copied out afterwards.
                        args.Context.AddString(ZeppelinPrefab.LayoutText);
                        SkidbladnirPlugin.Log.LogInfo("Layout: " + ZeppelinPrefab.LayoutText);
                    }, isCheat: true);

                new Terminal.ConsoleCommand("skid_sites", "- (cheat, host) list the tower sites and where the tower stands", (Terminal.ConsoleEventArgs args) =>
                {
                    // Site data exists only on the host after load, so clients get the explanation
                    // instead of a report.
                    args.Context.AddString(SkidWorld.SitesReady ? SkidWorld.SiteReport : "Sites are only known to the host, once the world has loaded.");
                    args.Context.AddString(SkidWorld.Tower != null
                        ? $"Tower at {SkidWorld.Tower.GetPosition()} (site {SkidWorld.Tower.GetInt("skid_site", 0)})"
                        : "No tower raised yet.");
                    // A negative LockedSite means no waymark has been read yet; otherwise the
                    // tower is pinned to that one site.
                    if (SkidWorld.LockedSite >= 0) args.Context.AddString($"A waymark was read: the tower rises only at site {SkidWorld.LockedSite}.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tp", "[site number] - (cheat) teleport to the tower, or near a site (host only)", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return;
                    Vector3 target;
                    // The site number must parse and be a valid index; otherwise the fallbacks are
                    // the tower, then site 0. Worked: the (60, 5, 60) offset lands about 85 m
                    // diagonally from the site's stored point and 5 m above it, while the tower
                    // offset is 14 m towards -z and 2 m up.
                    if (args.Length > 1 && int.TryParse(args[1], out var s) && s >= 0 && s < SkidWorld.Sites.Count)
                        target = SkidWorld.Sites[s] + new Vector3(60f, 5f, 60f);
                    else if (SkidWorld.Tower != null)
                        target = SkidWorld.Tower.GetPosition() + new Vector3(0f, 2f, -14f);
                    else if (SkidWorld.Sites.Count > 0)
                        target = SkidWorld.Sites[0] + new Vector3(60f, 5f, 60f);
                    else { args.Context.AddString("No sites known (host only)."); return; }
                    // distantTeleport is set because the target can be far off and in unloaded
                    // zones.
                    player.TeleportTo(target, player.transform.rotation, distantTeleport: true);
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tower", "- the quest's state at the nearest tower", (Terminal.ConsoleEventArgs args) =>
                {
                    // Uses a 300 m radius, wider than the 150 m the tower-editing commands use
                    // through NearestTower.
                    var anchor = Player.m_localPlayer != null ? TowerAnchor.Nearest(Player.m_localPlayer.transform.position, 300f) : null;
                    args.Context.AddString(anchor == null ? "No tower nearby." : $"Stage {anchor.Stage}: {anchor.StageText}. Elder gjall nearby: {anchor.EldersNearby()}.");
                    // Lists every delivery the quest asks for, read live from Items and
                    // TowerAnchor, so the text follows whatever those hold.
                    args.Context.AddString("Ivaldi wants, in order: " + string.Join(", ", Items.Hull.Select(n => $"{n.Amount} {Loc.L(n.Name)}"))
                                           + $"; {TowerAnchor.HooksNeeded} {Loc.L(Items.QuestHookName)} ({Items.QuestHookPrefab}); toxin: "
                                           + string.Join(", ", Items.Toxin.Select(n => $"{n.Amount} {Loc.L(n.Name)} ({n.Item.name})")) + ". Give with the hotbar key while looking at him.");
                    // With no tower nearby the quest is reported as not done; recipe unlock is a
                    // world flag and is shown either way.
                    args.Context.AddString($"Quest complete: {anchor != null && anchor.Done}. Ship recipe unlocked for this world: {TowerAnchor.RecipeUnlocked} ("
                        + string.Join(", ", Items.RecipeCost.Select(n => $"{n.Amount} {Loc.L(n.Name)}")) + $", station {SkidbladnirPlugin.RecipeStation.Value}).");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_recipe_unlock", "[off] - (cheat) unlock the Skidbladnir hammer recipe for this world (as when the first ship "
                                                                + "flies); 'off' locks it again", (Terminal.ConsoleEventArgs args) =>
                {
                    // Only "off", in any case, locks; any other argument or none unlocks by
                    // setting the world's global key.
                    var off = args.Length > 1 && args[1].ToLowerInvariant() == "off";
                    if (off) ZoneSystem.instance.RemoveGlobalKey("skid_zeppelin_recipe");
                    else     ZoneSystem.instance.SetGlobalKey("skid_zeppelin_recipe");
                    args.Context.AddString(off ? "Ship recipe locked."
                                               : "Ship recipe unlocked: hammer, Misc tab, with a black forge in range.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_waymark", "- (cheat) a dvergr waymark appears 5 m in front of you, facing you", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null || Waymark.Prefab == null) return;
                    var h = player.transform.forward; h.y = 0f; h.Normalize();
                    var pos = player.transform.position + h * 5f;
                    // The waymark is dropped to terrain height at the spot 5 m ahead, not left at
                    // the player's foot height, and faces back towards the player.
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    UnityEngine.Object.Instantiate(Waymark.Prefab, pos, Quaternion.LookRotation(-h));
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_waymark_layout", "- (cheat) every dvergr guard tower variant in a row in front of you, to design where the waymark goes in each (use a spare world)", (Terminal.ConsoleEventArgs args) =>
                {
                    // All the work and the reply text come from Waymark.SpawnLayout; this only
                    // checks there is a local player.
                    if (Player.m_localPlayer != null) args.Context.AddString(Waymark.SpawnLayout(Player.m_localPlayer));
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_waymark_save", "- (cheat) save where the waymarks stand in the towers from skid_waymark_layout", (Terminal.ConsoleEventArgs args) =>
                {
                    // Saves the positions from the layout that skid_waymark_layout placed; the
                    // reply is whatever SaveLayout reports.
                    args.Context.AddString(Waymark.SaveLayout());
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_elder", "- (cheat) an elder gjall appears 40 m in front of you", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    // Same prefab lookup and null guard as skid_spawn; with no player or no prefab
                    // it returns silently.
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skidbladnir_ElderGjall") : null;
                    if (player == null || prefab == null) return;
                    var h = player.transform.forward; h.y = 0f; h.Normalize();
                    // Worked: 40 m ahead on the level and 15 m above the player, turned to face
                    // the player.
                    UnityEngine.Object.Instantiate(prefab, player.transform.position + h * 40f + Vector3.up * 15f, Quaternion.LookRotation(-h));
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_gjall_here", "[hold] - (cheat) an elder gjall where you're looking (or 30 m ahead); 'hold' keeps it hanging still for a shot", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skidbladnir_ElderGjall") : null;
                    if (player == null || prefab == null) return;
                    // Falls back to the player's own transform when there is no game camera.
                    var cam = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
                    // A hit within 200 m pulls the spawn 6 m back along the ray towards the camera
                    // and 4 m up, off the surface. Worked: a cliff hit 50 m away gives a point 44
                    // m along the ray, 4 m higher. With no hit it is 30 m straight ahead of the
                    // camera.
                    var pos = Physics.Raycast(cam.position, cam.forward, out var hit, 200f)
                        ? hit.point - cam.forward * 6f + Vector3.up * 4f
                        : cam.position + cam.forward * 30f;
                    // Faces back towards the camera, with the look direction flattened so the
                    // creature stays level.
                    var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-TrailerVec.Flat(cam.forward)));
                    // "hold" switches off every AI component and makes the rigidbody kinematic, so
                    // neither its behaviour nor physics moves it afterwards.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "hold")
                    {
                        // hang where it was put
                        foreach (var b in go.GetComponents<BaseAI>()) b.enabled = false;
                        var rb = go.GetComponent<Rigidbody>();
                        if (rb != null) rb.isKinematic = true;
                    }
                    args.Context.AddString($"Elder gjall at {pos:F0}" + (args.Length > 1 ? ", holding still" : ""));
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_lightning", "[strikes] [power] - (cheat) lightning flashes over you now (default 1 strike, power 6): "
                                                              + "time it with the music", (Terminal.ConsoleEventArgs args) =>
                {
                    // Strikes are clamped to 1–6, so "skid_lightning 10" gives 6; a missing or bad
                    // number gives 1. Power is not clamped and defaults to 6.
                    int n = args.Length > 1 && int.TryParse(args[1], out var p) ? Mathf.Clamp(p, 1, 6) : 1;
                    float power = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var q) ? q : 6f;
                    // The coroutine needs a MonoBehaviour to run on; with no SkidWorld instance
                    // nothing happens and nothing is printed.
                    if (SkidWorld.Instance != null) SkidWorld.Instance.StartCoroutine(Lightning(n, power));
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_bomb", "- (cheat) the nearest zeppelin's gjall drop their ticks now, both sides (as 'Reapply toxin')", (Terminal.ConsoleEventArgs args) =>
                {
                    var zep = Nearest();
                    var bomb = zep != null ? zep.GetComponent<ZeppelinBombing>() : null;
                    if (bomb == null) { args.Context.AddString("No zeppelin nearby."); return; }
                    // Sides 0 and 1 are requested one after the other, both credited to the local
                    // player; the reply counts as success if either side dropped.
                    var a = bomb.Request(0, Player.m_localPlayer);
                    var b = bomb.Request(1, Player.m_localPlayer);
                    args.Context.AddString(a || b ? "Bombs away." : "Not now (no gjall harnessed, or still on cooldown).");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_hold", "- (cheat) every creature within 60 m stops where it is, and falling toxin ticks freeze in mid-air (for framing a shot); again to let them go", (Terminal.ConsoleEventArgs args) =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return;
                    // Each call flips the toggle. The anchor point is updated only when taking
                    // hold, so a release frees what lies near where the hold was made.
                    _held = !_held;
                    if (_held) _heldAt = player.transform.position;
                    int creatures = 0;
                    foreach (var c in Character.GetAllCharacters())
                    {
                        // Players are skipped; 60 m is measured from the stored anchor. Worked:
                        // hold at A, walk 100 m off, release, and creatures within 60 m of A are
                        // freed, not those near you.
                        if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, _heldAt) > 60f) continue;
                        foreach (var ai in c.GetComponents<BaseAI>()) ai.enabled = !_held;
                        // The count covers every non-player in range on both hold and release,
                        // whatever state its AI was in.
                        creatures++;
                    }
                    // The falling ticks are frozen or freed separately by TickBomb, which returns
                    // how many it touched.
                    int ticks = TickBomb.SetHeld(_held);
                    args.Context.AddString((_held ? "Holding " : "Released ") + creatures + " creatures and " + ticks + " falling ticks.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_stage", "<0-5> - (cheat) put the nearest tower's quest at a stage: 0 nothing (no ship), 1 hull built, 2 hooks fitted, 3 armed, 4 one gjall, 5 flying", (Terminal.ConsoleEventArgs args) =>
                {
                    // Accepts only integers 0 to 5; anything else prints usage and changes
                    // nothing.
                    if (args.Length < 2 || !int.TryParse(args[1], out var stage) || stage < 0 || stage > 5)
                    { args.Context.AddString("Usage: skid_stage <0-5>"); return; }
                    SetStage(args, stage);
                }, isCheat: true);

                // Shorthand for stage 0 through the same SetStage path.
                new Terminal.ConsoleCommand("skid_reset", "- (cheat) reset the nearest tower's quest to the start (skid_stage 0: no ship, nothing delivered)", (Terminal.ConsoleEventArgs args) =>
                    SetStage(args, 0), isCheat: true);

                new Terminal.ConsoleCommand("skid_tower_unlock", "- (cheat) turn the nearest tower's stonework into real pieces you can remove and add to with the hammer", (Terminal.ConsoleEventArgs args) =>
                {
                    // NearestTower already printed the reason if nothing was found, so a null just
                    // ends the command.
                    var anchor = NearestTower(args);
                    if (anchor == null) return;
                    // The ZDO flag stops a second unlock from laying another editable copy over
                    // the first.
                    if (anchor.Zdo.GetBool("skid_unlocked", false)) { args.Context.AddString("Already unlocked (skid_tower_clearbuild undoes it)."); return; }
                    // Unlock returns how many editable pieces it created; they are then changed
                    // with the hammer and stored by skid_tower_save.
                    int n = Blueprint.Unlock(anchor, Player.m_localPlayer);
                    args.Context.AddString($"Unlocked: {n} editable pieces. Build away, then skid_tower_save.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tower_align", "[all] - (cheat) turn the nearest tower square to the world (nearest 90°) so hammer-built pieces line up; "
                                                              + "'all' turns your own pieces around it too", (Terminal.ConsoleEventArgs args) =>
                {
                    var anchor = NearestTower(args);
                    if (anchor == null) return;
                    // A tower already square to the world is left alone and only its current yaw
                    // is reported.
                    if (anchor.Square) { args.Context.AddString($"Already square (yaw {anchor.transform.eulerAngles.y:F0})."); return; }
                    // "all" (any case) also turns the player's own pieces near the tower; without
                    // it only the tower and what Align moves with it turn.
                    var r = anchor.Align(all: args.Length > 1 && args[1].ToLowerInvariant() == "all");
                    var msg = $"Tower turned from {r.OldYaw:F1}° to {r.NewYaw:F0}°: zeppelin {r.Zeppelin}, Ivaldi {r.Ivaldi}, editable tower pieces {r.TowerPieces}, your pieces {r.BuiltPieces}.";
                    args.Context.AddString(msg);
                    SkidbladnirPlugin.Log.LogInfo(msg);
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tower_reseat", "- (cheat) seat the nearest tower in the ground again: level the ground to its floor and clear "
                                                               + "rocks, trees and roots off its footprint (moves the tower only if it's still locked and nothing of yours "
                                                               + "is built on it)", (Terminal.ConsoleEventArgs args) =>
                {
                    var anchor = NearestTower(args);
                    if (anchor == null) return;
                    // Reseat decides by itself whether the tower may move and returns the text
                    // shown here and logged.
                    var msg = anchor.Reseat();
                    args.Context.AddString(msg);
                    SkidbladnirPlugin.Log.LogInfo(msg);
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tower_save", "- (cheat) save every player-built piece on and around the nearest tower as the tower's blueprint", (Terminal.ConsoleEventArgs args) =>
                {
                    var anchor = NearestTower(args);
                    if (anchor == null) return;
                    // Save returns the number of player-built pieces it stored as the blueprint.
                    int n = Blueprint.Save(anchor);
                    args.Context.AddString($"Saved {n} pieces. Set [Tower] UseGeneratedTower = false and restart; then skid_tower_clearbuild removes the editable copies.");
                }, isCheat: true);

                new Terminal.ConsoleCommand("skid_tower_clearbuild", "- (cheat) remove the player-built pieces on and around the nearest tower (the ones skid_tower_save saves)", (Terminal.ConsoleEventArgs args) =>
                {
                    var anchor = NearestTower(args);
                    if (anchor == null) return;
                    // Clear returns how many pieces it removed; the count goes straight into the
                    // reply.
                    args.Context.AddString($"Removed {Blueprint.Clear(anchor)} pieces.");
                }, isCheat: true);

                // Like skid_tower, registered without the cheat flag, so it works with cheats off.
                new Terminal.ConsoleCommand("skid_info", "- altitude, speed and wind effect of the nearest zeppelin", (Terminal.ConsoleEventArgs args) =>
                {
                    var zep = Nearest();
                    if (zep == null) { args.Context.AddString("No zeppelin nearby."); return; }
                    var rb = zep.GetComponent<Rigidbody>();
                    var pos = zep.transform.position;
                    // Ground height is sampled at the ship's horizontal position, so "above
                    // ground" is measured straight down.
                    float ground = ZoneSystem.instance.GetGroundHeight(pos);
                    // Sea altitude subtracts the world's water level; speed is the magnitude of
                    // the rigidbody's velocity in m/s.
                    args.Context.AddString($"Altitude {pos.y - ZoneSystem.instance.m_waterLevel:F0} m above sea, {pos.y - ground:F0} m above ground; "
                                         + $"speed {rb.linearVelocity.magnitude:F1} m/s, setting {zep.Ship.GetSpeedSetting()}, operational {zep.Operational}.");
                });
            }
        }

        /// <summary>[Dev] AdminCheatsOnServers: the server's admins may cheat in their own game, as the host may.</summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.IsCheatsEnabled))]
        private static class AdminCheatsPatch
        {
            /// <summary>
            /// Only ORs into the game's answer, so it can switch cheats on but never off. It needs
            /// the AdminCheats setting, the terminal's cheat toggle already on, a live ZNet, and
            /// the local player being admin or host.
            /// </summary>
            private static void Postfix(ref bool __result) => __result |= SkidbladnirPlugin.AdminCheats.Value && Terminal.m_cheat
                                                                          && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        /// <summary>The player's cheat-toggled hold: freezes the AI of anything near and the ticks mid-flight.</summary>
        private static bool _held;
        /// <summary>Where the hold was put: letting go frees what was held there, wherever the player stands then.</summary>
        private static Vector3 _heldAt;

        /// <summary>
        /// Shared by skid_stage and skid_reset; searches 300 m, and a tower with no ZDO counts as
        /// none.
        /// </summary>
        private static void SetStage(Terminal.ConsoleEventArgs args, int s)
        {
            var anchor = Player.m_localPlayer != null ? TowerAnchor.Nearest(Player.m_localPlayer.transform.position, 300f) : null;
            if (anchor == null || anchor.Zdo == null) { args.Context.AddString("No tower within 300 m."); return; }
            anchor.SetStage(s);
            // The mooring note is shown only for stages 1 to 4, not for 0 (no ship) or 5 (flying).
            args.Context.AddString($"Stage {anchor.Stage}: {anchor.StageText}." + (s < 5 && s > 0 ? " The zeppelin returns to its mooring." : ""));
        }

        /// <summary>
        /// Created on first use and kept for the rest of the session, so repeated lightning reuses
        /// one light instead of adding more.
        /// </summary>
        private static UnityEngine.Light _bolt;

        /// <summary>One or more flashes over the camera.</summary>
        private static System.Collections.IEnumerator Lightning(int n, float power)
        {
            if (_bolt == null)
            {
                var go = new GameObject("SkidLightning");
                // DontDestroyOnLoad keeps the light through scene changes, so the cached reference
                // stays valid.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _bolt = go.AddComponent<Light>();
                _bolt.type = LightType.Directional;
                _bolt.color = new Color(0.72f, 0.80f, 1.0f);
                _bolt.shadows = LightShadows.Soft;
            }
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Flattened camera forward times 0.6 minus up points the light mostly down and a
            // little ahead. Worked: looking along +z gives (0, -1, 0.6), about 59° below
            // horizontal, so lit faces turn towards the view.
            _bolt.transform.rotation = Quaternion.LookRotation((cam != null ? TrailerVec.Flat(cam.forward) : Vector3.forward) * 0.6f - Vector3.up);
            for (int i = 0; i < n; i++)
            {
                // Each strike lasts 0.7 s of game time, stepped frame by frame with deltaTime.
                for (float t = 0f; t < 0.7f; t += Time.deltaTime)
                {
                    // A sharp flash fading with a 0.09 s time constant, plus a second,
                    // 0.6-strength flash starting at 0.13 s and fading over 0.14 s. Worked at
                    // power 6: t = 0 gives 6; just after 0.13 s about 1.42 + 3.6 = 5.0.
                    _bolt.intensity = power * (Mathf.Exp(-t / 0.09f) + 0.6f * (t > 0.13f ? Mathf.Exp(-(t - 0.13f) / 0.14f) : 0f));
                    yield return null;
                }
                // Dark between strikes, with a random 0.6–1.6 s gap, but no wait after the last
                // strike.
                _bolt.intensity = 0f;
                if (i + 1 < n) yield return new WaitForSeconds(UnityEngine.Random.Range(0.6f, 1.6f));
            }
            _bolt.intensity = 0f;
        }

        private static TowerAnchor NearestTower(Terminal.ConsoleEventArgs args)
        {
            // 150 m radius. The failure message is printed here, so callers only need to return on
            // null.
            var anchor = Player.m_localPlayer != null ? TowerAnchor.Nearest(Player.m_localPlayer.transform.position, 150f) : null;
            if (anchor != null && anchor.Zdo != null) return anchor;
            args.Context.AddString("No tower within 150 m.");
            return null;
        }

        private static ZeppelinFlight Nearest()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            // Starting the best distance at 200² both caps the search at 200 m and lets squared
            // distances be compared with no square root; with nothing inside 200 m, null comes
            // back.
            ZeppelinFlight best = null; float bestSqr = 200f * 200f;
            foreach (var z in ZeppelinFlight.Instances)
            {
                float sqr = Vector3.SqrMagnitude(z.transform.position - player.transform.position);
                // Strict less-than, so on an exact tie the instance listed first is kept.
                if (sqr < bestSqr) { bestSqr = sqr; best = z; }
            }
            return best;
        }
    }
}
