using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// The tower hunt. Runs on the server:
///
/// - at world start it picks ten very flat sites in the Mistlands,
///   then checks once every two seconds whether a player is within a site circle; if so, Ivaldi's tower is raised there and the
///   other sites go empty;
/// - once a dvergr waymark is read, the tower only rises at the site it picked.
///
/// Clients get a minimap pin on the tower once they come near it, and one on the place a waymark pointed them to.
/// </summary>
internal class SkidWorld : MonoBehaviour
{
    internal static SkidWorld Instance;
    internal static bool SitesReady;
    /// <summary>The tower, once discovered. Null until then.</summary>
    internal static ZDO Tower;

    internal static readonly List<Vector3> Sites = new();
    private const string LockPrefix = "skid_tower_site_";
    /// <summary>The site a dvergr waymark picked this world: the tower never rises at another one.</summary>
    internal static int LockedSite
    {
        get
        {
            // The lock is a global key: prefix plus site index. For example, a key ending in "3"
            // with ten sites gives 3. If the suffix does not parse, or is out of range, the result
            // is -1, which is also the result before Sites is filled.
            string key = ZoneSystem.instance?.GetGlobalKeys()?.FirstOrDefault(k => k.StartsWith(LockPrefix, StringComparison.OrdinalIgnoreCase));
            return key != null && int.TryParse(key.Substring(LockPrefix.Length), out int n) && n >= 0 && n < Sites.Count ? n : -1;
        }
    }
    /// <summary>Someone reads a waymark: Ivaldi's tower rises at that site, and only there. Server side.</summary>
    internal static void LockSite(int site)
    {
        ZoneSystem.instance.SetGlobalKey(LockPrefix + site);
        SkidbladnirPlugin.Log.LogInfo($"A dvergr waymark was read: the tower will rise at site {site}, and nowhere else");
    }
    /// <summary>The yaw (index = site) of each site, chosen with the site.</summary>
    internal static readonly List<float> SiteYaw = new();
    /// <summary>One line about how the ten sites were picked, for the console.</summary>
    internal static string SiteReport = "";

    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    private ZNet _session;
    private float _tick;
    /// <summary>The minimap pin on the tower (client side only).</summary>
    private Minimap.PinData _pin;
    /// <summary>The minimap pin on the place a waymark pointed the player to (client side), or null.</summary>
    private Minimap.PinData _hintPin;
    /// <summary>The note <see cref="_hintPin"/> was built from, so a changed note rebuilds the pin.</summary>
    private string _hintShown;
    /// <summary>The Player <see cref="_pin"/>/<see cref="_hintPin"/> were built for: a different one re-reads 'skid_pin'
    /// instead of keeping the last player's pin.</summary>
    private Player _pinFor;

    // ------------------------------------------------------------- lifecycle

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        ZNet session = ZNet.instance;
        if (session == null || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
        {
            // State is cleared only once, when the session goes away, and not on every frame
            // without one.
            if (_session != null)
            {
                _session = null;
                Sites.Clear();
                SiteYaw.Clear();
                SitesReady = false;
                Tower = null;
                Waymark.ResetSession();
            }

            return;
        }

        // a new server session: re-pick the sites and re-gather the waymarks. (SitesReady stays false until the sites
        // are in place, so the discovery check waits.) Gated on WorldGenerator.instance being up.
        if (_session != session && WorldGenerator.instance != null)
        {
            _session = session;
            Sites.Clear();
            SiteYaw.Clear();
            SitesReady = false;
            Tower = null;
            Waymark.ResetSession();
            Waymark.RegisterRpcs();
            if (session.IsServer())
                StartCoroutine(ServerStart());
        }

        _tick -= Time.deltaTime;
        if (_tick > 0f) return;
        // Discovery, waymarks and pins run once every two seconds, not every frame.
        _tick = 2f;

        try
        {
            // Tower is set as soon as the tower rises, which stops further discovery checks.
            if (session.IsServer() && SitesReady && Tower == null) CheckDiscovery();
            // waymarks every tick (server side)
            if (session.IsServer() && SitesReady) Waymark.Tick(Watchers());
            UpdatePin();
        }
        catch (Exception e)
        {
            SkidbladnirPlugin.Log.LogError($"Tower discovery failed: {e}");
        }
    }

