using System.Text;
using GarreRa.Core.Parsing;

namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// How far a log scan has come. Phase is "discovering" while the files are listed and "reading"
/// while they are read; the byte counts are the files' lengths as listed.
/// </summary>
internal sealed record GameplayHistoryProgress(
    string Phase,
    int ProcessedFiles,
    int TotalFiles,
    long ReadBytes,
    long TotalBytes);

/// <summary>
/// Play time found in the logs before the cutoff. IncompleteSessions counts the sessions that went
/// on past the cutoff, of which only the part before it is counted; SkippedFiles counts the logs
/// that could not be read.
/// </summary>
internal sealed record GameplayHistoryPreview(
    long Seconds,
    int Sessions,
    int IncompleteSessions,
    int SkippedFiles);

/// <summary>
/// Reads the game's old logs (<c>&lt;CHANNEL&gt;/logbackups/*.log</c>) and the current
/// <c>Game.log</c> for the play sessions of one handle. Each log file is one game launch: it is a
/// session of the handle when the handle signed in there, and it lasts from the file's first to
/// its last timestamp.
/// </summary>
internal static class GameplayHistoryScanner
{
    private const int MaximumArchives = 512;
    private const long MaximumFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Invalid UTF-8 throws instead of being replaced, so a damaged log is skipped rather than read
    /// as wrong text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Throws GameplayTimeException "gameplay.history_path" for an unusable log path,
    /// "gameplay.history_limit" for more than 512 archives and "gameplay.history_empty" when no
    /// session of the handle starts before the cutoff. Report is called when the listing starts and
    /// after each file; an exception it throws ends the scan.
    /// </summary>
    internal static GameplayHistoryPreview Scan(
        string logPath,
        string handle,
        DateTimeOffset cutoff,
        CancellationToken token,
        Action<GameplayHistoryProgress> report)
    {
        var now = DateTimeOffset.UtcNow;
        var sessions = new List<(DateTimeOffset Start, DateTimeOffset End)>();
        var incomplete = 0;
        var (_, skipped) = Walk(logPath, token, report, file =>
        {
            if (ReadSession(file.FullName, handle, now, token) is { } session && session.Start < cutoff)
            {
                // Time at or after the cutoff was recorded live and is not counted again.
                if (session.End > cutoff) incomplete++;
                sessions.Add((session.Start, session.End < cutoff ? session.End : cutoff));
            }
        });
        if (sessions.Count == 0)
            throw new GameplayTimeException("gameplay.history_empty");
        return new(Seconds(sessions), sessions.Count, incomplete, skipped);
    }

    /// <summary>
    /// The finished missions in the logs in which the handle signed in, found through the game-log
    /// parser's contract events; a mission seen in several logs is one record. The log path, the
    /// archive limit, the skipped files and the reports are those of <see cref="Scan"/>; finding no
    /// mission is an empty result.
    /// </summary>
    internal static MissionArchiveResult ScanMissions(
        string logPath,
        string handle,
        CancellationToken token,
        Action<GameplayHistoryProgress> report)
    {
        var now = DateTimeOffset.UtcNow;
        var parser = new GameLogEventParser();
        var missions = new Dictionary<string, Support.MissionEvidence>(StringComparer.Ordinal);
        var (count, skipped) = Walk(logPath, token, report, file =>
        {
            foreach (var (mission, evidence) in ReadMissions(file.FullName, handle, parser, now, token))
            {
                if (missions.TryGetValue(mission, out var known)) known.Merge(evidence);
                else missions[mission] = evidence;
            }
        });
        var records = missions.Values.Select(static evidence => evidence.Record("import"))
            .OfType<Support.LocalMissionRecord>().ToArray();
        return new(records, count - skipped, skipped);
    }

