/*
 * Appends throttled, single-line diagnostics about chat author reads to a log under the given root
 * folder. Record accepts only known kinds, replaces unknown codes with unclassified and clamps
 * numbers. It writes at most one line per five seconds for detail reads and one for all other
 * kinds together. Writes run under a lock shared by every instance and stop if the folder or log
 * paths are reparse points. The log rotates to a single .1 file when it would exceed 128 KiB, and
 * all failures are swallowed.
 */
using System.Text;
using System.Globalization;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class OfficialChatAuthorReadJournal(string root, TimeProvider? clock = null)
{
    internal const string FileName = "official-chat-author-diagnostics.log";
    private static readonly object Gate = new();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private long? _lastPage, _lastDetail;

    internal void Record(OfficialChatAuthorReadDiagnostic value)
    {
        static string N(long? number) => number?.ToString(CultureInfo.InvariantCulture) ?? "none";
        static int Count(int number) => Math.Clamp(number, 0, 100);
        try
        {
            // Unknown kinds are dropped entirely rather than logged as unclassified.
            var kind = value.Kind is "page" or "renewal" or "preview" or "detail" ? value.Kind : null;
            if (kind is null) return;
            var code = value.Code is "ok" or "http-error" or "parse-failed" or "disabled" or "cancelled"
                ? value.Code : "unclassified";
            var stage = kind == "detail" ? "official-chat-author-detail" : "official-chat-authors";
            lock (Gate)
            {
                var now = _clock.GetTimestamp();
                // page, renewal and preview share one throttle slot. The slot is stamped before
                // writing, so a failed write still suppresses lines for five seconds. Records at
                // 0, 3 and 6 seconds log at 0 and 6.
                var last = kind == "detail" ? _lastDetail : _lastPage;
                if (last is not null &&
                    _clock.GetElapsedTime(last.Value, now) < TimeSpan.FromSeconds(5)) return;
                if (kind == "detail") _lastDetail = now;
                else _lastPage = now;
                var folder = Path.GetFullPath(root);
                // Any existing ancestor that is a reparse point, such as a symbolic link or
                // junction, cancels the write.
                for (var walk = new DirectoryInfo(folder); walk is not null; walk = walk.Parent)
                    if (walk.Exists && walk.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
                var path = Path.Combine(folder, FileName);
                var rotated = path + ".1";
                if (IsReparsePoint(path) || IsReparsePoint(rotated)) return;
                Directory.CreateDirectory(folder);
                var token = FormattableString.Invariant($"{_clock.GetUtcNow():O} [DEBUG-community-read] stage={stage} code={code} status={N(value.Status is >= 100 and <= 599 ? value.Status : null)} elapsedMs={Math.Clamp(value.ElapsedMs, 0L, 3_600_000L)} kind={kind} requested={Count(value.Requested)} visible={Count(value.Visible)} hidden={Count(value.Hidden)} unavailable={Count(value.Unavailable)} invalidVisible={Count(value.InvalidVisible)} arrivalAgeMs={N(value.ArrivalAgeMs)} remainingMs={N(value.RemainingMs)}");
                if (kind == "detail")
                    token += FormattableString.Invariant($" avatarData={(value.AvatarData == true ? 1 : 0)} versionMatches={(value.VersionMatches == true ? 1 : 0)}");
                token += Environment.NewLine;
                // A line that would push the file past 131,072 bytes first moves the file over any
                // previous .1 file, so at most two generations exist.
                if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(token) > 131_072)
                    File.Move(path, rotated, true);
                File.AppendAllText(path, token, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing file or folder counts as not a reparse point. Other errors propagate to Record's
    /// catch and skip the write.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
}

internal sealed record OfficialChatAuthorReadDiagnostic(
    string Kind,
    string Code,
    int? Status,
    long ElapsedMs,
    int Requested,
    int Visible,
    int Hidden,
    int Unavailable,
    int InvalidVisible,
    long? ArrivalAgeMs,
    long? RemainingMs,
    bool AvatarData,
    bool VersionMatches);
