// Stand-in of BepInEx, written from the mod's calls: the plugin base class and paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    public ConfigFile Config { get; }
    public ManualLogSource Logger { get; }
    public BepInPlugin Info { get; }

    protected BaseUnityPlugin()
    {
        Info = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
        Logger = new ManualLogSource(Info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
    }
}

public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    static Paths() => Set(Directory.GetCurrentDirectory());

    // host side: the game's folder; the BepInEx, config and plugins folders are made in it
    public static void SetGameRoot(string path)
    {
        Set(path);
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
    }

    private static void Set(string path)
    {
        GameRootPath = Path.GetFullPath(path);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }
}
