/*
 * Checks start-up through Session. The first test starts without a world, reads the config file
 * the plugin wrote, edits three values, and starts again in the same folder to read them back. The
 * second test checks that a console cheat answers only after devcommands.
 */
using System.IO;
using Xunit;

namespace Skidbladnir.Tests;

public class StartTests
{
    [Fact]
    public void PluginWritesItsConfigAndReadsItBackClampedOnTheNextStart()
    {
        string game, file;
        using (var s = new Session(world: false))
        {
            game = s.Game;
            file = Path.Combine(game, "BepInEx", "config", SkidbladnirPlugin.Guid + ".cfg");
            var text = File.ReadAllText(file);
            Assert.Contains("[Flight]", text);
            Assert.Contains("## Airspeed in m/s at full speed, before wind.", text);
            Assert.Contains("# Acceptable value range: From 0.5 to 50", text);
            Assert.Contains("SpeedFull = 12", text);
            Assert.Contains("HookAmount = 4", text);
            Assert.Contains("Head = Hood", text);
            // The edits set SpeedFull to 99, above its 0.5 to 50 range, and Head to Crown. The
            // next start is expected to read SpeedFull as 50 and Head as Bare, and to keep
            // HookAmount at 6.
            File.WriteAllText(file, text.Replace("SpeedFull = 12", "SpeedFull = 99").Replace("HookAmount = 4", "HookAmount = 6")
                .Replace("Head = Hood", "Head = Crown"));
        }
        using (var s = new Session(game, world: false))
        {
            Assert.Equal(50f, s.Setting("Flight", "SpeedFull"));
            Assert.Equal(6, s.Setting("Quest", "HookAmount"));
            Assert.Equal("Bare", s.Setting("Ivaldi", "Head"));
        }
    }

    [Fact]
    public void ConsoleCheatRunsOnlyAfterDevcommands()
    {
        using var s = new Session();
        Assert.Contains("No zeppelin nearby.", s.Console("skid_info"));
        // skid_info answers before devcommands, but skid_sites must not: its reply lacks the
        // no-tower line until devcommands has run.
        var refused = s.Console("skid_sites");
        Assert.DoesNotContain("No tower raised yet.", refused);
        s.Console("devcommands");
        Assert.Contains("No tower raised yet.", s.Console("skid_sites"));
    }
}
