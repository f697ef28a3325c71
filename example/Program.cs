// The example plays the hosts' part: BepInEx's stand-in loads the plugin from the built Skidbladnir assembly into the
// game's stand-in, the title screen shows, the world "Example" starts as server (unless the mod's autotest started its
// own), then each typed line goes to the game's console, or plays the keyboard and mouse:
//   wait SECONDS | key BUTTON [SECONDS] | build PIECE | look NAME | look X Y Z | give ITEM [AMOUNT] | map | where
// The game folder is ./game, or the folder SKID_GAME names.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

var game = Path.GetFullPath(Environment.GetEnvironmentVariable("SKID_GAME") ?? "game");
Terminal.Output += Console.WriteLine;
Chat.NpcSaid += (who, text) => Console.WriteLine($"{Utils.GetPrefabName(who.name)} says: {text}");
MessageHud.Shown += (type, text) => Console.WriteLine($"[{type}] {Localization.instance.Localize(text)}");
Hud.HoverShown += text => Console.WriteLine("(looking at) " + System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " | "));

Chainloader.Initialize(game);
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Skidbladnir.dll"));
GameHost.Boot(Path.Combine(game, "saves"));
GameHost.Run(3f);
GameHost.StartWorld();
GameHost.Run(10f); // the world loads

string line;
while (!Application.quitRequested && (line = Console.ReadLine()) != null)
{
    var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    float.TryParse(w.Length > 1 ? w[^1] : "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n);
    switch (w[0])
    {
        case "wait": GameHost.Run(n); break;
        case "key": GameHost.Key(w.Length > 1 ? w[1] : "", w.Length > 2 ? n : 0f); break;
        case "build": if (!GameHost.Build(w.Length > 1 ? w[1] : "")) Console.WriteLine("The hammer (equipped) offers no " + (w.Length > 1 ? w[1] : "piece")); break;
        case "map":
            var map = Minimap.instance;
            if (map != null) Console.WriteLine($"Map ({map.m_mode}) on ({map.m_mapCenter.x:F0}, {map.m_mapCenter.z:F0}), pins: "
                                               + string.Join(", ", map.Pins.Select(p => $"{p.m_type} at ({p.m_pos.x:F0}, {p.m_pos.z:F0})")));
            break;
        case "where":
            var me = Player.m_localPlayer;
            if (me != null) Console.WriteLine($"At {me.transform.position:F1}" + (me.GetStandingOnShip() is Ship ship ? ", on the deck of " + Utils.GetPrefabName(ship.name) : ""));
            break;
        case "give": if (!GameHost.Give(w.Length > 1 ? w[1] : "", w.Length > 2 ? (int)n : 1)) Console.WriteLine("No such item: " + (w.Length > 1 ? w[1] : "")); break;
        case "look":
            if (GameHost.TryPoint(w, 1, out var point)) GameHost.Look(point);
            else if (!GameHost.Look(w.Length > 1 ? w[1] : "")) Console.WriteLine("Nothing called " + (w.Length > 1 ? w[1] : "") + " here");
            break;
        default: GameHost.Console(line.Trim()); GameHost.Step(); break;
    }
}
GameHost.Shutdown();
