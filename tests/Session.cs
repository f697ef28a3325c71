using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skidbladnir.Tests;

/// <summary>The game as the example starts it: BepInEx's stand-in loads the built plugin, the title screen shows, and
/// (unless told not to) the world starts as server. Disposing it unloads the plugin and the world; the next Session is
/// the same game process loading the plugin again, so what the game and the plugin keep for the whole process stays.</summary>
internal sealed class Session : IDisposable
{
    public readonly string Game;
    public readonly List<string> Output = new();

    public Session(string game = null, bool world = true)
    {
        // A fresh temp folder unless one is passed in; passing the previous Session's folder lets
        // a new Session read the config that one wrote.
        Game = game ?? Directory.CreateTempSubdirectory("skid").FullName;
        // Subscribed before the plugin loads, so output printed during startup is captured too.
        Terminal.Output += Output.Add;
        Chainloader.Initialize(Game);
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Skidbladnir.dll"));
        GameHost.Boot(Path.Combine(Game, "saves"));
        if (!world) return;
        // The title screen runs for 3 s before the world starts.
        GameHost.Run(3f);
        GameHost.StartWorld();
        GameHost.Run(1f);
    }

    public ConfigFile Config => Chainloader.PluginInfos[SkidbladnirPlugin.Guid].Config;
    public object Setting(string section, string key) => Config[new ConfigDefinition(section, key)].BoxedValue;

    /// <summary>A console line, and what the console answered.</summary>
    public string Console(string line)
    {
        // Only lines printed after this point count, so output that arrives after the call returns
        // is not included.
        int from = Output.Count;
        GameHost.Console(line);
        return string.Join("\n", Output.Skip(from));
    }

    public void Dispose()
    {
        // Unsubscribed first, so the next Session's output does not also land in this list.
        Terminal.Output -= Output.Add;
        // Destroying the manager object unloads the plugin.
        UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
        GameHost.Shutdown();
    }
}
