/*
 * Parses one log line that may carry a player's nickname and numeric game ID. It returns Unrelated
 * when the marker is absent, Invalid on any doubt about the line's shape, and Valid with a record
 * otherwise. Parse first runs cheap regex screens, then requires a leading bracketed timestamp
 * read by TryTimestamp, and only then extracts the identity. MeetsSessionTime later checks such a
 * record against capture and process-start times, allowing for the timestamp's precision.
 */
using GarreRa.Core.Identity;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarreRa.Core.Parsing;

public static class LocalGameIdentityLine
{
    private static readonly Regex Marker = new(@"\bnickname\s*=.*\bplayerGEID\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Nicknames = new(@"\bnickname\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex PlayerIds = new(@"\bplayerGEID\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// The ID may be quoted or bare and must be followed by whitespace, a comma or the end of the
    /// line. This pattern backtracks, so a 100 ms timeout bounds it; Parse maps the timeout to
    /// Invalid.
    /// </summary>
    private static readonly Regex Identity = new(@"\bnickname=""(?<handle>[^""\r\n]{2,64})""\s+playerGEID\b\s*=?\s*(?:""(?<quoted>[0-9]{1,24})""|(?<bare>[0-9]{1,24}))(?=\s|,|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly string[] Formats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];

    public static LocalGameIdentityLineState Parse(string line, DateTimeOffset now, out LocalGameIdentityRecord? record)
    {
        record = null;
        if (line.Length > 65_536) return LocalGameIdentityLineState.Invalid;
        if (!Marker.IsMatch(line)) return LocalGameIdentityLineState.Unrelated;
        // Requiring exactly one of each field keeps a line with repeated nicknames or IDs from
        // yielding an ambiguous identity.
        if (Nicknames.Matches(line).Count != 1 || PlayerIds.Matches(line).Count != 1) return LocalGameIdentityLineState.Invalid;
        if (line.Any(c => char.IsControl(c) && c != '\t') || line.Length < 22 || line[0] != '<') return LocalGameIdentityLineState.Invalid;

        if (!TryTimestamp(line, now, out var timestamp, out var resolutionTicks)) return LocalGameIdentityLineState.Invalid;

        try
        {
            var matches = Identity.Matches(line);
            if (matches.Count != 1) return LocalGameIdentityLineState.Invalid;
            var match = matches[0];
            var handle = match.Groups["handle"].Value;
            var geid = match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["bare"].Value;
            // A handle padded with spaces is rejected. An all-zero ID is rejected; other IDs drop
            // leading zeros, so "007" and "7" give the same record.
            if (handle != handle.Trim() || !IdentityBindingPolicy.IsValidGameName(handle) || geid.All(c => c == '0'))
                return LocalGameIdentityLineState.Invalid;
            record = new LocalGameIdentityRecord(handle, geid.TrimStart('0'), timestamp) { ResolutionTicks = resolutionTicks };
            return LocalGameIdentityLineState.Valid;
        }
        catch (RegexMatchTimeoutException)
        {
            return LocalGameIdentityLineState.Invalid;
        }
    }

    public static bool TryTimestamp(string line, DateTimeOffset now, out DateTimeOffset at, out long resolution)
    {
        at = default;
        // Resolution starts at one second, and each fractional digit divides it by ten. For
        // example, ".123" gives 10,000,000 / 1000 = 10,000 ticks, which is one millisecond.
        resolution = TimeSpan.TicksPerSecond;
        if (line.Length < 22 || line[0] != '<') return false;
        var marker = line.IndexOf('>');
        // The '>' must sit at index 20 to 40, and the text between the brackets must parse exactly
        // in one of Formats. The time must not fall before the Unix epoch or after now.
        if (marker < 20 || marker > 40 || !DateTimeOffset.TryParseExact(line.AsSpan(1, marker - 1), Formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)
            || at < DateTimeOffset.UnixEpoch || at > now) return false;
        // Index 20 is the first character after the seconds, so a '.' there marks a fractional
        // part.
        if (line[20] == '.')
            for (var i = 21; i < marker && char.IsAsciiDigit(line[i]); i++) resolution /= 10;
        return true;
    }

    public static bool MeetsSessionTime(LocalGameIdentityRecord record, DateTimeOffset capturedAt, DateTimeOffset processStartedAt, DateTimeOffset now)
    {
        // All three times must be UTC and lie between the Unix epoch and now. The resolution must
        // be a power of ten from one tick to one second.
        var valid = capturedAt.Offset == TimeSpan.Zero && processStartedAt.Offset == TimeSpan.Zero
            && capturedAt >= DateTimeOffset.UnixEpoch && processStartedAt >= DateTimeOffset.UnixEpoch && capturedAt <= now && processStartedAt <= now
            && record.ObservedAt.Offset == TimeSpan.Zero && record.ObservedAt >= DateTimeOffset.UnixEpoch && record.ObservedAt <= now
            && record.ResolutionTicks is 1 or 10 or 100 or 1000 or 10000 or 100000 or 1000000 or 10000000;
        return valid && AtOrOverlaps(record, capturedAt) && AtOrOverlaps(record, processStartedAt);
    }

    private static bool AtOrOverlaps(LocalGameIdentityRecord record, DateTimeOffset boundary)
        => record.ObservedAt >= boundary || (boundary - record.ObservedAt).Ticks < record.ResolutionTicks;
}
