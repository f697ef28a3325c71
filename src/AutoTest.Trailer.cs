/*
 * Renders the trailer as coroutines. It picks the tower site with the highest mist share, waits
 * for the tower to be built and levelled, and hides the HUD and the player's vulnerability. It
 * then runs each shot's setup coroutine and saves every frame of the shot as a numbered JPEG at a
 * fixed capture rate. The setup helpers score terrain, slopes and sphere casts to choose camera
 * bearings and walk-in lines, and they force the weather and time of day. The state they share
 * includes the cached anchor, the chosen site, the spawned elder, the lightning light, the chosen
 * bearings and the CamPos/CamRot/CamFov overrides. The gjall, mist-walk and storm setups offset
 * their bearings from the stored tower bearing, so they depend on the tower setup having already
 * run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Splatform;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
  static string Owner(Transform t, Transform root)
  {
    // Climbs the parents from t up to, but not including, root, and returns the cleaned name of
    // the first object carrying a ZNetView. If none is found, it falls back to t's own name.
    for (Transform a = t; a != null && a != root; a = a.parent)
      if (a.GetComponent<ZNetView>() != null) return Clean(a.name);
    return Clean(t.name);
  }

  // flat, dry ground spreading out from a point: plains, or meadows far off, at least gap apart
  static List<Vector3> FlatSpots(Vector3 from, int n, float gap)
  {
    WorldGenerator wg = WorldGenerator.instance;
    float water = ZoneSystem.instance.m_waterLevel;
    List<Vector3> spots = new List<Vector3>();
    // Samples rings 60 m apart out to 6000 m. Each ring gets about one point per 60 m of
    // circumference, so r = 600 gives k = (int)(62.8) = 62 points, and r = 0 gives the single
    // centre point. The result may hold fewer than n spots.
    for (float r = 0f; r < 6000f && spots.Count < n; r += 60f)
      for (int k = Mathf.Max(1, (int)(r * 2f * Mathf.PI / 60f)), i = 0; i < k && spots.Count < n; i++)
      {
        float brg = i * Mathf.PI * 2f / k;
        Vector3 p = from + new Vector3(Mathf.Cos(brg) * r, 0f, Mathf.Sin(brg) * r);
        Heightmap.Biome b = wg.GetBiome(p);
        // Meadows only count beyond 2500 m; nearer in, only plains are accepted.
        if (b != Heightmap.Biome.Plains && !(r > 2500f && b == Heightmap.Biome.Meadows)) continue;
        if (spots.Any(q => Vector3.Distance(q, p) < gap)) continue;
        float lo = wg.GetHeight(p.x, p.z), hi = lo;
        // Angles advance by π/4, so j = 0..7 ring the spot at 18 m and j = 8..15 repeat the same
        // eight directions at 40 m.
        for (int j = 0; j < 16; j++)
        {
          float br = j * Mathf.PI / 4f, dr = j < 8 ? 18f : 40f;
          float hh = wg.GetHeight(p.x + Mathf.Cos(br) * dr, p.z + Mathf.Sin(br) * dr);
          lo = Mathf.Min(lo, hh); hi = Mathf.Max(hi, hh);
        }
        // The spot is rejected if any sample lies within 3 m of the water level or if the height
        // spread exceeds 6 m.
        if (lo < water + 3f || hi - lo > 6f) continue;
        spots.Add(p);
      }
    return spots;
  }

  // Cut the trees, logs, rocks, bushes and pickables near a point (measured across the ground),
  // so a shot opens on a clearing rather than a plant in the lens. Built pieces are not touched.
  static void ClearNature(Vector3 at, float radius)
  {
    // Distance is measured on the horizontal plane only, so tall trees whose root lies inside the
    // radius still count.
    foreach (ZNetView net in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
    {
      if (net == null || !net.IsValid()) continue;
      GameObject o = net.gameObject;
      Vector3 off = o.transform.position - at;
      off.y = 0f;
      if (off.magnitude > radius) continue;
      bool nature = o.GetComponent<TreeBase>() || o.GetComponent<TreeLog>() || o.GetComponent<Destructible>() ||
        o.GetComponent<MineRock>() || o.GetComponent<MineRock5>() || o.GetComponent<Pickable>();
      // Ownership of the networked object is claimed before it is destroyed. Any object that also
      // has a Piece is left standing, even if it carries one of the nature components.
      if (nature && o.GetComponent<Piece>() == null) { net.ClaimOwnership(); ZNetScene.instance.Destroy(o); }
    }
  }

  /// <summary>
  /// Smoothstep easing maps 0 to 0 and 1 to 1 with zero slope at both ends. For example, t = 0.25
  /// gives 0.0625 × 2.5 = 0.156.
  /// </summary>
  static float Smooth(float t) => t * t * (3f - 2f * t);

  /// <summary>
  /// The mask is rebuilt from Solid on every read.
  /// </summary>
  static int SolidMask => LayerMask.GetMask(Solid);

  /// <summary>
  /// The value is cached lazily and looked up again whenever the cache compares null, so it stays
  /// null until an instance exists.
  /// </summary>
  TowerAnchor Anchor => _anchor != null ? _anchor : (_anchor = TowerAnchor.Instances.FirstOrDefault());

  // --- the trailer: everything the camera does, to the second ------------------------------

  IEnumerator Trailer(Player player)
  {
    _frameDir = Path.Combine(Path.Combine(Path.Combine(Paths.GameRootPath, "Skidbladnir"), "trailer"), Path.Combine(TrailerFolder, "frames"));
    List<TShot> shots;
    try
    {
      Directory.CreateDirectory(_frameDir);
      // Old JPEGs are deleted so frames from an earlier run cannot mix into the new numbered
      // sequence. Failures here are swallowed.
      foreach (string old in Directory.GetFiles(_frameDir, "*.jpg")) File.Delete(old);
    }
    catch { }
    Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
    // Waits one second so the reported size reflects the new resolution.
    yield return new WaitForSeconds(1f);
    Note($"render size {Screen.width}x{Screen.height}");
    yield return WaitFor(() => SkidWorld.SitesReady, 300f);
    if (SkidWorld.Sites.Count == 0) { Check("tower sites", false, ""); yield break; }
    // The site is chosen by the largest mist share. The count check above guarantees First() has
    // an element.
    _site = SkidWorld.Sites.OrderByDescending(MistShare).First();
    yield return Tp(player, _site + new Vector3(0f, 5f, -40f), true);
    yield return WaitFor(() => Anchor != null && Anchor.Built, 90f);
    if (Anchor == null) { Check("tower raised", false, ""); yield break; }
    // Continues after at most 120 s even if levelling has not finished.
    yield return WaitFor(() => !Anchor.Leveling, 120f);
    Check("tower raised and levelled", true, $"at {Anchor.transform.position}");
    if (Hud.instance != null) Hud.instance.m_userHidden = true;
    // God and ghost mode keep the player from dying or being targeted while shots are staged.
    player.SetGodMode(true);
    player.SetGhostMode(true);
    Dress(player);
    shots = StoryShots(player);
    WriteShotList(shots);
    foreach (TShot s in shots)
    {
      if (s.Setup != null)
      {
        IEnumerator setup = null;
        // Only an exception thrown while creating the enumerator is caught here; the steps that
        // run later go through Guarded.
        try { setup = s.Setup(); }
        catch (Exception ex) { Note("shot " + s.Name + " setup failed: " + ex.Message); }
        if (setup != null) yield return Guarded(setup, s.Name);
        // Two seconds of settling time follow every setup before any frame is captured.
        yield return new WaitForSeconds(2f);
      }
      yield return Render(s);
      Note($"shot {s.Name}: {s.From:F2}-{s.To:F2} s rendered");
      WriteReport(false);
    }
    // Clearing the overrides hands the camera back to normal control.
    CamPos = null;
    CamFov = null;
    WalkDir = null;
    Time.captureFramerate = 0;
    // Expects about 60.5 s of footage, allowing a five-frame slack. At 30 fps that is
    // RoundToInt(1815) − 5 = 1810 frames.
    Check("trailer frames rendered", _framesSaved >= Mathf.RoundToInt(60.5f * Fps) - 5, $"{_framesSaved} frames in {_frameDir}");
  }

  // one shot, frame by frame at a fixed rate, each frame saved as a numbered jpg
  IEnumerator Render(TShot s)
  {
    // Frame numbers come from absolute trailer time, so the shots join into one continuous
    // sequence. For example, From 4.5 and To 7 at 30 fps render frames 135 to 209, which is 75
    // frames.
    int first = Mathf.RoundToInt(s.From * Fps), last = Mathf.RoundToInt(s.To * Fps);
    // captureFramerate advances game time by exactly 1/Fps per rendered frame, however slowly
    // frames are encoded.
    Time.captureFramerate = Fps;
    for (int f = first; f < last; f++)
    {
      float t = f / (float)Fps;
      // u runs from 0 to just under 1 across the shot. The 0.001 floor avoids division by zero on
      // a zero-length shot.
      float u = (t - s.From) / Mathf.Max(0.001f, s.To - s.From);
      try
      {
        // Slow-motion is clamped to between 0.05 and 1 times normal speed.
        Time.timeScale = s.Slow != null ? Mathf.Clamp(s.Slow(t), 0.05f, 1f) : 1f;
        s.Each?.Invoke(u, t);
        Cam cam = s.Camera(u, t);
        // Only cameras marked Collide are pulled in front of obstacles.
        Vector3 pos = cam.Collide ? Clear(cam.LookAt, cam.Pos) : cam.Pos;
        CamPos = pos;
        CamRot = Quaternion.LookRotation(cam.LookAt - pos);
        CamFov = cam.Fov;
      }
      catch (Exception ex) { Note($"shot {s.Name} frame {f}: {ex.Message}"); }
      // ReadPixels must wait until the frame has finished rendering.
      yield return new WaitForEndOfFrame();
      Texture2D tex = null;
      try
      {
        tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
        tex.Apply();
        File.WriteAllBytes(Path.Combine(_frameDir, $"f{f:D5}.jpg"), tex.EncodeToJPG(95));
        _framesSaved++;
      }
      catch (Exception ex) { Note($"frame {f} not saved: {ex.Message}"); }
      finally { if (tex != null) Destroy(tex); }
      yield return null;
    }
    Time.captureFramerate = 0;
    Time.timeScale = 1f;
  }

  /// <summary>
  /// Converts a compass bearing in degrees to a flat unit vector: 0 points to +z and 90 gives (1,
  /// 0, 0).
  /// </summary>
  static Vector3 Bearing(float deg) => new Vector3(Mathf.Sin(deg * Mathf.Deg2Rad), 0f, Mathf.Cos(deg * Mathf.Deg2Rad));

  IEnumerator Setup(Player player, string env, float time, bool showPlayer, Vector3 stand)
  {
    WalkDir = null;
    SetEnv(env, time);
    ShowPlayer(player, showPlayer);
    // The player is placed half a metre above the sampled ground before teleporting.
    stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
    yield return Tp(player, stand, false);
  }

  IEnumerator TowerShotSetup(Player player)
  {
    // Three camera positions are tested, at 100, 86 and 72 m out and 26, 42 and 58 m up, all
    // aiming 30 m above the anchor. The preferred bearing is 210° off the tower's yaw.
    _towerBearing = BestBearing(_ => Anchor.transform.position + Vector3.up * 30f, new[] { 100f, 86f, 72f }, new[] { 26f, 42f, 58f }, Anchor.transform.eulerAngles.y + 210f);
    yield return Setup(player, "Mistlands_clear", 0.38f, false, Anchor.transform.position + Bearing(_towerBearing) * 60f);
    Note($"tower shot from bearing {_towerBearing:F0}°");
  }

  IEnumerator GjallSetup(Player player)
  {
    // This bearing is kept near 60° past the tower bearing so the two shots look different.
    _elderBearing = BestBearing(_ => Anchor.transform.position + Vector3.up * 28f, new[] { 88f }, new[] { 22f }, _towerBearing + 60f);
    yield return Setup(player, "Mistlands_clear", 0.42f, false, Anchor.transform.position + Bearing(_elderBearing) * 60f);
    if (_elder == null)
    {
      // The elder is spawned 42 m out and 30 m up along the bearing, between the hidden player at
      // 60 m and the tower. It is spawned only when none exists yet.
      _elder = Anchor.SpawnElder(Anchor.transform.position + Bearing(_elderBearing) * 42f + Vector3.up * 30f);
      yield return new WaitForSeconds(1f);
      if (_elder != null)
      {
        // With its AI disabled and its body kinematic, the elder stays wherever MoveElder puts it.
        foreach (BaseAI ai in _elder.GetComponents<BaseAI>()) ai.enabled = false;
        Rigidbody body = _elder.GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = true;
      }
    }
    Note($"gjall shot from bearing {_elderBearing:F0}°");
  }

  void MoveElder(Vector3 at, Vector3 toward)
  {
    if (_elder == null) return;
    ZNetView net = _elder.GetComponent<ZNetView>();
    if (net != null && net.IsValid()) net.ClaimOwnership();
    Vector3 dir = toward - at;
    dir.y = 0f;
    // Facing is computed horizontally. When the two points are within 0.1 m of each other
    // horizontally, the elder faces world forward instead.
    _elder.transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward));
  }

  IEnumerator DeckSetup(Player player)
  {
    if (_elder != null)
    {
      // The elder is removed before the deck shot so it cannot appear in it.
      ZNetScene.instance.Destroy(_elder.gameObject);
      _elder = null;
    }
    SetEnv("Mistlands_clear", 0.45f);
    ShowPlayer(player, true);
    // The offset is rotated by the tower's rotation, so the standing spot follows the tower's yaw.
    Vector3 stand = Anchor.World(TowerPrefab.IvaldiHome) + Anchor.transform.rotation * new Vector3(-2.2f, 0.3f, 1.4f);
    yield return Tp(player, stand, false);
    IvaldiNpc smith = UnityEngine.Object.FindObjectsByType<IvaldiNpc>(FindObjectsSortMode.None).FirstOrDefault();
    if (smith != null)
    {
      Vector3 toSmith = smith.transform.position - player.transform.position;
      toSmith.y = 0f;
      player.transform.rotation = Quaternion.LookRotation(toSmith);
      Look(player, smith.transform.position + Vector3.up * 1.2f);
      Vector3 back = player.transform.position - smith.transform.position;
      back.y = 0f;
      smith.transform.rotation = Quaternion.LookRotation(back);
    }
  }

  IEnumerator MistWalkSetup(Player player)
  {
    // The walk targets a point 55 m out, 120° round from the tower bearing, with the approach
    // starting 22 m away.
    yield return WalkTowards(player, Anchor.transform.position + Bearing(_towerBearing + 120f) * 55f, 0f, 22f, "Mistlands_clear", 0.4f);
  }

  // walk in on the nearest named location with the cleanest approach, else on any dry ground of the biome
  IEnumerator PlaceWalkSetup(Player player, string what, string[] names, Heightmap.Biome biome, string env, float time)
  {
    WalkDir = null;
    Vector3 from = _site;
    Vector3? target = null;
    string found = "";
    List<(Vector3 pos, string name)> places = new List<(Vector3 pos, string name)>();
    // Collects the three nearest matches for each name. Only the first four entries overall are
    // tried, in the order of the names rather than by distance.
    foreach (string n in names)
      places.AddRange(ZoneSystem.instance.GetLocationList()
        .Where(l => l.m_location != null && l.m_location.m_prefabName != null &&
          l.m_location.m_prefabName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(l => Vector3.Distance(l.m_position, from))
        .Take(3)
        .Select(l => (l.m_position, l.m_location.m_prefabName)));
    float bestScore = float.MaxValue;
    Vector3 bestStart = Vector3.zero, bestDir = Vector3.forward;
    foreach ((Vector3 pos, string name) in places.Take(4))
    {
      yield return Tp(player, pos + new Vector3(20f, 40f, 0f), true);
      // Waits four seconds after arriving overhead before any ground heights are read.
      yield return new WaitForSeconds(4f);
      Vector3 ground = pos;
      ground.y = ZoneSystem.instance.GetGroundHeight(pos);
      yield return WalkTowards(player, ground, 6f, 24f, env, time);
      Note($"{what}: {name} at {pos}, walk score {_walkScore:F0}");
      if (_walkScore < bestScore)
      {
        bestScore = _walkScore;
        bestStart = player.transform.position;
        bestDir = _walkDir;
        found = name;
        target = pos;
      }
      // A walk score under 15 is good enough, and the remaining candidates are skipped.
      if (_walkScore < 15f) break;
    }
    if (target.HasValue && bestScore < float.MaxValue)
    {
      // Returns the player to the best standing point found and restores its walk direction,
      // because later trials moved the player.
      yield return Tp(player, bestStart, false);
      _walkDir = bestDir;
      player.transform.rotation = Quaternion.LookRotation(_walkDir);
      Look(player, player.GetEyePoint() + _walkDir);
      SetEnv(env, time);
      ShowPlayer(player, true);
      Note($"{what}: using {found} (score {bestScore:F0})");
      yield break;
    }
    if (!target.HasValue)
    {
      WorldGenerator wg = WorldGenerator.instance;
      // The fallback search runs only when no named location was found at all. It scans rings
      // around the world origin, not the site, from 500 m to 10400 m in 250 m steps, using 48
      // bearings per ring (7.5° apart).
      for (float r = 500f; r < 10400f && !target.HasValue; r += 250f)
        for (int i = 0; i < 48 && !target.HasValue; i++)
        {
          float brg = i * Mathf.PI * 2f / 48f;
          float x = Mathf.Cos(brg) * r, z = Mathf.Sin(brg) * r;
          if (wg.GetBiome(x, z, 0.02f, false) == biome && wg.GetHeight(x, z) > ZoneSystem.instance.m_waterLevel + 4f)
          {
            target = new Vector3(x, 0f, z);
            found = $"{biome} at r {r:F0}";
          }
        }
    }
    if (!target.HasValue)
    {
      Note(what + ": nowhere found");
      yield break;
    }
    Vector3 tp = target.Value;
    Note($"{what}: {found} at {tp}");
    yield return Tp(player, tp + new Vector3(20f, 40f, 0f), true);
    yield return new WaitForSeconds(4f);
    tp.y = ZoneSystem.instance.GetGroundHeight(tp);
    yield return WalkTowards(player, tp, 6f, 24f, env, time);
  }

  // stand the player on the smoothest, most open line into the target and face them along it
  IEnumerator WalkTowards(Player player, Vector3 target, float near, float far, string env, float time)
  {
    WalkDir = null;
    float best = 0f, bestScore = float.MaxValue;
    // Tests 24 approach bearings, one every 15°. The lowest total penalty wins.
    for (float deg = 0f; deg < 360f; deg += 15f)
    {
      Vector3 dir = Bearing(deg);
      Vector3 start = target + dir * far, end = target + dir * near;
      float score = 0f;
      float prev = ZoneSystem.instance.GetGroundHeight(start);
      for (float d = far - 2f; d >= near; d -= 2f)
      {
        float h = ZoneSystem.instance.GetGroundHeight(target + dir * d);
        // Any 2 m step that changes height by more than 0.6 m is penalised: a 1.1 m step adds (1.1
        // − 0.6) × 10 = 5.
        score += Mathf.Max(0f, Mathf.Abs(h - prev) - 0.6f) * 10f;
        prev = h;
      }
      Vector3 side = Vector3.Cross(Vector3.up, dir);
      for (float d = far; d >= near; d -= 4f)
      {
        Vector3 p = target + dir * d;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        p.y = ground + 2.5f;
        // Every 4 m, each collider within 3.5 m of a point 2.5 m above the ground adds 4.
        score += Physics.OverlapSphere(p, 3.5f, LayerMask.GetMask("Default", "static_solid", "piece", "vehicle"), QueryTriggerInteraction.Ignore).Length * 4f;
        foreach (float off in new[] { -5f, 5f })
          score += Mathf.Max(0f, ZoneSystem.instance.GetGroundHeight(p + side * off) - ground - 2f) * 6f;
      }
      start.y = ZoneSystem.instance.GetGroundHeight(start) + 1f;
      end.y = ZoneSystem.instance.GetGroundHeight(end) + 1f;
      if (Physics.SphereCast(start, 0.5f, (end - start).normalized, out RaycastHit _, (end - start).magnitude,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle"), QueryTriggerInteraction.Ignore))
        score += 100f;
      // A start point within 1 m of the water level also adds 100.
      if (start.y < ZoneSystem.instance.m_waterLevel + 1f) score += 100f;
      if (score < bestScore)
      {
        bestScore = score;
        best = deg;
      }
    }
    Vector3 stand = target + Bearing(best) * far;
    stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.5f;
    yield return Tp(player, stand, false);
    SetEnv(env, time);
    ShowPlayer(player, true);
    // The player stands at the far distance and faces inward toward the target. The score is kept
    // for PlaceWalkSetup to compare candidates.
    _walkDir = -Bearing(best);
    player.transform.rotation = Quaternion.LookRotation(_walkDir);
    Look(player, player.GetEyePoint() + _walkDir);
    Note($"walk in from bearing {best:F0}° (score {bestScore:F0})");
    _walkScore = bestScore;
  }

  IEnumerator StormSetup(Player player)
  {
    WalkDir = null;
    ShowPlayer(player, false);
    yield return Tp(player, _site + new Vector3(0f, 5f, -40f), true);
    yield return WaitFor(() => Anchor != null && Anchor.Built, 60f);
    if (Anchor == null)
    {
      Note("storm: the tower didn't load");
      yield break;
    }
    // Stage 5 is set so that a zeppelin appears. The wait below gives up after 20 s, and the aim
    // then falls back to 45 m above the anchor.
    Anchor.SetStage(5);
    yield return WaitFor(() => Anchor.Zeppelin != null, 20f);
    _stormBearing = BestBearing(_ => Anchor.Zeppelin != null ? Anchor.Zeppelin.transform.position : Anchor.transform.position + Vector3.up * 45f,
      new[] { 80f, 69f, 58f }, new[] { 36.5f, 39.5f, 42.5f }, _towerBearing - 30f);
    yield return Setup(player, "Mistlands_thunder", 0f, false, Anchor.transform.position + Bearing(_stormBearing) * 55f);
    Note($"storm shot from bearing {_stormBearing:F0}°");
    if (_flash == null)
    {
      GameObject go = new GameObject("TrailerLightning");
      _flash = go.AddComponent<Light>();
      _flash.type = LightType.Directional;
      _flash.color = new Color(0.72f, 0.8f, 1f);
      _flash.shadows = LightShadows.Soft;
      // The lightning light is created only once and starts dark. It shines downward from 35°
      // round from the storm bearing.
      _flash.intensity = 0f;
      go.transform.rotation = Quaternion.LookRotation(-Bearing(_stormBearing + 35f) - Vector3.up * 0.9f);
    }
  }

  // Bearings round the tower picked by how clearly the camera positions see the target,
  // kept close to the preferred bearing
  float BestBearing(Func<object, Vector3> target, float[] dists, float[] heights, float prefer)
  {
    // The target function is evaluated once, with a null argument.
    Vector3 aim = target(null);
    float best = prefer, bestCost = float.MaxValue;
    for (float deg = 0f; deg < 360f; deg += 10f)
    {
      // Each degree away from the preferred bearing costs 0.02, so the opposite side costs 3.6.
      // Because the first bearing tested always beats MaxValue, the result is always a multiple of
      // 10.
      float cost = Mathf.Abs(Mathf.DeltaAngle(deg, prefer)) * 0.02f;
      for (int i = 0; i < dists.Length; i++)
      {
        // Heights are indexed with Min, so a shorter heights array reuses its last value for the
        // remaining distances.
        Vector3 eye = Anchor.transform.position + Bearing(deg) * dists[i] + Vector3.up * heights[Mathf.Min(i, heights.Length - 1)];
        float ground = ZoneSystem.instance.GetGroundHeight(eye);
        // An eye less than 3 m above the ground costs 3 and is raised to that height before its
        // line of sight is tested.
        if (eye.y < ground + 3f)
        {
          cost += 3f;
          eye.y = ground + 3f;
        }
        Vector3 ray = aim - eye;
        // The cast stops 14 m short of the aim so geometry right at the target is not counted. A
        // blocked view costs 10.
        if (Physics.SphereCast(eye, 0.6f, ray.normalized, out RaycastHit _, ray.magnitude - 14f, SolidMask, QueryTriggerInteraction.Ignore))
          cost += 10f;
      }
      if (cost < bestCost)
      {
        bestCost = cost;
        best = deg;
      }
    }
    return best;
  }

  // pull a close camera in front of whatever stands between it and what it looks at
  static Vector3 Clear(Vector3 look, Vector3 want)
  {
    Vector3 off = want - look;
    float dist = off.magnitude;
    // Only cameras between 0.5 m and 10 m from their subject are adjusted.
    if (dist < 0.5f || dist > 10f) return want;
    if (Physics.SphereCast(look, 0.35f, off / dist, out RaycastHit hit, dist, SolidMask, QueryTriggerInteraction.Ignore))
      return look + off / dist * Mathf.Max(1.2f, hit.distance - 0.2f);
    return want;
  }

  void SetEnv(string want, float time)
  {
    EnvMan env = EnvMan.instance;
    List<string> names = env.m_environments.Select(e => e.m_name).ToList();
    // An exact case-insensitive name match is tried first, then any name containing the wanted
    // text, and finally "Clear".
    string pick = names.FirstOrDefault(n => n.Equals(want, StringComparison.OrdinalIgnoreCase))
      ?? names.FirstOrDefault(n => n.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
      ?? "Clear";
    // The debug overrides pin both the environment and the time of day until they are changed
    // again.
    env.m_debugEnv = pick;
    env.m_debugTimeOfDay = true;
    env.m_debugTime = time;
    Note($"environment {pick}, time {time:F2}");
  }
}
