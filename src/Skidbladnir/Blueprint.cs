/*
 * Builds the stone tower from a blueprint and keeps track of the pieces made from it. Blueprint
 * lines are read from the config file or from the embedded resource, as a prefab name, local
 * position and quaternion. AddTo turns each line into a stripped, cached clone under the tower
 * geometry. Save writes player-built pieces in a box around the anchor back as such lines, Clear
 * removes those pieces, and Unlock turns the geometry into real pieces. Pieces made by Unlock
 * carry a ZDO flag and sit in a shared set, and the Harmony patches use that set to skip their
 * wear and damage, including after a reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

internal static class Blueprint
{
  /// <summary>
  /// A value of 1 in a piece's ZDO marks it as spawned by Unlock; MarkOnLoad reads it so the
  /// protection returns when the world loads again.
  /// </summary>
  public const string KeyTowerPiece = "skid_towerpiece";
  /// <summary>
  /// Half-extents of the anchor-local box that BuiltPieces searches: 60 m across x, 80 m along z,
  /// from 10 m below to 80 m above the anchor.
  /// </summary>
  private const float HalfX = 30f, HalfZ = 40f, MinY = -10f, MaxY = 80f;
  /// <summary>
  /// Filled by Spawn and MarkOnLoad and emptied by Forget, so only live instances are held.
  /// </summary>
  private static readonly HashSet<WearNTear> Protected = new HashSet<WearNTear>();

  // the pieces the tower is built of: the mod's config first, else the built-in template
  public static string ConfigFile => Path.Combine(Paths.ConfigPath, "Skidbladnir_tower.txt");
  /// <summary>
  /// Written only when its folder already exists.
  /// </summary>
  public static string ProjectFile => Path.Combine(Path.Combine(Paths.GameRootPath, "Skidbladnir"), "tower_blueprint.txt");

  // a blueprint as names, local positions and rotations
  internal static string[] Lines()
  {
    if (AutoTest.NoBlueprint) return new string[0];
    if (File.Exists(ConfigFile)) return File.ReadAllLines(ConfigFile);
    using Stream stream = typeof(Blueprint).Assembly.GetManifestResourceStream("Skidbladnir.tower_blueprint.txt");
    // Splitting on '\n' leaves a trailing '\r' on CRLF text; both readers trim each line before
    // use.
    return stream == null ? new string[0] : new StreamReader(stream).ReadToEnd().Split('\n');
  }
  internal static string Source => File.Exists(ConfigFile) ? ConfigFile : "built in";
  /// <summary>
  /// The first field of every non-blank, non-comment line; the set drops repeated names, and field
  /// counts are not checked here.
  /// </summary>
  internal static HashSet<string> PieceNames() => new HashSet<string>(
    Lines().Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(';')[0]));

  // stone templates: clones of the game's own pieces stripped to their model and colliders
  private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();

  // the tower's pieces into a construction's Geometry, as its own parts: one per line, the
  // prefab name with its local position and rotation
  internal static int AddTo(ZNetScene scene, Transform geo)
  {
    // Missing names go into a set, so each one is logged once however many lines use it.
    int added = 0; HashSet<string> missing = new HashSet<string>();
    foreach (string raw in Lines())
    {
      string line = raw.Trim();
      if (line.Length == 0 || line.StartsWith("#")) continue;
      string[] f = line.Split(';');
      // A valid line has exactly eight fields, the name plus three position and four quaternion
      // values; anything else is skipped without notice.
      if (f.Length != 8) continue;
      float[] v = new float[7];
      bool ok = true;
      // Once one value fails to parse, ok stays false; the invariant culture reads "1.5" the same
      // on any system locale.
      for (int i = 0; i < 7; i++) ok &= float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
      if (!ok) continue;
      GameObject template = Template(scene, f[0]);
      if (template == null) { missing.Add(f[0]); continue; }
      GameObject part = UnityEngine.Object.Instantiate(template, geo, false);
      // Naming the part after the prefab lets Unlock look the real prefab up again from the
      // child's name.
      part.name = f[0];
      part.transform.localPosition = new Vector3(v[0], v[1], v[2]);
      // Components are in x, y, z, w order, as Save writes them.
      part.transform.localRotation = new Quaternion(v[3], v[4], v[5], v[6]);
      part.transform.localScale = Vector3.one;
      added++;
    }
    // Adds to a running total, so repeated calls accumulate.
    TowerPrefab.PieceCount += added;
    if (added > 0) SkidbladnirPlugin.Log.LogInfo($"Tower blueprint: {added} pieces added from {Source}" + (missing.Count > 0 ? "; missing prefabs: " + string.Join(", ", missing) : ""));
    return added;
  }
  private static GameObject Template(ZNetScene scene, string name)
  {
    // A cached null also returns here, so an unknown name is looked up in the scene only once.
    if (Templates.TryGetValue(name, out GameObject template)) return template;
    GameObject prefab = scene.GetPrefab(name);
    if (prefab != null)
    {
      template = Prefabs.Clone(prefab, "SkidBlueprint_" + name);
      TowerPrefab.StripToModelAndColliders(template);
      template.transform.localPosition = Vector3.zero;
      template.transform.localRotation = Quaternion.identity;
      template.transform.localScale = Vector3.one;
    }
    // Null is stored as well as real templates.
    Templates[name] = template;
    return template;
  }
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
  private static class MarkOnLoad
  {
    // pieces coming back from the world file keep their protection
    [HarmonyPostfix]
    public static void Postfix(WearNTear __instance)
    {
      ZNetView nview = __instance.GetComponent<ZNetView>();
      // Only pieces whose ZDO carries the tower flag set to 1 rejoin the set.
      if (nview != null && nview.GetZDO() != null && nview.GetZDO().GetInt(KeyTowerPiece, 0) == 1)
        Protected.Add(__instance);
    }
  }
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
  private static class Forget
  {
    [HarmonyPrefix]
    public static void Prefix(WearNTear __instance) => Protected.Remove(__instance);
  }
  // neither wear nor damage takes a marked piece
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
  private static class NoWear
  {
    [HarmonyPrefix]
    public static bool Prefix(WearNTear __instance) => !Protected.Contains(__instance);
  }
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
  private static class NoDamage
  {
    [HarmonyPrefix]
    public static bool Prefix(WearNTear __instance) => !Protected.Contains(__instance);
  }
  /// <summary>
  /// Stored on the anchor's ZDO: true after Unlock, false after Clear.
  /// </summary>
  private const string KeyUnlocked = "skid_unlocked";
  internal static List<Piece> BuiltPieces(TowerAnchor anchor)
  {
    var built = new List<Piece>();
    foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
    {
      if (p == null) continue;
      ZNetView nview = p.GetComponent<ZNetView>();
      if (nview == null || !nview.IsValid()) continue;
      // Skips pieces with neither the placed-by-player state nor a creator ID.
      if (!p.IsPlacedByPlayer() && p.GetCreator() == 0) continue;
      // The tower's own geometry, zeppelins, ships and characters are never counted as built
      // pieces.
      if (p.GetComponentInParent<TowerAnchor>() != null) continue;
      if (p.GetComponentInParent<ZeppelinFlight>() != null) continue;
      if (p.GetComponentInParent<Ship>() != null) continue;
      if (p.GetComponentInParent<Character>() != null) continue;
      // A piece at local (31, 0, 0) falls outside, because its x passes the 30 m half-width.
      Vector3 local = anchor.transform.InverseTransformPoint(p.transform.position);
      if (Mathf.Abs(local.x) > HalfX || Mathf.Abs(local.z) > HalfZ ||
          local.y < MinY || local.y > MaxY) continue;
      built.Add(p);
    }
    return built;
  }

  // every piece built around the tower anchor into the mod's config
  internal static int Save(TowerAnchor anchor)
  {
    List<string> lines = new List<string> { "# Skidbladnir tower blueprint: prefab;x;y;z;qx;qy;qz;qw (local to the tower anchor)" };
    // Rotations are stored relative to the anchor, so a loaded blueprint follows the tower however
    // it is turned.
    Quaternion anchorInverse = Quaternion.Inverse(anchor.transform.rotation);
    int count = 0;
    foreach (Piece p in BuiltPieces(anchor))
    {
      ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
      // the prefab's name, not the instance's
      GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
      // Falls back to the object's own name when the ZDO's prefab hash has no prefab.
      string name = prefab != null ? prefab.name : Utils.GetPrefabName(p.gameObject);
      Vector3 local = anchor.transform.InverseTransformPoint(p.transform.position);
      Quaternion rotation = anchorInverse * p.transform.rotation;
      // The round-trip format writes each float so that parsing it back gives the same value.
      lines.Add(string.Join(";", new[] { name,
        local.x.ToString("R", CultureInfo.InvariantCulture), local.y.ToString("R", CultureInfo.InvariantCulture), local.z.ToString("R", CultureInfo.InvariantCulture),
        rotation.x.ToString("R", CultureInfo.InvariantCulture), rotation.y.ToString("R", CultureInfo.InvariantCulture), rotation.z.ToString("R", CultureInfo.InvariantCulture), rotation.w.ToString("R", CultureInfo.InvariantCulture) }));
      count++;
    }
    // Overwrites the config, so later reads use this blueprint in place of the built-in one.
    File.WriteAllLines(ConfigFile, lines.ToArray());
    // and into the project folder beside the game, if there is one
    if (Directory.Exists(Path.GetDirectoryName(ProjectFile)))
      File.WriteAllLines(ProjectFile, lines.ToArray());
    SkidbladnirPlugin.Log.LogInfo($"Tower blueprint saved: {count} pieces to {ConfigFile}");
    return count;
  }

  // the built pieces taken over and removed
  internal static int Clear(TowerAnchor anchor)
  {
    int cleared = 0;
    foreach (Piece p in BuiltPieces(anchor))
    {
      // Ownership is claimed before destroying, since another peer may own the piece.
      p.GetComponent<ZNetView>().ClaimOwnership();
      ZNetScene.instance.Destroy(p.gameObject);
      cleared++;
    }
    anchor.Zdo?.Set(KeyUnlocked, false);
    SkidbladnirPlugin.Log.LogInfo($"Tower build cleared: {cleared} pieces removed");
    return cleared;
  }

  // every part of the tower's geometry placed as its own piece; stacks scaled along an axis
  // are split back into 1x1x1 parts along the model's own axes
  internal static int Unlock(TowerAnchor anchor, Player player)
  {
    // Without a Geometry child nothing is placed and the flag is left unchanged.
    Transform geometry = anchor.transform.Find("Geometry");
    if (geometry == null) return 0;
    long creator = player.GetPlayerID();
    Splatform.PlatformUserID platformId = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
    int parts = 0;
    foreach (Transform t in geometry)
    {
      GameObject prefab = ZNetScene.instance.GetPrefab(t.name);
      if (prefab == null) continue;
      Vector3 s = t.localScale;
      // only a stack scaled along an axis gets cut; unscaled pieces stay whole
      if (Mathf.Abs(s.x - 1f) <= 0.03f && Mathf.Abs(s.y - 1f) <= 0.03f && Mathf.Abs(s.z - 1f) <= 0.03f
          || !TowerPrefab.PartBounds.TryGetValue(t.name, out Bounds bounds))
      {
        Spawn(prefab, geometry.TransformPoint(t.localPosition), geometry.rotation * t.localRotation, creator, platformId);
        parts++;
        continue;
      }
      // The cell count per axis is the rounded scale, at least 1; a scale of (1, 3, 1) gives three
      // cells stacked along y.
      int cx = Mathf.Max(1, Mathf.RoundToInt(s.x)), cy = Mathf.Max(1, Mathf.RoundToInt(s.y)), cz = Mathf.Max(1, Mathf.RoundToInt(s.z));
      for (int i = 0; i < cx; i++)
        for (int j = 0; j < cy; j++)
          for (int k = 0; k < cz; k++)
          {
            // Cell centres in unscaled model space: bounds from y 0 with size 2 and cy 3 give
            // 0.333, 1 and 1.667.
            Vector3 cellCenter = new Vector3(bounds.min.x + (i + 0.5f) * bounds.size.x / cx,
              bounds.min.y + (j + 0.5f) * bounds.size.y / cy,
              bounds.min.z + (k + 0.5f) * bounds.size.z / cz);
            // Scaling the cell centre and subtracting the bounds centre gives each copy's offset;
            // the example above turns into 0, 2 and 4 with no rotation, one 2 m tall piece per
            // step.
            Vector3 spot = t.localPosition + t.localRotation * Vector3.Scale(s, cellCenter) - t.localRotation * bounds.center;
            Spawn(prefab, geometry.TransformPoint(spot), geometry.rotation * t.localRotation, creator, platformId);
            parts++;
          }
    }
    anchor.Zdo?.Set(KeyUnlocked, true);
    SkidbladnirPlugin.Log.LogInfo($"Tower unlocked: {parts} editable pieces placed");
    return parts;
  }
  private static void Spawn(GameObject prefab, Vector3 pos, Quaternion rot, long creator, Splatform.PlatformUserID platformId)
  {
    GameObject created = UnityEngine.Object.Instantiate(prefab, pos, rot);
    Piece made = created.GetComponent<Piece>();
    if (made != null) made.SetCreator(creator, platformId);
    ZNetView madeView = created.GetComponent<ZNetView>();
    // The flag lets MarkOnLoad protect the piece again after a reload.
    if (madeView != null && madeView.IsValid()) madeView.GetZDO().Set(KeyTowerPiece, 1);
    WearNTear madeWear = created.GetComponent<WearNTear>();
    if (madeWear != null) Protected.Add(madeWear);
  }
}