    /// <summary>
    /// Reads each log of <paramref name="logPath"/> with <paramref name="read"/>, reporting after
    /// each file; a log over the size cap, unreadable or not UTF-8 is skipped. Returns the number of
    /// logs and of skipped ones.
    /// </summary>
    private static (int Count, int Skipped) Walk(string logPath, CancellationToken token,
        Action<GameplayHistoryProgress> report, Action<FileInfo> read)
    {
        token.ThrowIfCancellationRequested();
        report(new("discovering", 0, 0, 0, 0));
        var files = List(logPath, token);
        var totalBytes = files.Sum(static file => file.Length);
        int skipped = 0, processed = 0;
        long bytes = 0;
        report(new("reading", 0, files.Count, 0, totalBytes));
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (file.Length > MaximumFileBytes) skipped++;
                else read(file);
            }
            catch (Exception error)
                when (error is IOException or UnauthorizedAccessException or DecoderFallbackException)
            {
                skipped++;
            }
            processed++;
            bytes += file.Length;
            report(new("reading", processed, files.Count, bytes, totalBytes));
        }
        return (files.Count, skipped);
    }

    /// <summary>
    /// The contract evidence of one log, by mission, when the handle signed in there; the player id
    /// it signed in with marks the local player among a mission's participants.
    /// </summary>
    private static Dictionary<string, Support.MissionEvidence> ReadMissions(
        string path, string handle, GameLogEventParser parser, DateTimeOffset now, CancellationToken token)
    {
        var missions = new Dictionary<string, Support.MissionEvidence>(StringComparer.Ordinal);
        string? self = null;
        foreach (var line in Lines(path, token))
        {
            self ??= SignedIn(line, handle, now);
            if (parser.TryParse(line) is not { Contract.MissionId: var id } fleetEvent
                || !Guid.TryParse(id, out var mission) || mission == Guid.Empty)
                continue;
            var key = mission.ToString("D");
            if (!missions.TryGetValue(key, out var evidence)) missions[key] = evidence = new();
            evidence.Observe(fleetEvent);
        }
        if (self is null) return [];
        foreach (var evidence in missions.Values) evidence.Identify(self);
        return missions;
    }

    private static List<FileInfo> List(string logPath, CancellationToken token)
    {
        if (string.IsNullOrEmpty(logPath) || !Path.IsPathFullyQualified(logPath)
            || !Path.GetFileName(logPath).Equals("Game.log", StringComparison.OrdinalIgnoreCase)
            || Path.GetDirectoryName(logPath) is not { } channel || !Directory.Exists(channel))
            throw new GameplayTimeException("gameplay.history_path");
        var files = new List<FileInfo>();
        var current = new FileInfo(logPath);
        if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) == 0)
            files.Add(current);
        var backups = new DirectoryInfo(Path.Combine(channel, "logbackups"));
        if (backups.Exists)
        {
            // A linked backup folder could lead anywhere, so it is refused rather than followed.
            if ((backups.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new GameplayTimeException("gameplay.history_path");
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchType = MatchType.Simple,
                MatchCasing = MatchCasing.CaseInsensitive,
            };
            var archives = 0;
            foreach (var archive in backups.EnumerateFiles("*.log", options))
            {
                token.ThrowIfCancellationRequested();
                if (archives++ == MaximumArchives)
                    throw new GameplayTimeException("gameplay.history_limit");
                files.Add(archive);
            }
        }
        return files;
    }

    /// <summary>
    /// Returns the first and last timestamp of a log in which the handle signed in, or null.
    /// </summary>
    private static (DateTimeOffset Start, DateTimeOffset End)? ReadSession(
        string path, string handle, DateTimeOffset now, CancellationToken token)
    {
        DateTimeOffset? first = null, last = null;
        var signedIn = false;
        foreach (var line in Lines(path, token))
        {
            if (!LocalGameIdentityLine.TryTimestamp(line, now, out var at, out _)) continue;
            if (first is null || at < first) first = at;
            if (last is null || at > last) last = at;
            signedIn = signedIn || SignedIn(line, handle, now) is not null;
        }
        return signedIn && first is { } start && last is { } end ? (start, end) : null;
    }

    /// <summary>
    /// The lines of a log, checking for cancellation every 4096 lines.
    /// </summary>
    private static IEnumerable<string> Lines(string path, CancellationToken token)
    {
        // The running game keeps writing Game.log, so writers are allowed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Utf8, detectEncodingFromByteOrderMarks: false);
        var lines = 0L;
        while (reader.ReadLine() is { } line)
        {
            if (++lines % 4096 == 0) token.ThrowIfCancellationRequested();
            yield return line;
        }
    }

    /// <summary>
    /// The player id of the line's identity when it signs in <paramref name="handle"/>, else null.
    /// </summary>
    private static string? SignedIn(string line, string handle, DateTimeOffset now) =>
        line.Contains("playerGEID", StringComparison.OrdinalIgnoreCase)
        && LocalGameIdentityLine.Parse(line, now, out var record) == LocalGameIdentityLineState.Valid
        && record!.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase) ? record.PlayerGeid : null;

    /// <summary>
    /// Adds up the sessions' time, counting overlapping time (the same launch kept twice) once,
    /// rounded half away from zero like the live counter.
    /// </summary>
    private static long Seconds(List<(DateTimeOffset Start, DateTimeOffset End)> sessions)
    {
        var total = TimeSpan.Zero;
        DateTimeOffset? reach = null;
        foreach (var (start, end) in sessions.OrderBy(static session => session.Start))
        {
            var from = reach is { } covered && covered > start ? covered : start;
            if (end > from) total += end - from;
            if (reach is null || end > reach) reach = end;
        }
        return (long)Math.Round(total.TotalSeconds, MidpointRounding.AwayFromZero);
    }
}
