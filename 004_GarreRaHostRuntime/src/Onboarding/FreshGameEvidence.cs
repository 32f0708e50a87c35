/*
 * Captures and checks evidence from the game's log file that a handle and PlayerGeid were written
 * under the current game process session. Capture records a baseline before the player acts: file
 * identity, length, a SHA-256 of the content and a hashed session key. Read later scans only what
 * follows that baseline and accepts identity lines timed after both the capture and the process
 * start. Each method first resolves the selection path and pins its directory chain, and long
 * steps call a Budget that enforces cancellation and a 15-second limit. The probed game process
 * must show the same session before and after a read, or LocalFirstUseException reports the
 * evidence as changed.
 */
using System.Security.Cryptography;
using System.Text;
using GarreRa.Core.Parsing;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// State is one of the strings returned by Read and ReadCurrent. The other members are set only for
/// candidate, where EvidenceStamp is a SHA-256 hex over file identity, session key, handle,
/// PlayerGeid and sighting ticks.
/// </summary>
internal sealed record FreshGameEvidenceResult(string State, string? Handle = null,
    DateTimeOffset? ObservedAt = null, string? EvidenceStamp = null);

internal sealed partial class FreshGameEvidenceReader(
    Func<GameProcessSession>? processProbe = null, TimeProvider? time = null)
{
    /// <summary>
    /// The probe is called before and after reads so that a restarted game is detected.
    /// </summary>
    private readonly Func<GameProcessSession> _probe = processProbe ?? GameLogIdentityReader.Probe;
    private readonly TimeProvider _clock = time ?? TimeProvider.System;

    /// <summary>
    /// Validates the selected log path without hashing: the directory chain is pinned, and an
    /// existing file is opened and described, which throws on an invalid source. A missing file is
    /// accepted.
    /// </summary>
    internal string CheckSelection(string logPath, string version)
    {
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
        // A process for another log, or one failing Matches, leaves the baseline without a
        // session, and the later session checks are skipped.
        var process = Matches(before, path, observed) ? before : null;
        var session = process is null ? null : SessionKey(process);
        // For a missing file, after the budget check the file must still be absent and the session
        // unchanged. The baseline then has no identity, a zero length and no hash.
        if (!Exists(path))
        {
            budget.Check();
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
        // Example: a 70 MiB log exceeds the 64 MiB cap and throws evidence_limit before any
        // hashing.
        if (stamp.Length > 64L * 1024 * 1024)
            throw new LocalFirstUseException("firstUse.evidence_limit");
        var identity = CheckedGameLogAccess.PersistentIdentity(handle);
        // Both hashes read the first stamp.Length bytes from position zero. Differing hashes, or a
        // changed stamp or identity, mean the file changed while it was being captured.
        var fingerprintHash = Hash(stream, stamp.Length, budget.Check);
        var finalHash = Hash(stream, stamp.Length, budget.Check);
        if (stamp != CheckedGameLogAccess.Describe(handle, path) ||
            fingerprintHash != finalHash ||
            identity != CheckedGameLogAccess.PersistentIdentity(handle))
        {
            throw new LocalFirstUseException("firstUse.evidence_changed");
        }
        var after = _probe();
        // The game must still run the same session, so the hash cannot come from a restarted
        // game's file.
        if (process is not null && !SameSession(process, after, path, _clock.GetUtcNow()))
            throw new LocalFirstUseException("firstUse.evidence_changed");
        budget.Check();
        return new(observed, identity, stamp.Length, finalHash, session, process?.StartedAt);
    }

    /// <summary>
    /// Builds a baseline that takes the process start as its capture time and has no file identity,
    /// a zero cursor and no prefix hash. Lines written at any point during this process can
    /// therefore qualify in Read.
    /// </summary>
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

    /// <summary>
    /// Looks for the identity the running game wrote after the baseline was captured. The same
    /// file is read on from the baseline's cursor once its prefix still hashes as captured, and a
    /// replaced file from its start. One identity gives "candidate", more give "conflict", none
    /// "waiting", and a file that no longer continues its baseline "changed".
    /// </summary>
    internal FreshGameEvidenceResult Read(string logPath, string version,
        LocalGameEvidenceBaseline? baseline, CancellationToken cancellation = default)
    {
        var path = LocalGameEvidenceValidation.SelectionPath(logPath, version);
        var observed = _clock.GetUtcNow();
        var process = _probe();
        // A game that is not running, logs elsewhere or reports malformed session data gives
        // notRunning, unless the probe state is unknown.
        if (!Matches(process, path, observed))
        {
            return new(process.State == "unknown" ? "processUnknown" : "notRunning");
        }
        // One budget covers pinning, hashing and scanning, so the whole read is limited to 15
        // seconds.
        var budget = new Budget(_clock, cancellation);
        using var directories = CheckedGameLogAccess.PinnedDirectories
            .Open(Path.GetDirectoryName(path)!, budget.Check);
        // Without a baseline nothing is fresh yet.
        if (baseline is null || !Exists(path)) return new("waiting");

        using var handle = CheckedGameLogAccess.OpenChecked(path, false, true);
        using var stream = new FileStream(handle, FileAccess.Read, 16 * 1024);
        var stamp = CheckedGameLogAccess.Describe(handle, path);
        if (stamp.Length > LocalGameEvidenceValidation.MaximumFileBytes)
            throw new LocalFirstUseException("firstUse.evidence_limit");
        var identity = CheckedGameLogAccess.PersistentIdentity(handle);
        var start = 0L;
        // For the same file identity, the file must still be at least the baseline length and its
        // first Cursor bytes must hash to the captured prefix before scanning starts at the
        // cursor. A different identity means a replaced file, which is scanned from byte zero.
        // Example: with a cursor of 1000 and a 1500-byte file whose prefix is unchanged, only
        // bytes 1000 to 1500 are scanned.
        if (identity == baseline.FileIdentity)
        {
            if (stamp.Length < baseline.Cursor ||
                Hash(stream, baseline.Cursor, budget.Check) != baseline.PrefixHash)
            {
                return new("changed");
            }
            start = baseline.Cursor;
        }

        // Only an identity written after the capture and during this game process counts; the
        // latest sighting of each identity is kept.
        var started = process.StartedAt!.Value;
        var found = new Dictionary<(string, string), LocalGameIdentityRecord>();
        using (var buffers = new Buffers())
        {
            // Scans from start to the stamped length; the callback returns true for every line, so
            // no line stops the scan early.
            CheckedGameLogAccess.ReadLines(stream, start, stamp.Length, buffers.Block, buffers.Line,
                budget.Check, false, bytes =>
                {
                    string line;
                    // Strict UTF-8 throws on invalid bytes, and such a line is skipped rather than
                    // failing the read.
                    try { line = Utf8.GetString(bytes); }
                    catch (DecoderFallbackException) { return true; }
                    if (LocalGameIdentityLine.Parse(line, observed, out var record) ==
                        LocalGameIdentityLineState.Valid &&
                        LocalGameIdentityLine.MeetsSessionTime(record!, baseline.CapturedAt, started, observed))
                    {
                        // Handles are keyed case-insensitively together with PlayerGeid. So "Abc"
                        // and "ABC" with the same PlayerGeid are one identity, while one handle
                        // with two PlayerGeid values is a conflict.
                        var key = (record!.Handle.ToUpperInvariant(), record.PlayerGeid);
                        // On equal times the record read later replaces the earlier one.
                        if (!found.TryGetValue(key, out var known) || known.ObservedAt <= record.ObservedAt)
                            found[key] = record;
                    }
                    return true;
                });
        }
        // A game restarted during the read could have written another session's lines.
        if (!SameSession(process, _probe(), path, _clock.GetUtcNow()))
            throw new LocalFirstUseException("firstUse.evidence_changed");
        budget.Check();
        // Zero identities give waiting; two or more give conflict.
        if (found.Count != 1) return new(found.Count == 0 ? "waiting" : "conflict");
        var candidate = found.Values.Single();
        // The stamp stays the same for as long as the same sighting in the same file and session
        // is the latest.
        return new("candidate", candidate.Handle, candidate.ObservedAt, TextHash(string.Join('\n',
            identity, SessionKey(process), candidate.Handle, candidate.PlayerGeid,
            candidate.ObservedAt.UtcTicks)));
    }

    /// <summary>
    /// Requires state running, a UTC start time between the Unix epoch and now, and a session id of
    /// 1 to 256 characters with no control characters. The process log path must also equal path,
    /// ignoring case.
    /// </summary>
    internal static bool Matches(GameProcessSession process, string path,
        DateTimeOffset now)
    {
        if (process.State != "running" || process.LogPath is null ||
            process.StartedAt is not { Offset: { Ticks: 0 } } started ||
            started < DateTimeOffset.UnixEpoch || started > now ||
            process.SessionId is null or { Length: < 1 or > 256 } ||
            process.SessionId.Any(char.IsControl)) return false;
        return process.LogPath.Equals(path, StringComparison.OrdinalIgnoreCase);
    }

    internal static string SessionKey(GameProcessSession process)
    {
        // Baselines and stamps carry only this SHA-256 hex, never the raw session id.
        return TextHash(process.SessionId!);
    }

    private static bool SameSession(GameProcessSession before, GameProcessSession after,
        string path, DateTimeOffset now)
    {
        // The new probe must still match and must report the same start time and session id.
        return Matches(after, path, now) && before.StartedAt == after.StartedAt &&
            before.SessionId == after.SessionId;
    }

    /// <summary>
    /// Returns true for a regular file and false when the file or a parent folder is missing. A
    /// directory or reparse point throws source_invalid, and other errors propagate.
    /// </summary>
    private static bool Exists(string path)
    {
        try
        {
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
        /// <summary>
        /// Time runs from the budget's creation, so all checks in one Capture or Read share the
        /// same 15 seconds.
        /// </summary>
        private readonly long _start = clock.GetTimestamp();
        internal void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            if (clock.GetElapsedTime(_start) >= TimeSpan.FromSeconds(15))
                throw new LocalFirstUseException("firstUse.evidence_limit");
        }
    }

    private sealed class Buffers : IDisposable
    {
        /// <summary>
        /// Both arrays are zeroed on dispose so that log content does not stay in memory.
        /// </summary>
        internal byte[] Block { get; } = new byte[16 * 1024];
        internal byte[] Line { get; } = new byte[64 * 1024];
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Block);
            CryptographicOperations.ZeroMemory(Line);
        }
    }

    /// <summary>
    /// Throws on invalid bytes and emits no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static string TextHash(string text)
    {
        var bytes = Utf8.GetBytes(text);
        // The UTF-8 copy of the input is zeroed after hashing, even when hashing throws.
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Hashes exactly length bytes from start and checks the budget before each 16 KiB block. A
    /// stream that ends early throws IOException, so a file that shrank fails the hash.
    /// </summary>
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
                var count = stream.Read(block, 0, (int)Math.Min(length, block.Length));
                // A zero-byte read before length reaches zero means the file is shorter than the
                // length requested.
                if (count == 0) throw new IOException();
                hash.AppendData(block.AsSpan(0, count));
                length -= count;
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally { CryptographicOperations.ZeroMemory(block); }
    }
}
