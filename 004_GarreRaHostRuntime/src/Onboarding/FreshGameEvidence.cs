using System.Security.Cryptography;
using System.Text;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record FreshGameEvidenceResult(string State, string? Handle = null,
    DateTimeOffset? ObservedAt = null, string? EvidenceStamp = null);

internal sealed partial class FreshGameEvidenceReader(
    Func<GameProcessSession>? processProbe = null, TimeProvider? time = null)
{
    private readonly Func<GameProcessSession> _probe = processProbe ?? GameLogIdentityReader.Probe;
    private readonly TimeProvider _clock = time ?? TimeProvider.System;

    internal string CheckSelection(string logPath, string version)
    {
        // The path is derived before opening. Directories are pinned so the file checked is the
        // one in the pinned tree; the no-op callback gives this check no time budget.
        var path = LocalGameEvidenceValidation.SelectionPath(logPath, version);
        using var directories = CheckedGameLogAccess.PinnedDirectories
            .Open(Path.GetDirectoryName(path)!, () => { });
        if (Exists(path))
            using (var handle = CheckedGameLogAccess.OpenChecked(path, false, false))
                CheckedGameLogAccess.Describe(handle, path);
        return path;
    }

    internal LocalGameEvidenceBaseline Capture(string logPath, string version,
        CancellationToken cancellation = default)
    {
        var path = LocalGameEvidenceValidation.SelectionPath(logPath, version);
        var before = _probe();
        var observed = _clock.GetUtcNow();
        var budget = new Budget(_clock, cancellation);
        using var owner = CheckedGameLogAccess.PinnedDirectories
            .Open(Path.GetDirectoryName(path)!, budget.Check);
        // The process is kept only if it is running with this exact log. Otherwise the baseline
        // has no session.
        var process = Matches(before, path, observed) ? before : null;
        var session = process is null ? null : SessionKey(process);
        if (!Exists(path))
        {
            budget.Check();
            // With no log file, the baseline is valid only if the file is still absent and the
            // same game session is still running after the budget check.
            if (Exists(path) || process is not null &&
                !SameSession(process, _probe(), path, _clock.GetUtcNow()))
            {
                throw new LocalFirstUseException("firstUse.evidence_changed");
            }
            return new(observed, null, 0, null, session, process?.StartedAt);
        }

        using var handle = CheckedGameLogAccess.OpenChecked(path, false, true);
        using var stream = new FileStream(handle, FileAccess.Read, 16 * 1024);
        CheckedGameLogAccess.FileStamp stamp;
        stamp = CheckedGameLogAccess.Describe(handle, path);
        // Logs over 64 MiB (67,108,864 bytes) are rejected before hashing.
        if (stamp.Length > 64L * 1024 * 1024)
            throw new LocalFirstUseException("firstUse.evidence_limit");
        var identity = CheckedGameLogAccess.PersistentIdentity(handle);
        // Hashing twice from position 0 detects content that changes during reading, along with
        // the stamp and identity re-checks below.
        var fingerprintHash = Hash(stream, stamp.Length, budget.Check);
        var finalHash = Hash(stream, stamp.Length, budget.Check);
        if (stamp != CheckedGameLogAccess.Describe(handle, path) ||
            fingerprintHash != finalHash ||
            identity != CheckedGameLogAccess.PersistentIdentity(handle))
        {
            throw new LocalFirstUseException("firstUse.evidence_changed");
        }
        // The process is probed again so that a game restart during hashing counts as changed
        // evidence.
        var after = _probe();
        if (process is not null && !SameSession(process, after, path, _clock.GetUtcNow()))
            throw new LocalFirstUseException("firstUse.evidence_changed");
        budget.Check();
        return new(observed, identity, stamp.Length, finalHash, session, process?.StartedAt);
    }

    internal FreshGameEvidenceResult ReadCurrent(string logPath, string version,
        CancellationToken cancellation = default)
    {
        var observed = _clock.GetUtcNow();
        var process = _probe();
        if (!Matches(process, logPath, observed))
        {
            return new(process.State == "unknown"
                ? "processUnknown" : "notRunning");
        }
        return Read(logPath, version,
            new(process.StartedAt!.Value, null, 0, null, SessionKey(process),
                process.StartedAt), cancellation);
    }

    internal static bool Matches(GameProcessSession process, string path,
        DateTimeOffset now)
    {
        // The start time must be UTC, between the Unix epoch and now. The session id must be 1 to
        // 256 characters with no control characters.
        if (process.State != "running" || process.LogPath is null ||
            process.StartedAt is not { Offset: { Ticks: 0 } } started ||
            started < DateTimeOffset.UnixEpoch || started > now ||
            process.SessionId is null or { Length: < 1 or > 256 } ||
            process.SessionId.Any(char.IsControl)) return false;
        // Compared case-insensitively, since Windows paths are case-insensitive.
        return process.LogPath.Equals(path, StringComparison.OrdinalIgnoreCase);
    }

    internal static string SessionKey(GameProcessSession process)
    {
        // Only a SHA-256 hex of the session id is stored, never the raw id.
        return TextHash(process.SessionId!);
    }

    private static bool SameSession(GameProcessSession before, GameProcessSession after,
        string path, DateTimeOffset now)
    {
        // Same session means the same start time and session id, and the process still matches the
        // log.
        return Matches(after, path, now) && before.StartedAt == after.StartedAt &&
            before.SessionId == after.SessionId;
    }

    private static bool Exists(string path)
    {
        try
        {
            // A directory or reparse point at the log path throws rather than reading as missing.
            if ((File.GetAttributes(path) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new LocalFirstUseException("firstUse.source_invalid");
            }
            return true;
        }
        catch (Exception exception) when (exception is
            FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    private sealed class Budget(TimeProvider clock, CancellationToken cancellation)
    {
        private readonly long _start = clock.GetTimestamp();
        internal void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            // Fifteen seconds measured from construction. Each hash block and each stage calls
            // Check, so a slow disk ends the capture.
            if (clock.GetElapsedTime(_start) >= TimeSpan.FromSeconds(15))
                throw new LocalFirstUseException("firstUse.evidence_limit");
        }
    }

    private sealed class Buffers : IDisposable
    {
        internal byte[] Block { get; } = new byte[16 * 1024];
        internal byte[] Line { get; } = new byte[64 * 1024];
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Block);
            CryptographicOperations.ZeroMemory(Line);
        }
    }

    /// <summary>
    /// Throws on invalid UTF-16, such as a lone surrogate, instead of substituting characters, so
    /// distinct ids never share a hash.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static string TextHash(string text)
    {
        var bytes = Utf8.GetBytes(text);
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private static string Hash(FileStream stream, long length, Action check,
        long start = 0)
    {
        stream.Position = start;
        var block = new byte[16 * 1024];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (length > 0)
            {
                check();
                // At most one 16 KiB block per read. A 40,000-byte log takes reads of 16,384,
                // 16,384 and 7,232 bytes.
                var count = stream.Read(block, 0, (int)Math.Min(length, block.Length));
                // A file shorter than its stamped length ends the read early and fails instead of
                // hashing partial content.
                if (count == 0) throw new IOException();
                hash.AppendData(block.AsSpan(0, count));
                length -= count;
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally { CryptographicOperations.ZeroMemory(block); }
    }
}