    /// <summary>The positions of every player in the session (server side: the local one and the remote peers).</summary>
    private static List<Vector3> Watchers()
    {
        List<Vector3> result = new();
        // A dedicated server has no local player, so only the peers' reference positions count.
        if (Player.m_localPlayer != null) result.Add(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            result.Add(peer.m_refPos);
        return result;
    }

    // ------------------------------------------------ discovery (server side)

    /// <summary>Ten sites chosen at random at world start, in this world's Mistlands and as flat as can be found (most
    /// flat first): a random point in the Mistlands is picked over and over until it is at least 1000 m from every site
    /// already picked, its centre stands at least six metres above the sea, a ring of radius 10 and one of radius 20
    /// around it are flat to within the given height difference from the centre, at least three metres above the sea and
    /// in the Mistlands too, and it is not closer than 70 m to any location already in the world.
    ///
    /// As long as fewer than ten sites have turned up the tolerance is loosened - from a 2.5 m difference to 4 m, 6 m and
    /// then 9 m - keeping the most flat sites found so far; at most 40000 points are tried per level. The yaw of each site
    /// (a quarter turn) is chosen in the same pick.</summary>
    private const int SiteCount = 10;
    private const float SiteSpacing = 1000f;
    private const string PinKeyPrefix = "skid_pin_";

    private IEnumerator ServerStart()
    {
        // wait for the locations to be placed, then the tower (it may already exist), then lay the sites out
        float waited = 0f;
        // Waits at most 600 s of summed frame time, then goes on even if locations are not done.
        while (ZoneSystem.instance != null && !ZoneSystem.instance.LocationsGenerated && waited < 600f)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        yield return new WaitForSeconds(2f);
        if (ZDOMan.instance == null) yield break;

        List<ZDO> found = new();
        int index = 0;
        // iteratively, so the game isn't set back by one huge synchronous ZDO enumeration
        while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("Skidbladnir_Tower", found, ref index))
            yield return null;
        if (found.Count > 0)
        {
            // If several towers exist, only the first one found is tracked.
            Tower = found[0];
            SkidbladnirPlugin.Log.LogInfo($"Ivaldi's tower stands at {Tower.GetPosition()}" + (found.Count > 1 ? $" ({found.Count} found!)" : ""));
        }

        // Sites are picked before the waymarks are scanned, and the scan runs only after the
        // picking is finished.
        yield return StartCoroutine(PickSites());
        yield return StartCoroutine(Waymark.ScanExisting());
        StartCoroutine(Waymark.ProxyScan());
    }

    private IEnumerator PickSites()
    {
        WorldGenerator wg = WorldGenerator.instance;
        ZoneSystem zs = ZoneSystem.instance;
        if (wg == null || zs == null) yield break;

        float t0 = Time.realtimeSinceStartup;
        // The seed comes from the world seed, so the same world picks the same sites at every
        // start.
        System.Random rng = new(wg.GetSeed() ^ 0x51D6B1);
        float water = zs.m_waterLevel;
        // clear land: at least 70 m from every location in the world
        List<Vector3> locations = zs.GetLocationList().Select(l => l.m_position).ToList();
        List<Vector3> picked = new();
        List<float> yaws = new();
        float[] flatnesses = { 2.5f, 4f, 6f, 9f };
        int tried = 0;
        foreach (float flat in flatnesses)
        {
            // attempt restarts at each tolerance level, but tried keeps counting. This allows at
            // most 160000 points in all.
            for (int attempt = 0; attempt < 40000 && picked.Count < SiteCount; attempt++, tried++)
            {
                // Yields one frame every 400 attempts.
                if (attempt % 400 == 0) yield return null; // give the game a breather

                // a random point across the whole map
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                // The point is 1500 to 9500 m from the world centre.
                float dist = 1500f + (float)(rng.NextDouble() * 8000.0);
                float x = (float)(Math.Cos(angle) * dist), z = (float)(Math.Sin(angle) * dist);

                // a facing for the site (north/east/south/west)
                float yaw = Mathf.Round((float)(rng.NextDouble() * 360.0) / 90f) * 90f % 360f;

                if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mistlands) continue;
                Vector3 c = new(x, 0f, z);
                // Spacing is checked on x/z only, and before any height sampling.
                if (picked.Any(q => Vector2.Distance(new(q.x, q.z), new(x, z)) < SiteSpacing)) continue;

                float h = wg.GetHeight(x, z);
                if (h < water + 6f) continue;
                float heightHere = h;
                bool flatOnly = true;
                // i 0..7 are eight directions at 10 m, and i 8..15 are the same directions at 20
                // m. The first failing sample stops the loop.
                for (int i = 0; i < 16 && flatOnly; i++)
                {
                    // ring (i < 8, radius 10) or the land around the centre (radius 20)
                    float a = i * Mathf.PI / 4f, r = i < 8 ? 10f : 20f;
                    float px = x + Mathf.Cos(a) * r, pz = z + Mathf.Sin(a) * r;
                    float hr = wg.GetHeight(px, pz);
                    if (Mathf.Abs(hr - h) > flat || hr < water + 3f || wg.GetBiome(px, pz, 0.02f, false) != Heightmap.Biome.Mistlands)
                        flatOnly = false;
                    // The site height becomes the highest ground sampled. For example, a centre of
                    // 40 m with a highest sample of 41.8 m gives a site at 41.8 m.
                    heightHere = Mathf.Max(heightHere, hr);
                }
                if (flatOnly && !locations.Any(l => Vector2.Distance(new(l.x, l.z), new(x, z)) < 70f))
                {
                    c.y = heightHere;
                    picked.Add(c);
                    yaws.Add(yaw);
                }
            }
            // Looser levels are only tried while fewer than ten sites have been found. Sites from
            // stricter levels keep their lower indices.
            if (picked.Count >= SiteCount) break; // enough sites - no need to loosen the flatness tolerance further
        }

