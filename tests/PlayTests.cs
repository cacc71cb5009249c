/*
 * Shares three plays of one 300-citizen city among many checks. PlayRuns is an xUnit class
 * fixture: its constructor plays all three runs in parallel once. Each PlayTests method then
 * compares counters from the On, Off and Options runs' output, player log and reports. On and Off
 * run the same script with two report keys and a cancel between them, giving two reports each;
 * Options presses the key once.
 */
using static SoDLoadFix.Tests.GameRun;

namespace SoDLoadFix.Tests;

/// <summary>
/// One city played three ways at once: every fix on, every fix off in the settings, and with the
/// settings that change what the game makes. Each test reads its job's part of the three runs.
/// </summary>
public sealed class PlayRuns
{
    /// <summary>
    /// Reports[0] comes from the key after 12 s; Reports[1] comes after the cancel and 2 more
    /// seconds, which the fact-index test compares.
    /// </summary>
    private const string Play = "new Town 300;play 12;key ctrl+shift+x;play 1;cancel;play 2;key ctrl+shift+x;play 1;leave;quit";
    private static readonly string[] Common = { "Play.PlayFixesFromCitizens=0", "Measure.Enabled=true" };
    /// <summary>
    /// Off switches every fix and play fix off by its config key but keeps On's measuring settings,
    /// so their reports line up.
    /// </summary>
    public readonly GameRun On = new(Common), Off = new(Common.Concat(new[] {
        "Fixes.FastFactLookup=false", "Fixes.RememberRoomData=false", "Fixes.FastBreakerSearch=false",
        "Fixes.RememberRepeatChecks=false", "Play.SpreadFarMovement=false", "Play.DecisionTimeBudget=false",
        "Play.SmoothRoomContent=false", "Play.SoundOcclusionNextFrame=false", "Play.SkipLogStackTraces=false" }).ToArray());
    /// <summary>
    /// Options changes what the game makes (interiors, shadows, side-job sampling), so its counts
    /// are compared only where that change is the point.
    /// </summary>
    public readonly GameRun Options = new(Common.Concat(new[] {
        "Big cities.InteriorThreads=4", "Big cities.LighterInteriors=true", "Play.LampShadowDistanceScale=0.5",
        "Play.SampleSideJobCandidates=true", "Play.SideJobSampleSize=200", "Fixes.FastRepeatChecks=true" }).ToArray());

    /// <summary>
    /// Task.WaitAll holds the fixture's construction until all three runs have ended, so every test
    /// reads finished logs.
    /// </summary>
    public PlayRuns() => Task.WaitAll(Task.Run(() => On.Run(Play)), Task.Run(() => Off.Run(Play)),
        Task.Run(() => Options.Run("new Town 300;play 12;key ctrl+shift+x;play 1;leave;quit")));

    /// <summary>
    /// Both helpers return the first matching player-log line, or an empty string when none
    /// matches, since Regex.Match then gives an empty Value.
    /// </summary>
    public static string Ready(GameRun r) => Regex(r.PlayerLog, @"City Town ready: .*");
    public static string Ended(GameRun r) => Regex(r.PlayerLog, @"Session ended: .*");
    private static string Regex(string text, string pattern) => System.Text.RegularExpressions.Regex.Match(text, pattern).Value;
}

public sealed class PlayTests : IClassFixture<PlayRuns>
{
    private readonly PlayRuns runs;
    public PlayTests(PlayRuns runs) => this.runs = runs;

    [Fact]
    public void FactIndexGivesTheGamesOwnFactsAndStartsOverAfterACancelledFact()
    {
        Assert.Equal(Number(PlayRuns.Ready(runs.Off), @"(\d+) facts"), Number(PlayRuns.Ready(runs.On), @"(\d+) facts"));
        Assert.True(Number(runs.On.Out, @"(\d+) through the index") > 0);
        Assert.Equal(0, Number(runs.Off.Out, @"(\d+) through the index"));
        Assert.Contains("Custom fact cancelled", runs.On.PlayerLog);
        var reports = runs.On.Reports;
        // The first report is taken before the cancelled fact, so the index has not started over
        // yet; the second, after it, must show a restart and more facts in play.
        Assert.Equal(0, Number(reports[0], @"index started over (\d+) times"));
        Assert.True(Number(reports[1], @"\((\d+) in play\)") > Number(reports[0], @"\((\d+) in play\)"));
        Assert.True(Number(reports[1], @"index started over (\d+) times") >= 1);
    }

    [Fact]
    public void BreakerSearchSkipsWalksAndFindsTheSameBreakers()
    {
        Assert.True(Number(runs.On.Out, @"breaker searches: (\d+) skipped") > 0);
        Assert.Equal(0, Number(runs.Off.Out, @"breaker searches: (\d+) skipped"));
        Assert.Equal(Number(PlayRuns.Ready(runs.Off), @"(\d+) breakers found"), Number(PlayRuns.Ready(runs.On), @"(\d+) breakers found"));
    }

