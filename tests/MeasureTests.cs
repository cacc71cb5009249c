/*
 * Checks measuring mode. It must time the load and other mods' patches and write exactly one
 * report for each trigger: arrival settling, the report key, a new city load and leaving. The
 * compare key and Quick Menu entries must switch every fix off and back on, with the switch checks
 * that follow.
 */
using static SoDLoadFix.Tests.GameRun;

namespace SoDLoadFix.Tests;

public sealed class MeasureTests
{
    [Fact]
    public void MeasuringTimesTheLoadAndWritesItsReportsWithTheArrivalAndPlayFilled()
    {
        // PlayFixesFromCitizens=0 lets the play fixes run in these small cities, and DensityMod
        // gives measuring one foreign patch to time.
        var game = new GameRun("Measure.Enabled=true", "Play.PlayFixesFromCitizens=0").WithDensityMod();
        var log = game.Run("new Town 200;play 68;key ctrl+shift+x;play 1;new Other 100;play 1;leave;quit");
        Assert.Contains("measuring: timing 1 patches of other mods on the game", log);
        Assert.Contains("[LOADFIX] interiors done: ", log);
        Assert.Matches(@"load took [\d.]+ s: ", log);
        Assert.Contains("[LOADFIX] route caches: ", log);
        foreach (var why in new[] { "the arrival settled", "key", "a new city load began", "left the city" })
            Assert.Single(game.Reports, r => r.Contains("written because: " + why));
        var settled = game.Reports.Single(r => r.Contains("written because: the arrival settled"));
        // Arrival has to settle between 60 and 79 s, which falls inside the 68 s played before the
        // key press.
        Assert.Matches(@"== arrival: settled after (6\d|7\d) s", settled);
        Assert.Matches(@"== arrival, all frames until it settled\n   \d+ s of play, \d+ frames", settled.Replace("\r", ""));
        var key = game.Reports.Single(r => r.Contains("written because: key"));
        Assert.Matches(@"== play with our fixes ON\n   \d+ s of play, \d+ frames", key.Replace("\r", ""));
        Assert.Matches(@"== worst frames in play\n   at +\d+ s: +\d+ ms, fixes on", key.Replace("\r", ""));
        Assert.Contains("citizen decisions (AI ticks)", key);
    }

    [Fact]
    public void CompareKeyAndQuickMenuSwitchEveryFixOffAndOnAndCheckTheGame()
    {
        var game = new GameRun("Measure.Enabled=true", "Play.PlayFixesFromCitizens=0");
        // The script shows the menu before any city, presses a plain Z that must not switch, then
        // Ctrl+Shift+Z to switch off, then picks loadfix.compare from the Quick Menu to switch
        // back on.
        var log = game.Run("menu;new Town 200;play 2;menu;key z;play 1;key ctrl+shift+z;play 6;menu loadfix.compare;play 1;quit");
        Assert.Contains("[host] menu: nothing", log);
        Assert.Contains("[host] menu: loadfix.report: Faster Loading: write report", log);
        Assert.Contains("[host] menu: loadfix.compare: Faster Loading: fixes on/off", log);
        Assert.Contains("key: Z pressed, Ctrl not held, Shift not held", log);
        int off = log.IndexOf("fixes OFF (game as it is) (from key)");
        // The off switch must be logged after the plain Z press, so it came from the Ctrl+Shift
        // press.
        Assert.True(off > log.IndexOf("Ctrl not held"));
        Assert.Contains("[game message] Faster Loading: fixes OFF (game as it is)", log);
        Assert.Contains("switch check (at the switch, fixes off): citizen decisions per frame", log);
        Assert.Contains("switch check (5 s later, fixes off)", log);
        Assert.Contains("Faster Loading: fixes ON (from Quick Menu)", log);
        // Plain log lines had no stack traces until the fixes were switched off.
        var player = game.PlayerLog;
        Assert.Contains("   at ", player);
        Assert.DoesNotContain("   at ", player[..player.IndexOf("Side job check 1")]);
    }
}
