/*
 * Runs the mod's autotest once per trigger through AutotestTests.Run, each time as a separate
 * example game process, and checks the report's PASS lines and the files that run writes. A
 * trigger's first word picks the run and its second word names the folder under Skidbladnir/test
 * that receives its shots and text files. The lookup run has no second word and writes to a folder
 * called lookup.
 */
using System.IO;
using Xunit;

namespace Skidbladnir.Tests;

/// <summary>The autotest's other runs, each started by its trigger file in the example as its maker starts it.</summary>
public class AutotestRunsTests
{
    /// <summary>
    /// Joins the game folder with Skidbladnir/test/&lt;folder&gt;; for example, game and "w1" give
    /// game/Skidbladnir/test/w1.
    /// </summary>
    private static string Shots(string game, string folder) => Path.Combine(game, "Skidbladnir", "test", folder);

    [Fact]
    public void WaymarkRunSetsAWaymarkByTheDesignAndReadingItShowsTheSite()
    {
        var (report, game) = AutotestTests.Run("waymark w1");
        Assert.Contains("RESULT: PASS", report);
        // Each check must appear after PASS and two spaces, so a check that failed or never ran
        // fails the test.
        foreach (var check in new[] { "the layout command puts the guard towers in a row", "save writes the waymark's spot in its tower",
                     "a waymark is set in the guard tower, by the design", "reading it marks the nearest site", "and opens the map on it" })
            Assert.Contains("PASS  " + check, report);
        Assert.True(File.Exists(Path.Combine(Shots(game, "w1"), "waymark_map.png")));
    }

    [Fact]
    public void IvaldiRunFindsHimClearOfShipAndTowerAndWritesTheDvergrAndHisPoses()
    {
        var (report, game) = AutotestTests.Run("ivaldi i1 hands sweep pose");
        Assert.Contains("RESULT: PASS", report);
        Assert.Contains("PASS  Ivaldi clears the ship and the tower wherever he wanders", report);
        Assert.Contains("Dvergr bodies (3)", File.ReadAllText(Path.Combine(Shots(game, "i1"), "dverger.txt")));
        foreach (var shot in new[] { "pose_b40_i0_d0_front", "hand_side", "hood_front", "default_ship_wide" })
            Assert.True(File.Exists(Path.Combine(Shots(game, "i1"), shot + ".png")), shot);
    }

    [Fact]
    public void LookupRunListsTheLoreStonesAndTheDvergrRooms()
    {
        var (report, game) = AutotestTests.Run("lookup");
        Assert.Contains("RESULT: PASS", report);
        var lookup = File.ReadAllText(Path.Combine(Shots(game, "lookup"), "lookup.txt"));
        foreach (var kind in new[] { "prefab RuneStone", "prefab Vegvisir", "prefab Lore", "prefab dvergr_text", "room dvergrtown_hall" })
            Assert.Contains(kind, lookup);
    }

    [Fact]
    public void RefsRunComposesEachLocationAndPhotographsIt()
    {
        var (report, game) = AutotestTests.Run("refs r1");
        Assert.Contains("RESULT: PASS", report);
        var text = File.ReadAllText(Path.Combine(Shots(game, "r1"), "composition.txt"));
        // The whole line is compared, spacing and decimals included: one decimal for the
        // location's size and centre, and two for each part.
        Assert.Contains("== Mistlands_GuardTower1_new: 7 parts, size (6.4, 9.4, 6.4), centre (0.0, 4.7, 0.0)", text);
        Assert.Contains("   dvergrrunestone size (1.40, 2.40, 1.00) at (0.00, 1.80, 3.00)", text);
        var layout = File.ReadAllLines(Path.Combine(Shots(game, "r1"), "layouts", "Mistlands_DvergrBossEntrance1.txt"));
        Assert.Contains("wall_north;0.000;3.500;6.000;0.0000;0.0000;0.0000;1.0000", layout);
        // Exactly eleven layout files must be written, one of them the
        // Mistlands_DvergrBossEntrance1 file read above.
        Assert.Equal(11, Directory.GetFiles(Path.Combine(Shots(game, "r1"), "layouts")).Length);
        Assert.True(File.Exists(Path.Combine(Shots(game, "r1"), "Mistlands_GuardTower1_new_a.png")));
    }
}