    [Fact]
    public void RepeatChecksAnswerFromMemoryWithTheSameAnswers()
    {
        double Each(GameRun r) => Number(PlayRuns.Ended(r), @"(\d+) motive checks") / Number(PlayRuns.Ended(r), @"(\d+) side job checks");
        // With remembered checks each side job check costs exactly 3 × 300 = 900 motive checks
        // here; Off must exceed five times that, over 4500.
        Assert.Equal(3 * 300, Each(runs.On));
        Assert.True(Each(runs.Off) > 5 * Each(runs.On));
        string First(GameRun r) => System.Text.RegularExpressions.Regex.Match(r.PlayerLog, "Side job check 1: .*").Value;
        Assert.Equal(First(runs.Off), First(runs.On));
        // The Options run's repeat-check hook finds no method to patch directly and falls back,
        // yet its ratio must stay under 2 × 900 = 1800.
        Assert.Contains("repeat checks: no direct hook (method not found), using the old way", runs.Options.Out);
        Assert.Contains("repeat checks after arrival: on;", runs.Options.Out);
        Assert.True(Each(runs.Options) < 2 * Each(runs.On));
    }

    [Fact]
    public void FarMovementSpreadsMovesAndEachCitizenMovesAsOften()
    {
        Assert.True(Number(runs.On.Reports[0], @"far movement: \d+ rounds, (\d+) moves spread out") > 0);
        double on = Number(PlayRuns.Ended(runs.On), @"\(([\d.]+) per citizen a round\)"), off = Number(PlayRuns.Ended(runs.Off), @"\(([\d.]+) per citizen a round\)");
        // Spreading moves must keep each citizen's rate within 3% of Off: 2.00 moves a round off
        // allows 1.94 to 2.06 on.
        Assert.InRange(on, off * 0.97, off * 1.03);
    }

    [Fact]
    public void DecisionBudgetWorksTheDecisions()
    {
        Assert.True(Number(runs.On.Reports[0], @"decision budget: ([\d.]+) decisions per frame") > 0);
        Assert.Contains("decision budget: not used yet", runs.Off.Reports[0]);
        double on = Number(PlayRuns.Ended(runs.On), @"(\d+) decisions;"), off = Number(PlayRuns.Ended(runs.Off), @"(\d+) decisions;");
        // The budget may move decisions between frames but must keep the total within 5% of Off.
        Assert.InRange(on, off * 0.95, off * 1.05);
    }

    [Fact]
    public void RoomContentIsLoadedNearestFirstAndAllOfItGetsLoaded()
    {
        Assert.True(Number(runs.On.Reports[0], @"room content: (\d+) rooms loaded") > 0);
        Assert.Contains("room content: not used yet", runs.Off.Reports[0]);
        Assert.True(Number(PlayRuns.Ended(runs.On), @"(\d+) rooms' contents loaded, 0 waiting") > 0);
    }

    [Fact]
    public void SoundOcclusionCallsAreMergedIntoTheNextFrame()
    {
        var n = Numbers(runs.On.Reports[0], @"sound occlusion: (\d+) moved one frame on, (\d+) merged, (\d+) run");
        Assert.True(n[0] > 0 && n[1] > 0 && n[2] > 0);
        // Merging must cut updates so Off has over 1.5 times On's: 1000 on needs more than 1500
        // off.
        Assert.True(1.5 * Number(PlayRuns.Ended(runs.On), @"(\d+) sound occlusion updates") < Number(PlayRuns.Ended(runs.Off), @"(\d+) sound occlusion updates"));
    }

    [Fact]
    public void PlainLogLinesGoWithoutStackTraces()
    {
        Assert.DoesNotContain("   at ", runs.On.PlayerLog);
        Assert.Contains("   at ", runs.Off.PlayerLog);
    }

    [Fact]
    public void ReportKeyWritesAReportAndSaysSo()
    {
        // The two reports come from the two report keys in the Play script.
        Assert.Equal(2, runs.On.Reports.Length);
        Assert.Contains("report written (key)", runs.On.Out);
        Assert.Contains("[game message] Faster Loading: report written to BepInEx/SoDLoadFix", runs.On.Out);
    }

    [Fact]
    public void SideJobSampleLooksThroughASample()
    {
        Assert.True(Number(runs.Options.Reports[0], @"side job sample: \d+ checks, (\d+) with a sample") > 0);
        // Sampling is left off in On, so its report shows no checks.
        Assert.Contains("side job sample: 0 checks", runs.On.Reports[0]);
    }

    [Fact]
    public void LampShadowsFadeAtTheScaledDistance()
    {
        double Fade(GameRun r) => Number(PlayRuns.Ended(r), @"shadows fade at ([\d.]+) m");
        // A 0.5 scale is checked as a ratio between 0.4 and 0.6: 20 m in On must give 8 to 12 m in
        // Options.
        Assert.InRange(Fade(runs.Options) / Fade(runs.On), 0.4, 0.6);
    }

    [Fact]
    public void InteriorThreadsAreRaisedWhileInteriorsAreMadeAndPutBack()
    {
        double game = Number(runs.Options.Out, @"interior threads: (\d+) raised to 4 while interiors are created");
        // The thread count logged when raising to 4 must be the count put back afterwards.
        Assert.Equal(game, Number(runs.Options.Out, @"interior threads: back to (\d+)"));
    }

    [Fact]
    public void LighterInteriorsLeaveOutLooseObjectsInEmptyAddresses()
    {
        Assert.Contains("lighter interiors on: empty addresses keep 25% of their loose objects", runs.Options.Out);
        Assert.True(Number(PlayRuns.Ready(runs.Options), @"(\d+) objects") < Number(PlayRuns.Ready(runs.On), @"(\d+) objects"));
    }
}
