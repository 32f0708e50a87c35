/*
 * Checks the history scan over a game channel folder: the scanner reads the logbackups folder and
 * Game.log, totals one handle's session time up to a cutoff, reports progress as it goes, and
 * refuses with a coded exception when nothing matches or the path is wrong. Each test builds its
 * logs in a fresh temporary folder that Dispose removes.
 */
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Tests;

public sealed class GameplayHistoryScannerTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, ending in LIVE; Dispose deletes its parent, so the
    /// random folder and every log in it go.
    /// </summary>
    private readonly string _channel = Path.Combine(Path.GetTempPath(), "garrera-history-" + Guid.NewGuid().ToString("N"), "LIVE");

    public GameplayHistoryScannerTests() => Directory.CreateDirectory(Path.Combine(_channel, "logbackups"));

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_channel)!, true);

    /// <summary>
    /// Builds a four-line log whose login line names the handle at start and whose last line falls
    /// at start plus length; the tests expect that span to be the session.
    /// </summary>
    private static string Log(string handle, DateTimeOffset start, TimeSpan length) => string.Join("\n",
        "Log started on Mon Jan 01 00:00:00 2024",
        $"<{start:yyyy-MM-ddTHH:mm:ss.fff}Z> [Notice] <Legacy login response> User Login Success - nickname=\"{handle}\" playerGEID=1234567 [Team_GameServices][Login]",
        $"<{start + length / 2:yyyy-MM-ddTHH:mm:ss.fff}Z> [Notice] something happened",
        $"<{start + length:yyyy-MM-ddTHH:mm:ss.fff}Z> [Notice] last line") + "\n";

    [Fact]
    public void CountsTheHandlesSessionsBeforeTheCutoff()
    {
        var day = new DateTimeOffset(2024, 1, 10, 12, 0, 0, TimeSpan.Zero);
        File.WriteAllText(Path.Combine(_channel, "logbackups", "a.log"), Log("Pilot_One", day, TimeSpan.FromHours(1)));
        File.WriteAllText(Path.Combine(_channel, "logbackups", "b.log"), Log("Someone_Else", day.AddDays(1), TimeSpan.FromHours(2)));
        // An empty file and a file of four raw bytes sit among the logs, and the scan still counts
        // both as processed, as the five expected files below show.
        File.WriteAllText(Path.Combine(_channel, "logbackups", "c.log"), "");
        File.WriteAllBytes(Path.Combine(_channel, "logbackups", "bad.log"), [0x3c, 0xff, 0xfe, 0x0a]);
        File.WriteAllText(Path.Combine(_channel, "Game.log"), Log("pilot_one", day.AddDays(2), TimeSpan.FromMinutes(30)));
        var progress = new List<GameplayHistoryProgress>();

        // The cutoff falls 10 minutes into the current Game.log session.
        var preview = GameplayHistoryScanner.Scan(Path.Combine(_channel, "Game.log"), "PILOT_ONE",
            day.AddDays(2).AddMinutes(10), CancellationToken.None, progress.Add);

        // The 4200 seconds are the whole hour of a.log plus the 600 seconds of the Game.log
        // session before the cutoff; b.log belongs to another handle, and the handle matches in
        // any letter case.
        Assert.Equal(new GameplayHistoryPreview(3600 + 600, 2, 1, 1), preview);
        Assert.Equal(5, progress[^1].ProcessedFiles);
        Assert.Equal(progress[^1].TotalBytes, progress[^1].ReadBytes);
    }

    [Fact]
    public void NoSessionIsEmptyAndABadPathIsRefused()
    {
        File.WriteAllText(Path.Combine(_channel, "Game.log"), Log("Someone_Else", DateTimeOffset.UtcNow.AddHours(-2), TimeSpan.FromHours(1)));
        var empty = Assert.Throws<GameplayTimeException>(() => GameplayHistoryScanner.Scan(
            Path.Combine(_channel, "Game.log"), "Pilot_One", DateTimeOffset.UtcNow, CancellationToken.None, _ => { }));
        Assert.Equal("gameplay.history_empty", empty.Code);
        var path = Assert.Throws<GameplayTimeException>(() => GameplayHistoryScanner.Scan(
            Path.Combine(_channel, "Other.log"), "Pilot_One", DateTimeOffset.UtcNow, CancellationToken.None, _ => { }));
        Assert.Equal("gameplay.history_path", path.Code);
    }
}
