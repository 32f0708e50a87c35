using System.Text;
using GarreRa.Core.Parsing;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// What the running game's log showed about the local player: "identified" with the one identity
/// it wrote this session, "ambiguous" for more than one, "waiting" for none yet, or the process
/// state when the log is not the running game's.
/// </summary>
internal sealed record GameLogIdentityObservation(
    string State, string? Handle = null, DateTimeOffset? ObservedAt = null);

/// <summary>
/// Reads the player's identity lines from the running game's log and hands every line to the
/// session tracker. Live, it follows the log: each read takes only the complete lines written since
/// the previous one, for as long as the same game session writes the same log. Otherwise each read
/// starts again from the log's beginning. The caller serializes the calls.
/// </summary>
internal sealed class GameLogIdentityReader(GameLogSessionTracker tracker, bool live)
{
    /// <summary>
    /// A line that is not valid UTF-8 carries nothing readable and is skipped.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly Dictionary<(string Handle, string Geid), LocalGameIdentityRecord> _identities = [];
    private string? _path;
    private string? _session;
    private long _cursor;

    internal static GameProcessSession Probe() => SharedGameProcesses.Session();

    internal void Reset()
    {
        _identities.Clear();
        _path = null;
        _session = null;
        _cursor = 0;
        tracker.Reset();
    }

    internal GameLogIdentityObservation ReadCurrent(string path, GameProcessSession process, DateTimeOffset now)
    {
        if (!FreshGameEvidenceReader.Matches(process, path, now))
        {
            Reset();
            return new(process.State == "notRunning" ? "notRunning" : "processUnknown");
        }

        if (!live || _session != process.SessionId || _path != path)
        {
            Reset();
            _session = process.SessionId;
            _path = path;
        }

        if (!File.Exists(path))
        {
            return new("waiting");
        }

        var started = process.StartedAt!.Value;
        using (var stream = new FileStream(CheckedGameLogAccess.OpenChecked(path, false, true), FileAccess.Read, 16 * 1024))
        {
            var length = stream.Length;
            // A log shorter than what was read is a new file, read again from its start.
            if (length < _cursor)
            {
                Reset();
                _session = process.SessionId;
                _path = path;
            }

            _cursor = CheckedGameLogAccess.ReadLines(stream, _cursor, length, new byte[16 * 1024],
                new byte[64 * 1024], static () => { }, false, Take);
        }

        return _identities.Count switch
        {
            0 => new("waiting"),
            1 => new("identified", _identities.Values.Single().Handle, _identities.Values.Single().ObservedAt),
            _ => new("ambiguous"),
        };

        bool Take(ReadOnlySpan<byte> bytes)
        {
            string line;
            try
            {
                line = Utf8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return true;
            }

            // A line stamped after this read's time is left for the next read, which can accept it.
            if (LocalGameIdentityLine.TryTimestamp(line, DateTimeOffset.MaxValue, out var at, out _) && at > now)
            {
                return false;
            }

            tracker.Observe(line);
            // Only an identity written during this game process counts.
            if (LocalGameIdentityLine.Parse(line, now, out var record) == LocalGameIdentityLineState.Valid
                && LocalGameIdentityLine.MeetsSessionTime(record!, started, started, now))
            {
                var key = (record!.Handle.ToUpperInvariant(), record.PlayerGeid);
                if (!_identities.TryGetValue(key, out var known) || known.ObservedAt <= record.ObservedAt)
                {
                    _identities[key] = record;
                }
            }

            return true;
        }
    }

    internal GameLogSessionSnapshot SessionSnapshot(DateTimeOffset now) => tracker.Snapshot(now);
}