        Sites.Clear();
        Sites.AddRange(picked);
        SiteYaw.Clear();
        SiteYaw.AddRange(yaws);
        // Set only after Sites and SiteYaw are filled, so discovery and waymarks never see a
        // partial list.
        SitesReady = true;
        SiteReport = $"{Sites.Count} tower sites ({tried} candidates, {Time.realtimeSinceStartup - t0:F1} s): " +
                     string.Join("; ", Sites.Select((s, i) => $"{i}: ({s.x:F0}, {s.y:F0}, {s.z:F0})"));
        SkidbladnirPlugin.Log.LogInfo(SiteReport);
        if (Sites.Count < SiteCount) SkidbladnirPlugin.Log.LogWarning("Fewer tower sites than wanted: this world has little flat Mistlands");
    }

    /// <summary>Raises the tower at the first site a player stands within the discovery radius of (only the locked site,
    /// once a waymark was read).</summary>
    private void CheckDiscovery()
    {
        List<Vector3> watchers = Watchers();
        float radius = SkidbladnirPlugin.DiscoverRadius.Value;
        int locked = LockedSite;
        // Sites are checked in index order, so the lowest index with a player in range wins.
        for (int site = 0; site < Sites.Count; site++)
        {
            foreach (Vector3 w in watchers)
            {
                // Once a site is locked, every other site is skipped, whoever stands there.
                if (locked >= 0 && site != locked) continue;
                if (Vector2.Distance(new(w.x, w.z), new(Sites[site].x, Sites[site].z)) < radius)
                {
                    RaiseTower(site);
                    return;
                }
            }
        }
    }

    internal void RaiseTower(int site)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Skidbladnir_Tower");
        if (prefab == null)
        {
            SkidbladnirPlugin.Log.LogError("Tower prefab missing");
            return;
        }

        // Tower is set at once, so later ticks do not raise a second one.
        Tower = Instantiate(prefab, Sites[site], Quaternion.Euler(0f, SiteYaw[site], 0f)).GetComponent<ZNetView>().GetZDO();
        Tower.Set("skid_site", site);
        SkidbladnirPlugin.Log.LogInfo($"Ivaldi's tower was found at site {site} {Sites[site]}; the other sites are gone");
    }

    // ------------------------------------------------------ pins (client side)

    internal void RefreshHint()
    {
        // With the note cleared, the hint no longer matches, so the next update rebuilds the hint
        // pin.
        _hintShown = null;
    }

    /// <summary>Reads "x,z" (invariant culture).</summary>
    private static bool TryXZ(string s, out Vector2 xz)
    {
        xz = default;
        string[] parts = s?.Split(',');
        if (parts == null || parts.Length != 2) return false;
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (!float.TryParse(parts[0], NumberStyles.Float, inv, out float x) || !float.TryParse(parts[1], NumberStyles.Float, inv, out float z))
            return false;
        xz = new(x, z);
        return true;
    }

    private void UpdateHint(Player player)
    {
        string uid = ZNet.instance.GetWorldUID().ToString();
        player.m_customData.TryGetValue("skid_hint_" + uid, out string hint);
        player.m_customData.TryGetValue(PinKeyPrefix + uid, out string tower);
        // the hint led to the tower itself: it has done its job
        if (hint != null && TryXZ(hint, out Vector2 hintXZ) && TryXZ(tower, out Vector2 towerXZ) && Vector2.Distance(hintXZ, towerXZ) < 60f)
        {
            player.m_customData.Remove("skid_hint_" + uid);
            hint = null;
        }

        // The pin is dropped if the player removed it from the map, or if the note changed since
        // it was built.
        if (_hintPin != null && (!Pins(Minimap.instance).Contains(_hintPin) || _hintShown != hint))
        {
            // RemovePin is only called while the pin is still in the map's list.
            if (Pins(Minimap.instance).Contains(_hintPin))
                Minimap.instance.RemovePin(_hintPin);
            _hintPin = null;
        }

        if (_hintPin != null || hint == null || !TryXZ(hint, out Vector2 at)) return;
        _hintPin = Minimap.instance.AddPin(new Vector3(at.x, 0f, at.y), Minimap.PinType.Icon3, "", false, false, 0L, default(PlatformUserID));
        _hintPin.m_doubleSize = true;
        MapIcon.Apply(_hintPin);
        _hintShown = hint;
    }

    private void UpdatePin()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Minimap.instance == null)
        {
            _pin = null;
            if (_hintPin != null && Minimap.instance != null) Minimap.instance.RemovePin(_hintPin);
            _hintPin = null;
            return;
        }

        // A different Player object drops both pins, and they are rebuilt from that player's own
        // data.
        if (_pinFor != player)
        {
            _pin = null;
            if (_hintPin != null) Minimap.instance.RemovePin(_hintPin);
            _hintPin = null;
            _hintShown = null;
            _pinFor = player;
        }

        // A tower pin the player deleted is rebuilt from the stored position.
        if (_pin != null && !Pins(Minimap.instance).Contains(_pin)) _pin = null;

        UpdateHint(player);

        string key = PinKeyPrefix + ZNet.instance.GetWorldUID();
        player.m_customData.TryGetValue(key, out string stored);
        // The stored position is only written while a tower anchor is within 250 m.
        TowerAnchor anchor = TowerAnchor.Nearest(player.transform.position, 250f);
        if (anchor != null)
        {
            Vector3 at = anchor.transform.position;
            // Stored with one decimal in the invariant culture, for example "1234.6,-987.2". The
            // string comparison means a shift under the rounding never rewrites it.
            string here = string.Format(CultureInfo.InvariantCulture, "{0:F1},{1:F1}", at.x, at.z);
            if (stored != here)
            {
                // The found message is shown only when there was no stored position yet.
                if (stored == null)
                    player.Message(MessageHud.MessageType.Center, Loc.L("$skid_tower_found"), 0, null, false);
                // A changed position drops the old pin, so it is rebuilt at the new spot below.
                player.m_customData[key] = stored = here;
                if (_pin != null)
                {
                    Minimap.instance.RemovePin(_pin);
                    _pin = null;
                }
            }
        }

        // The pin comes from the stored data, so it stays even far from the tower and in later
        // sessions.
        if (_pin != null || stored == null) return;
        string[] parts = stored.Split(',');
        if (parts.Length != 2
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            return;

        Vector3 pos = new(x, 0f, z);
        string name = Loc.L("$skid_tower_pin");
        // old copies of the tower pin near the same spot go
        foreach (Minimap.PinData old in Pins(Minimap.instance).Where(q => q != null && q.m_name == name && q.m_type == Minimap.PinType.Icon3
                     && Vector2.Distance(new(q.m_pos.x, q.m_pos.z), new(x, z)) < 30f).ToList())
            Minimap.instance.RemovePin(old);

        _pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, name, false, false, 0L, default(PlatformUserID));
        _pin.m_doubleSize = true;
        MapIcon.Apply(_pin);
    }
}
