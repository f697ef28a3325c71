using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// Looks-only visual effects. Play() spawns the first of the candidate prefabs that exists;
/// the choice is cached per candidate list.
/// </summary>
internal static class Fx
{
    private static readonly Dictionary<string, GameObject> Chosen = new Dictionary<string, GameObject>();

    public static void Play(string[] names, Vector3 pos, Quaternion rot)
    {
        // The cache is keyed by the first name only, so two lists that share a first entry share
        // one pick.
        string key = names[0];
        if (!Chosen.TryGetValue(key, out GameObject pick))
        {
            pick = names.Select(n => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null)
                .FirstOrDefault(p => p != null);
            // A miss is cached as well, so each list is looked up and logged only once.
            Chosen[key] = pick;
            SkidbladnirPlugin.Log.LogInfo("Effect for " + key + ": " + (pick != null ? pick.name : "none found"));
        }
        if (pick == null)
            return;
        // The effect is local only: its network views are kept from initialising and removed.
        bool prev = ZNetView.m_forceDisableInit;
        // Restored in finally, so a failed Instantiate cannot leave every later network view
        // uninitialised.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            go = Object.Instantiate(pick, pos, rot);
        }
        finally
        {
            ZNetView.m_forceDisableInit = prev;
        }
        foreach (ZNetView nv in go.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.Destroy(nv);
        // Every effect is removed after 10 s, whatever it is.
        Object.Destroy(go, 10f);
    }
}
