/*
 * Checks saved first-use onboarding state for a local game log source and turns bad input into a
 * LocalFirstUseException with a string code. SelectionPath vets and normalises a candidate
 * Game.log path. Baseline checks one stored capture against the snapshot's save time. Sources
 * applies both of these to every source in a snapshot, then cross-checks the selected source,
 * active profile and progress. Key hashes a baseline's JSON form into a hex digest.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalGameEvidenceBaseline(
    [property: JsonRequired] DateTimeOffset CapturedAt,
    [property: JsonRequired] string? FileIdentity,
    [property: JsonRequired] long Cursor,
    [property: JsonRequired] string? PrefixHash,
    [property: JsonRequired] string? ProcessSessionKey,
    [property: JsonRequired] DateTimeOffset? ProcessStartedAt);

internal sealed record LocalFirstUseSource(
    [property: JsonRequired] string SourceKey,
    [property: JsonRequired] string LogPath,
    [property: JsonRequired] string Version,
    [property: JsonRequired] bool NeedsFreshGameEvidence,
    [property: JsonRequired] LocalGameEvidenceBaseline? Baseline,
    [property: JsonRequired] string? ConfirmedProfileId,
    [property: JsonRequired] DateTimeOffset? ConfirmedObservedAt,
    [property: JsonRequired] string? ConfirmedOrigin,
    [property: JsonRequired] bool? ListeningEnabled = null);

internal static class LocalGameEvidenceValidation
{
    /// <summary>
    /// 64 MiB (67,108,864 bytes); Baseline uses it as the upper bound for Cursor.
    /// </summary>
    internal const long MaximumFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Null text fails because a null length never equals the requested one; upper- and lower-case
    /// hex both pass.
    /// </summary>
    internal static bool Hex(string? text, int length) =>
        text?.Length == length && text.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Any change to any baseline field changes the serialized bytes and so the 64-character
    /// uppercase hex digest. The finally block zeroes the byte buffer even when hashing throws.
    /// </summary>
    internal static string Key(LocalGameEvidenceBaseline baseline)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(baseline);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Sources requires the returned full path to equal the stored path, so a stored path must
    /// already be in normalised form.
    /// </summary>
    internal static string SelectionPath(string path, string version)
    {
        // Windows only: rejects blank, over-long, control-character and relative paths, paths
        // starting with a double slash, and versions that are invalid or differ from the channel
        // derived from the path itself.
        if (!OperatingSystem.IsWindows()
            || string.IsNullOrWhiteSpace(path)
            || path.Length > 1_024
            || path.Any(char.IsControl)
            || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\")
            || path.StartsWith("//")
            || !Presence.GameLogLocator.ValidChannel(version)
            || Presence.GameLogLocator.ChannelOf(path) != version)
        {
            throw new LocalFirstUseException("firstUse.source_invalid");
        }
        var root = Path.GetPathRoot(path)!;
        // The root must be a three-character drive root such as C:\ on a fixed drive. A colon
        // anywhere past the drive letter is rejected, and the file name must be Game.log in any
        // case.
        if (root.Length != 3 || !char.IsAsciiLetter(root[0]) || root[1] != ':'
            || path.AsSpan(2).Contains(':') || new DriveInfo(root).DriveType != DriveType.Fixed
            || !Path.GetFileName(path).Equals("Game.log", StringComparison.OrdinalIgnoreCase))
        {
            throw new LocalFirstUseException("firstUse.source_invalid");
        }
        // Rejects empty segments from doubled separators, dot segments, and names with trailing
        // spaces or dots. Without this, GetFullPath could quietly rewrite the path.
        foreach (var segment in path[root.Length..].Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith(' ') || segment.EndsWith('.')
                || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new LocalFirstUseException("firstUse.source_invalid");
            }
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Times must be UTC, not before the Unix epoch, and not after savedAt. Without a file
    /// identity, Cursor must be 0 and PrefixHash null; otherwise both need 48 and 64 hex
    /// characters. The process key and start time come as a pair, and a start of 10:05 with a
    /// capture at 10:00 fails.
    /// </summary>
    internal static bool Baseline(LocalGameEvidenceBaseline value, DateTimeOffset savedAt) =>
        value.CapturedAt.Offset == TimeSpan.Zero && value.CapturedAt >= DateTimeOffset.UnixEpoch
        && value.CapturedAt <= savedAt && value.Cursor is >= 0 and <= MaximumFileBytes
        && (value.FileIdentity is null
            ? value.Cursor == 0 && value.PrefixHash is null
            : Hex(value.FileIdentity, 48) && Hex(value.PrefixHash, 64))
        && (value.ProcessSessionKey is null
            ? value.ProcessStartedAt is null
            : Hex(value.ProcessSessionKey, 64) && value.ProcessStartedAt is { } started
                && started.Offset == TimeSpan.Zero && started >= DateTimeOffset.UnixEpoch
                && started <= value.CapturedAt);

    /// <summary>
    /// Keys are unique by ordinal comparison, paths case-insensitively. A baseline needs
    /// NeedsFreshGameEvidence and a SavedAt. The three confirmed fields are set or cleared
    /// together, and the profile must be in profiles. When SavedAt is null, the observed-time upper
    /// bound is skipped.
    /// </summary>
    internal static void Sources(LocalFirstUseSnapshot value, IReadOnlySet<string> profiles)
    {
        if (value.Sources is null || value.Sources.Count > 32) throw new LocalFirstUseException("firstUse.invalid_state");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in value.Sources)
        {
            if (source is null || !LocalFirstUseValidation.Token(source.SourceKey) || !keys.Add(source.SourceKey)
                || !paths.Add(source.LogPath) || SelectionPath(source.LogPath, source.Version) != source.LogPath
                || (source.Baseline is not null
                    && (!source.NeedsFreshGameEvidence || value.SavedAt is null || !Baseline(source.Baseline, value.SavedAt.Value)))
                || (source.NeedsFreshGameEvidence && source.ConfirmedProfileId is not null)
                || (source.ConfirmedProfileId is null && (source.ConfirmedObservedAt is not null || source.ConfirmedOrigin is not null))
                || (source.ConfirmedProfileId is not null
                    && (!profiles.Contains(source.ConfirmedProfileId) || source.ConfirmedObservedAt is not { } observed
                        || observed.Offset != TimeSpan.Zero || observed < DateTimeOffset.UnixEpoch || observed > value.SavedAt
                        || source.ConfirmedOrigin is not ("current" or "history" or "freshSession"))))
                throw new LocalFirstUseException("firstUse.invalid_state");
        }
        // A selected source bounds the active profile and progress key. If no source matches, a
        // non-empty list needs LogDeferred with nothing selected, active or in progress.
        if ((value.SelectedSourceKey is not null && !keys.Contains(value.SelectedSourceKey))
            || (value.Sources.Count != 0
                && (value.Sources.SingleOrDefault(source => source.SourceKey == value.SelectedSourceKey) is { } selected
                    ? (value.ActiveProfileId is not null && value.ActiveProfileId != selected.ConfirmedProfileId)
                        || (value.Progress?.SourceKey is not null && value.Progress.SourceKey != selected.SourceKey)
                    : !value.LogDeferred || value.SelectedSourceKey is not null || value.ActiveProfileId is not null || value.Progress?.SourceKey is not null)))
            throw new LocalFirstUseException("firstUse.invalid_state");
    }
}

internal sealed record LocalGameLogView(
    string State, string? SourceKey = null, string? Version = null, bool? ListeningEnabled = null,
    DateTimeOffset? ObservedAt = null, string? Handle = null, Presence.GameLogSessionSnapshot? Session = null)
{
    /// <summary>
    /// Never null: falls back to the shared Empty snapshot.
    /// </summary>
    internal Presence.GameLogSessionSnapshot LocalSession => Session ?? Presence.GameLogSessionSnapshot.Empty;
}
