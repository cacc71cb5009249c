/*
 * Drives scripted game runs and checks the mod's kept room data. A first load writes it and the
 * next load reads back the same room count. The data is turned down when its format, its record
 * layout, the mods or the city file's time change. A larger whole-city copy is kept after play,
 * and DensityMod's search is held to density decisions. Each test starts a fresh GameRun, gives it
 * a semicolon-separated command script and matches counts and phrases in the log it returns.
 */
using static SoDLoadFix.Tests.GameRun;

namespace SoDLoadFix.Tests;

public sealed class LoadTests
{
    [Fact]
    public void RoomDataIsKeptOnTheFirstLoadOfAFileAndReadBackOnTheNextWithTheSameFingerprints()
    {
        var game = new GameRun("Debug.CheckRoomData=true");
        var log = game.Run("new Town 300;leave;load Town;leave;load Town;quit");
        double kept = Number(log, @"room data: first load of this city; kept (\d+) rooms");
        Assert.Equal(kept, Number(log, @"room data: read back (\d+) rooms"));
        Assert.True(File.Exists(game.In("BepInEx", "cache", "alnotra.loadfix", "Town.cit.rooms")));
        // With Debug.CheckRoomData on, the run writes paired game and cache dumps of rooms and
        // cameras; equal text means the read-back data matches what the game worked out itself.
        foreach (var kind in new[] { "rooms", "cameras" })
            Assert.Equal(File.ReadAllText(game.In("BepInEx", $"loadfix-{kind}-game.txt")), File.ReadAllText(game.In("BepInEx", $"loadfix-{kind}-cache.txt")));
        Assert.Matches(@"fact check: [1-9]\d* facts, 0 on the list twice, 0 twice in reverse", log);
        Assert.Contains("[LOADFIX] room queue: ", log);
        Assert.Matches(@"checked [1-9]\d* skips, 0 wrong", log);
    }

    [Fact]
    public void KeptRoomDataIsNotUsedWhenItIsOfAnotherFormatOrCityOrDoesNotLineUp()
    {
        var game = new GameRun();
        game.Run("new Town 100;leave;load Town;quit");
        string file = game.In("BepInEx", "cache", "alnotra.loadfix", "Town.cit.rooms");
        void Change(Action<byte[], int> change)
        {
            var bytes = File.ReadAllBytes(file);
            // The header is a 4-byte format, a one-byte key length at offset 4, the key, then two
            // 4-byte counts; with a 10-byte key the first record starts at 4+1+10+4+4 = 23.
            int key = bytes[4], firstRecord = 4 + 1 + key + 4 + 4;   // format, key (its length in one byte), rooms, records
            change(bytes, firstRecord);
            File.WriteAllBytes(file, bytes);
        }
        // Edits are made in place, and the next edit is expected to fail a different check, so
        // each run that turns the file down must leave a fresh, valid file behind.
        Change((b, _) => b[0] = 2);
        Assert.Contains("kept data not used: older format", game.Run("load Town;quit"));
        // Bumping the byte 4 past the first record's start is enough to make the records no longer
        // match the city's rooms.
        Change((b, at) => b[at + 4]++);
        Assert.Contains("kept data not used: rooms do not line up", game.Run("load Town;quit"));
        // An unedited load reads back again, which shows the previous rejected run rewrote a
        // usable file.
        Assert.Contains("room data: read back", game.Run("load Town;quit"));
        game.WithDensityMod();
        Assert.Contains("kept data not used: the city, the game or the mods changed", game.Run("load Town;quit"));
        // Changing only the city file's last-write time, an hour back, gives the same rejection as
        // adding a mod.
        File.SetLastWriteTimeUtc(game.In("Cities", "Town.cit"), DateTime.UtcNow.AddHours(-1));
        Assert.Contains("kept data not used: the city, the game or the mods changed", game.Run("load Town;quit"));
    }

    [Fact]
    public void WholeCityRoomDataIsKeptOnceTheGameHasWorkedOutEveryRoom()
    {
        var log = new GameRun().Run("new Town 200;leave;load Town;play 25;leave;load Town;quit");
        double rooms = Number(log, @"whole city room data: kept (\d+) rooms");
        // Only the text after the last "room data:" is searched, so the read-back count comes from
        // the final load and must equal the whole-city count kept during play.
        Assert.Equal(rooms, Number(log[log.LastIndexOf("room data:")..], @"read back (\d+) rooms"));
        Assert.True(rooms > Number(log, @"first load of this city; kept (\d+) rooms"));
    }

    [Fact]
    public void DensityModSearchesOnlyWhileANewCitysDensityIsDecided()
    {
        var log = new GameRun().WithDensityMod().Run("new Town 100;play 1;quit");
        Assert.Contains("DensityMod's search now runs only while a new city's density is being decided", log);
        var n = Numbers(log, @"DensityMod's search: skipped (\d+) times, allowed (\d+)");
        Assert.True(n[0] > 0 && n[1] > 0);
        // With this fix off in the config, the logged skip count must be 0.
        log = new GameRun("Fixes.DensityModOnlyWhenNeeded=false").WithDensityMod().Run("new Town 100;play 1;quit");
        Assert.Equal(0, Number(log, @"DensityMod's search: skipped (\d+) times"));
    }
}
