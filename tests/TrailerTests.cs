/*
 * Runs the autotest's "trailer v1" reel and checks that it passed with no per-frame error line. It
 * checks the frames folder holds as many f*.jpg files as the report counts. It also checks the
 * shot list's 25 shots, their first and last names, and that each appears in the report.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Skidbladnir.Tests;

/// <summary>The autotest's trailer: every shot of the reel set up and rendered, frame by frame, through the trigger file.</summary>
public class TrailerTests
{
    [Fact]
    public void TrailerRendersEveryShotsFramesAndListsTheShots()
    {
        var (report, game) = AutotestTests.Run("trailer v1");
        Assert.Contains("RESULT: PASS", report);
        Assert.DoesNotMatch(@"shot \S+ frame \d+: ", report);
        var frames = int.Parse(Regex.Match(report, @"PASS  trailer frames rendered  \((\d+) frames").Groups[1].Value);
        var dir = Path.Combine(game, "Skidbladnir", "trailer", "v1");
        Assert.Equal(frames, Directory.GetFiles(Path.Combine(dir, "frames"), "f*.jpg").Length);
        var shots = File.ReadAllLines(Path.Combine(dir, "shots.csv")).Skip(1).Select(l => l.Split(',')).ToList();
        Assert.Equal(25, shots.Count);
        Assert.Equal(new[] { "01_mist_sea", "25_gammeltroll" }, new[] { shots[0][0], shots[^1][0] });
        // The last shot's third column, read as seconds at 30 frames each, must equal the rendered
        // frame count. For example, 60.5 gives 1815 frames.
        Assert.Equal((int)Math.Round(float.Parse(shots[^1][2], CultureInfo.InvariantCulture) * 30f), frames);
        foreach (var s in shots) Assert.Contains($"shot {s[0]}: ", report);
    }
}
