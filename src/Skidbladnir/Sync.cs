/*
 * Carries the server's shared settings to each client and puts the player's own values back
 * afterwards. The RPC is registered on every new connection, and the server answers each peer's
 * info with a package built by Pack: the version, an entry count, then section/key/value triples.
 * RPC_Sync reads these in that order, records each touched entry's own value in Saved and applies
 * the server's. Restore writes those values back when ZNet is destroyed. A version mismatch waits
 * in _pending until Update finds a player and a HUD to show it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// The server's settings for every player: sent when a player connects, used for the session and given back when the
/// player leaves. The sections in <see cref="LocalSections"/> stay each player's own.
/// </summary>
internal class Sync : MonoBehaviour
{
    private const string Rpc = "Skidbladnir_Sync";
    private const string Version = "1.0.2";
    private static readonly HashSet<string> LocalSections = new() { "Ivaldi", "Dev" };
    /// <summary>Settings (section.key) that are only read at game start.</summary>
    private static readonly HashSet<string> RestartOnly = new() { "Tower.UseGeneratedTower", "Elder Gjall.Scale", "Elder Gjall.HealthMultiplier" };
    /// <summary>The player's own values of the settings the server changed, to give back on leaving.</summary>
    private static readonly Dictionary<ConfigEntryBase, string> Saved = new();
    /// <summary>
    /// Set by the RPC handler; Update shows it and clears it once both the local player and
    /// MessageHud exist.
    /// </summary>
    private static string _pending;
    internal static string ServerVersion;

    private static ConfigFile Config => SkidbladnirPlugin.Cfg;

    private void Update()
    {
        if (_pending == null || Player.m_localPlayer == null || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _pending, 0, null, false, true);
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, _pending, 0, null, false);
        _pending = null;
    }

    private static ZPackage Pack()
    {
        ZPackage pkg = new();
        pkg.Write(Version);
        List<ConfigEntryBase> entries = new();
        foreach (ConfigDefinition def in Config.Keys)
            if (!LocalSections.Contains(def.Section))
                entries.Add(Config[def]);
        pkg.Write(entries.Count);
        foreach (ConfigEntryBase entry in entries)
        {
            pkg.Write(entry.Definition.Section);
            pkg.Write(entry.Definition.Key);
            // Where Saved holds an entry's own value, that value is sent instead of one borrowed
            // from an earlier sync.
            pkg.Write(Saved.TryGetValue(entry, out string own) ? own : entry.GetSerializedValue());
        }
        return pkg;
    }

    private static void RPC_Sync(ZRpc rpc, ZPackage pkg)
    {
        // The server never applies its own package; only clients do.
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;

        ServerVersion = pkg.ReadString();
        if (ServerVersion != Version)
        {
            string msg = "Skidbladnir: the server has version " + ServerVersion + ", you have " + Version + ". Install the server's Skidbladnir.dll, or the tower, Ivaldi and the zeppelin may not work.";
            SkidbladnirPlugin.Log.LogError(msg);
            _pending = msg;
        }

        ConfigFile config = Config;
        bool save = config.SaveOnConfigSet;
        // With saving off, the server's values change the entries in memory only and are not
        // written to the player's config file. The finally block restores the flag even if reading
        // fails.
        config.SaveOnConfigSet = false;
        int count = pkg.ReadInt();
        int differ = 0;
        List<string> restart = new();
        try
        {
            for (int i = 0; i < count; i++)
            {
                string section = pkg.ReadString();
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                if (LocalSections.Contains(section)) continue;
                ConfigDefinition def = new(section, key);
                if (!config.ContainsKey(def)) continue;
                ConfigEntryBase entry = config[def];
                string mine = Saved.TryGetValue(entry, out string own) ? own : entry.GetSerializedValue();
                // Only the first sync stores a value, so a second package cannot replace the
                // player's real setting with an earlier server one.
                if (!Saved.ContainsKey(entry)) Saved[entry] = mine;
                if (entry.GetSerializedValue() == value) continue;
                entry.SetSerializedValue(value);
                differ++;
                // The check is against the player's own value, so an entry already changed by an
                // earlier sync is still listed when the server differs from the player.
                if (RestartOnly.Contains(section + "." + key) && value != mine)
                    restart.Add("[" + section + "] " + key);
            }
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }

        SkidbladnirPlugin.Log.LogInfo($"Using the server's Skidbladnir settings (server {ServerVersion}): {count} received, {differ} differ from yours");
        if (restart.Count > 0)
            SkidbladnirPlugin.Log.LogWarning("These server settings only take effect at game start; yours stay in use this session: " + string.Join(", ", restart));
    }

    internal static void Restore()
    {
        // When nothing was overwritten, ServerVersion is left as it is.
        if (Saved.Count == 0) return;
        ConfigFile config = Config;
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (KeyValuePair<ConfigEntryBase, string> kv in Saved)
                kv.Key.SetSerializedValue(kv.Value);
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }

        // Clearing after the write-back lets the next session record the player's values afresh.
        Saved.Clear();
        ServerVersion = null;
        SkidbladnirPlugin.Log.LogInfo("Back to your own Skidbladnir settings");
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Rpc, RPC_Sync);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class SendPatch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || rpc == null || !rpc.IsConnected()) return;
            // Runs only on the server, in reply to the connection that sent its peer info.
            rpc.Invoke(Rpc, Pack());
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class LeavePatch
    {
        private static void Postfix()
        {
            Restore();
        }
    }
}
