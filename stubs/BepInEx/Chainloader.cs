// Stand-in of BepInEx, written from the mod's calls: the chainloader that loads the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new();
    public static GameObject ManagerObject { get; private set; }

    // host side: a fresh BepInEx for the game in that folder, once per session
    public static void Initialize(string gameRoot)
    {
        Paths.SetGameRoot(gameRoot);
        Logger.Start(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        lock (Logger.Sources)
            Logger.Sources.RemoveAll(s => s != Logger.BepInExLog && s != Logger.UnityLog);
        if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
        PluginInfos.Clear();
        ManagerObject = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
    }

    // host side: each plugin of the assembly becomes a component of the manager object (its Awake runs)
    public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
    {
        if (ManagerObject == null) throw new InvalidOperationException("Chainloader.Initialize has not been called");
        Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
        var loaded = new List<BaseUnityPlugin>();
        var types = assembly.GetTypes()
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        foreach (Type type in types)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            if (PluginInfos.ContainsKey(meta.GUID)) continue;
            Logger.BepInExLog.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[meta.GUID] = plugin;
                loaded.Add(plugin);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException { InnerException: not null } ? e.InnerException : e;
                Logger.BepInExLog.LogError($"Error loading [{meta.Name} {meta.Version}]: {inner}");
            }
        }
        return loaded;
    }
}
