/*
 * Drives the autotest end to end. Run makes a fresh temporary game folder, drops the trigger file
 * and any settings into BepInEx, starts example.dll as its own dotnet process pointed at that
 * folder, waits for the process to quit and returns the report text. The tests then read the PASS
 * and FAIL lines and the files left behind. One test compares two runs in which the blueprint
 * should change the tower that is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Skidbladnir.Tests;

/// <summary>The mod's own autotest, run as its maker runs it: the trigger file in a new game folder, then the example
/// (a game process of its own) until the test quits the game.</summary>
public class AutotestTests
{
    /// <summary>The report the run leaves in BepInEx/SkidbladnirTest.txt, and the game folder.</summary>
    internal static (string report, string game) Run(string trigger, string settings = null)
    {
        // A new folder for every call, so runs never see each other's reports or shots.
        var game = Directory.CreateTempSubdirectory("skidtest").FullName;
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", AutoTestFile), trigger);
        // The settings are written into the config file named by the plugin's Guid before the
        // process starts, so they are already in place when the game comes up.
        if (settings != null) File.WriteAllText(Path.Combine(game, "BepInEx", "config", SkidbladnirPlugin.Guid + ".cfg"), settings);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        start.Environment["SKID_GAME"] = game;
        using var example = Process.Start(start);
        // Both streams are redirected and drained by empty handlers, because a redirected stream
        // that nobody reads can fill its pipe and stall the child process.
        example.OutputDataReceived += (_, _) => { };
        example.ErrorDataReceived += (_, _) => { };
        example.BeginOutputReadLine();
        example.BeginErrorReadLine();
        example.StandardInput.WriteLine("wait 3000");
        // Closing stdin after the single wait command gives the example no further input; the run
        // ends only when the test quits the game, within the 15 minutes allowed.
        example.StandardInput.Close();
        Assert.True(example.WaitForExit(TimeSpan.FromMinutes(15)), "the game quits by itself");
        var report = Path.Combine(game, "BepInEx", "SkidbladnirTest.txt");
        // A missing report becomes an empty string, so the callers' Contains checks fail with a
        // readable message rather than a file exception.
        return (File.Exists(report) ? File.ReadAllText(report) : "", game);
    }

    private const string AutoTestFile = "skidbladnir_autotest.txt";

    [Fact]
    public void DefaultRunAtASitePlaysTheQuestToTheEndAndPasses()
    {
        var (report, game) = Run("site 1 steps");
        Assert.Contains("RESULT: PASS", report);
        foreach (var check in new[] { "tower sites picked", "the tower raised at the site and built", "the ground levelled and the footprint clear of trees",
                     "walking up onto the tower", "Ivaldi there, on the deck", "the hull given", "the hooks given", "the toxin given",
                     "the ballistas shown and loaded", "elder gjall captured on both sides", "the ship operational and the recipe unlocked",
                     "flight at the helm", "a bombing run", "a waymark is set in the guard tower, by the design", "reading it marks the nearest site" })
            Assert.Contains("PASS  " + check, report);
        // Running consumes the trigger file, so it must be gone afterwards.
        Assert.False(File.Exists(Path.Combine(game, "BepInEx", AutoTestFile)));
        Assert.True(File.Exists(Path.Combine(game, "Skidbladnir", "test", "steps", "5_flight.png")));
    }

    [Fact]
    public void AFailingStepOrAnExceptionMakesTheResultFail()
    {
        var (report, _) = Run("site 99");
        // Site 99 leaves only one check passed and one failed, and either failure makes the whole
        // result FAIL.
        Assert.Contains("RESULT: FAIL  (1 passed, 1 failed)", report);
        Assert.Contains("FAIL  tower sites picked", report);
        (report, _) = Run("site 0", "[Quest]\nHullCost = Nothing:1\n");
        Assert.Contains("RESULT: FAIL", report);
        Assert.Contains("FAIL  no exceptions during the test", report);
    }

    [Fact]
    public void TourPhotographsTheTowerAndShipAndNoblueprintBuildsWithoutTheBlueprint()
    {
        var (report, game) = Run("tour t1");
        Assert.Contains("RESULT: PASS", report);
        Assert.Equal(8, Directory.GetFiles(Path.Combine(game, "Skidbladnir", "test", "t1"), "*.png").Length);
        Assert.Contains(File.ReadAllLines(Path.Combine(game, "BepInEx", "SkidTowerParts.txt")), l => l.StartsWith("blackmarble_2x2x2: "));
        var (plain, _) = Run("tour noblueprint");
        Assert.Contains("RESULT: PASS", plain);
        // Pieces returns the digits inside "(N pieces)", or an empty string when that line is
        // missing, so two missing lines also fail this check; the blueprint must change the piece
        // count.
        Assert.NotEqual(Pieces(report), Pieces(plain));
    }

    private static string Pieces(string report) => Regex.Match(report, @"tower raised and built  \((\d+) pieces\)").Groups[1].Value;
}
