/*
 * Runs the in-game waymark test as one coroutine, in order. It checks what share of dvergr guard
 * towers roll a waymark, and it checks the layout and save tools on a waymark placed by hand. It
 * then forces a waymark into the tower nearest the current site, photographs it from three sides,
 * reads it, and checks the stored hint and the open map. Along the way it changes the waymark
 * chance config, the design file, the environment debug settings, the camera override and the
 * player's custom data, and it puts each back afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Skidbladnir;

internal partial class AutoTest : MonoBehaviour
{
    // waymarks in the dvergr guard towers: how many get one, the layout tools, and reading one
    private IEnumerator WaymarkSteps(Player player)
    {
        List<ZoneSystem.LocationInstance> towers = ZoneSystem.instance.GetLocationList().Where(Waymark.IsOutpost).ToList();
        // Counts the towers whose positional roll falls below the configured chance; with the
        // check below, 30 towers pass only with 7 to 14 marked, since 30/5 = 6 and 30/2 = 15.
        int marked = towers.Count(l => Waymark.Roll(l.m_position) < SkidbladnirPlugin.WaymarkChance.Value);
        Check("dvergr guard towers in this world, about a third with a waymark",
            towers.Count > 0 && marked > towers.Count / 5 && marked < towers.Count / 2,
            string.Format("{0} of {1} at chance {2:F2}", marked, towers.Count, SkidbladnirPlugin.WaymarkChance.Value));
        // Without towers the nearest-tower lookup further down would call First on an empty list
        // and throw, so the test stops here.
        if (towers.Count == 0) yield break;

        // The existing design file is kept so it can be written back once the save step has
        // overwritten it.
        string savedDesign = File.Exists(Waymark.DesignFile) ? File.ReadAllText(Waymark.DesignFile) : null;
        Vector3 spot = FlatSpots(player.transform.position, 1, 400f).FirstOrDefault();
        yield return Tp(player, new Vector3(spot.x, WorldGenerator.instance.GetHeight(spot.x, spot.z) + 1f, spot.z), true);
        yield return new WaitForSeconds(2f);

        // Facing is reset so the player looks along world +Z, the same axis used for the spot
        // ahead below.
        player.transform.rotation = Quaternion.identity;
        string layout = Waymark.SpawnLayout(player);
        Note(layout);
        yield return new WaitForSeconds(4f);

        Vector3 ahead = player.transform.position + Vector3.forward * 50f;
        ahead.y = ZoneSystem.instance.GetGroundHeight(ahead);
        // The offset of 3 on x and z and the 90 degree yaw are the numbers the save check looks
        // for in the written file.
        GameObject placed = UnityEngine.Object.Instantiate(Waymark.Prefab, ahead + new Vector3(3f, 0.5f, 3f), Quaternion.Euler(0f, 90f, 0f));
        yield return new WaitForSeconds(1f);

        Check("the layout command puts the guard towers in a row", layout.Contains("guard towers in a row"), layout);
        Check("the waymark has the rune tablet's model", placed.transform.Find("Model") != null && placed.GetComponentsInChildren<Renderer>().Length != 0, "");
        string saved = Waymark.SaveLayout();
        string written = File.Exists(Waymark.DesignFile) ? File.ReadAllText(Waymark.DesignFile) : "";
        // Expects a field formatted as 3.000 and a yaw of 90.0, matching the offset and rotation
        // the waymark was placed with.
        Check("save writes the waymark's spot in its tower", written.Contains(";3.000;") && written.Contains(";90.0"), saved);
        ZNetScene.instance.Destroy(placed);
        if (savedDesign != null)
            File.WriteAllText(Waymark.DesignFile, savedDesign);
        else
            File.Delete(Waymark.DesignFile);

        // Picks the tower closest to the site the test is currently on.
        ZoneSystem.LocationInstance tower = towers.OrderBy(l => Vector3.Distance(l.m_position, SkidWorld.Sites[SiteIndex])).First();
        Vector3 origin = tower.m_position;
        Waymark.ReloadDesign();
        bool hasDesign = Waymark.HasDesignFor(tower.m_location.m_prefabName);
        // A tower prefab without a design gets a temporary spot, so a waymark can still appear
        // there; the reload after the wait drops it again.
        if (!hasDesign)
            Waymark.OverrideDesign(tower.m_location.m_prefabName, new Vector3(1.5f, 0.6f, 1.5f), 0f);
        Note(tower.m_location.m_prefabName + ": " + (hasDesign ? "the built-in design" : "a stand-in spot"));
        float chance = SkidbladnirPlugin.WaymarkChance.Value;
        // Chance 1 makes this tower get a waymark whatever its roll; the old value is restored
        // right after the wait.
        SkidbladnirPlugin.WaymarkChance.Value = 1f;
        // Arrives about 43 m off the tower and 10 m up, close enough for its zone to load and
        // spawn the waymark.
        yield return Tp(player, origin + new Vector3(30f, 10f, 30f), true);

        Waymark found = null;
        // The lambda stores the nearest waymark within 20 m of the tower origin and keeps polling
        // for up to 60 seconds until one exists.
        yield return WaitFor(() => (found = UnityEngine.Object.FindObjectsByType<Waymark>(FindObjectsSortMode.None)
            .Where(w => w != null && Vector3.Distance(w.transform.position, origin) < 20f)
            .OrderBy(w => Vector3.Distance(w.transform.position, origin))
            .FirstOrDefault()) != null, 60f);

        SkidbladnirPlugin.WaymarkChance.Value = chance;
        Waymark.ReloadDesign();
        Check("a waymark is set in the guard tower, by the design", found != null,
            found != null ? string.Format("{0}, {1:F1} m from its origin", tower.m_location.m_prefabName, Vector3.Distance(found.transform.position, origin)) : tower.m_location.m_prefabName);
        if (found == null) yield break;

        Transform t = found.transform;
        yield return Tp(player, t.position + t.forward * 2f + Vector3.up * 0.5f, false);
        yield return new WaitForSeconds(3f);

        EnvMan env = EnvMan.instance;
        // Weather and time of day are pinned so the screenshots come out the same on every run.
        env.m_debugEnv = "Clear";
        env.m_debugTimeOfDay = true;
        env.m_debugTime = 0.45f;
        Vector3 focus = t.position + Vector3.up * 0.5f;
        Hud.instance.gameObject.SetActive(false);
        // Puts the camera 2.2 m in front, 0.6 m to the right and 0.5 m above the focus, looking
        // back at it; the next two shots use the back and a wider view of the room.
        CamPos = focus + t.forward * 2.2f + t.right * 0.6f + Vector3.up * 0.5f;
        CamRot = Quaternion.LookRotation(focus - CamPos.Value);
        yield return new WaitForSeconds(3f);
        yield return Shot("waymark_front");

        CamPos = focus - t.forward * 2.2f + t.right * 0.6f + Vector3.up * 0.5f;
        CamRot = Quaternion.LookRotation(focus - CamPos.Value);
        yield return new WaitForSeconds(1.5f);
        yield return Shot("waymark_back");

        CamPos = focus - t.forward * 5f + Vector3.up * 1.5f;
        CamRot = Quaternion.LookRotation(focus - CamPos.Value);
        yield return new WaitForSeconds(1.5f);
        yield return Shot("waymark_room");

        // Clearing the override gives the camera back to the game.
        CamPos = null;
        Hud.instance.gameObject.SetActive(true);
        // The hint is stored under a key per world; it is removed first, so the wait below passes
        // only on a fresh write from Interact.
        string key = "skid_hint_" + ZNet.instance.GetWorldUID().ToString();
        player.m_customData.Remove(key);
        found.Interact(player, false, false);
        yield return WaitFor(() => player.m_customData.ContainsKey(key), 10f);

        Vector3 site = SkidWorld.Sites.OrderBy(s => Vector3.Distance(s, origin)).First();
        player.m_customData.TryGetValue(key, out string hint);
        // The stored hint must equal the nearest site's x and z at one decimal in invariant
        // culture; a site at (120.26, -64.0) gives "120.3,-64.0".
        Check("reading it marks the nearest site", hint == string.Format(CultureInfo.InvariantCulture, "{0:F1},{1:F1}", site.x, site.z), hint ?? "nothing");
        yield return new WaitForSeconds(3f);

        Check("and opens the map on it", Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large, "");
        yield return Shot("waymark_map");

        // Closes the large map and undoes the remaining test changes.
        if (Minimap.instance != null)
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        player.m_customData.Remove(key);
        env.m_debugTimeOfDay = false;
        env.m_debugEnv = "";
    }
}
