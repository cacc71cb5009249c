/*
 * Checks start-up and detection. A fresh run must log the start line and write every setting to
 * its config. Play fixes must hook in or come off by city size. SOD Performance must be found in
 * all three ways, with the shared fixes left to it. LogWatch must sum up what each BepInEx log
 * source wrote between two timestamps.
 */
using BepInEx.Logging;
using static SoDLoadFix.Tests.GameRun;

namespace SoDLoadFix.Tests;

public sealed class StartTests
{
    [Fact]
    public void StartLoadsThePluginWithEverySettingInItsConfig()
    {
        var game = new GameRun("Fixes.FastBreakerSearch=false");
        var log = game.Run("quit");
        Assert.Matches(@"Faster Loading 1\.2\.11 loaded; fact index: on; room visibility memory: on; .*breaker search: off in the config; .*far movement spread: waits for a city with 1000 citizens or more", log);
        Assert.Contains("DensityMod not installed", log);
        var cfg = File.ReadAllText(game.Config);
        // Settings are counted as lines starting with a word and " = "; there must be 29.
        Assert.Equal(29, System.Text.RegularExpressions.Regex.Matches(cfg, @"(?m)^\w+ = ").Count);
        Assert.Contains("FastBreakerSearch = false", cfg);
        Assert.Contains("## Worker threads for furnishing rooms", cfg);
        Assert.Contains("Faster Loading 1.2.11 loaded", File.ReadAllText(game.In("BepInEx", "LogOutput.log")));
    }

    [Fact]
    public void PlayFixesHookInForBigCitiesAndComeOffInSmallerOnes()
    {
        // The threshold is 250, so the 300-citizen city turns the play fixes on and the
        // 100-citizen one turns them off.
        var log = new GameRun("Play.PlayFixesFromCitizens=250").Run("new Town 300;menu;leave;new Small 100;quit");
        Assert.Contains("play fixes: this city has 300 citizens, they are used from 250: far movement spread on, citizen decision budget on, room content nearest first on", log);
        Assert.Contains("play fixes: this city has 100 citizens, they are used from 250: far movement spread off, citizen decision budget off, room content nearest first off", log);
        Assert.Contains("[host] menu: nothing", log);
    }

    [Fact]
    public void SodPerformanceIsFoundEveryWayAndGetsTheFixesBothMake()
    {
        var folder = new GameRun();
        Directory.CreateDirectory(folder.In("BepInEx", "plugins", "SODPerformance"));
        var log = folder.Run("quit");
        Assert.Contains("SOD Performance found (its folder in plugins): the fixes both mods have are left to it", log);
        Assert.Contains("fact index: on; room visibility memory: left to SOD Performance (RoomVisibilityCache)", log);
        Assert.Contains("breaker search: left to SOD Performance (breaker index)", log);
        Assert.Contains("far movement spread: left to SOD Performance (StaggerFarMovement)", log);
        // Handing a fix over leaves its config value alone: FastBreakerSearch stays true.
        Assert.Contains("FastBreakerSearch = true", File.ReadAllText(folder.Config));

        var dll = new GameRun();
        Directory.CreateDirectory(dll.In("BepInEx", "plugins", "other"));
        // Even an empty file with the DLL's name, in any plugins subfolder, counts as found.
        File.WriteAllText(dll.In("BepInEx", "plugins", "other", "SODPerformance.dll"), "");
        Assert.Contains("SOD Performance found (its DLL in plugins)", dll.Run("quit"));

        // A fresh temp folder laid out so the game folder is steamapps/common/Game and the
        // workshop content path sits beside it under steamapps.
        string steam = Path.Combine(Path.GetTempPath(), "sodloadfix-" + Guid.NewGuid().ToString("N")[..8], "steamapps");
        Directory.CreateDirectory(Path.Combine(steam, "workshop", "content", "986130", "3845007837"));
        // This constructor takes the game folder, so detection looks relative to that folder.
        Assert.Contains("SOD Performance found (its Steam Workshop folder)", new GameRun(Path.Combine(steam, "common", "Game"), Array.Empty<string>()).Run("quit"));
    }

    [Fact]
    public void LogWatchTellsWhatEachSourceWroteBetweenTwoMoments()
    {
        LogWatch.Start();
        var a = new ManualLogSource("alpha");
        var b = new ManualLogSource("beta");
        long before = System.Diagnostics.Stopwatch.GetTimestamp();
        // When nothing was logged between the two timestamps, Between reports "nothing written".
        Assert.Equal("nothing written", LogWatch.Between(before, System.Diagnostics.Stopwatch.GetTimestamp(), 3));
        a.LogInfo("first line\nsecond line");
        // This warning checks that the user profile folder is shown as ~ and that long text is
        // cut: "in ~/x " plus 53 y's is 60 characters.
        b.LogWarning("in " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/x " + new string('y', 80));
        a.LogInfo("later");
        long after = System.Diagnostics.Stopwatch.GetTimestamp();
        // Logged after the closing timestamp, so it falls outside the window.
        new ManualLogSource("gamma").LogInfo("too late");
        // Each source shows its count and the start of its first message up to the newline, so
        // alpha's two messages give "2x 'first line'".
        Assert.Equal("alpha 2x 'first line', beta 1x 'in ~/x " + new string('y', 53) + "'", LogWatch.Between(before, after, 3));
        // With a limit of 1, only the first source is named and the rest are counted as "1 more".
        Assert.Equal("alpha 2x 'first line', 1 more", LogWatch.Between(before, after, 1));
    }
}
