/*
 * Looks for the player's identity in a selected game log and in the .log archives of the
 * logbackups folder beside it. The result is one candidate, or a missing or conflict state with a
 * baseline. Scan validates the selection and pins both folders. It opens each listed file in
 * sorted order, stamps it and reads exactly the stamped length, hashing the bytes and parsing each
 * line. Only the newest record per identity key is kept. A local Check enforces cancellation and a
 * time budget throughout. Failures are thrown as DiscoveryFailure and turned into a state-only
 * result.
 */
namespace GarreRa.HostRuntime.Onboarding;

using System.Security.Cryptography;
using System.Text;
using GarreRa.Core.Parsing;
using GarreRa.HostRuntime.Presence;

internal sealed record LocalLogEvidenceObservation(
    string State,
    string? SourceKey = null,
    string? EvidenceKey = null,
    bool RequiresFreshEvidence = false,
    string? Handle = null,
    DateTimeOffset? ObservedAt = null,
    string? Origin = null,
    bool ScopeChecked = false,
    bool IdentityConfirmed = false);

/// <summary>
/// Failure results from Scan carry only State, leaving ScopeChecked false and every other field
/// null.
/// </summary>
internal sealed record LocalIdentityDiscoveryResult(
    string State,
    bool ScopeChecked = false,
    string? Handle = null,
    DateTimeOffset? ObservedAt = null,
    string? ScopeStamp = null,
    LocalGameEvidenceBaseline? Baseline = null);

internal sealed class LocalIdentityDiscovery
{
    /// <summary>
    /// ListScope throws "limit" on the 513th archive, so at most 512 archives are read besides the
    /// current log.
    /// </summary>
    private const int MaximumArchives = 512;
    private const long MaximumFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The running sum is checked after each file is stamped and before it is read. With five 60
    /// MiB files, the fourth brings the total to 240 MiB and passes, while the fifth brings it to
    /// 300 MiB and fails.
    /// </summary>
    private const long MaximumTotalBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Measured from the start of Scan, so it covers pinning, listing and reading together.
    /// </summary>
    private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Invalid bytes throw DecoderFallbackException, which Scan turns into "invalid"; the same
    /// encoding builds the scope stamp bytes.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private readonly TimeProvider _clock;

    public LocalIdentityDiscovery(TimeProvider? timeProvider = null)
    {
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Reads the selected log and every archive in its logbackups folder for the player's identity
    /// lines. One identity gives "candidate". None gives "missing" and more than one "conflict",
    /// both with a baseline at the current log's end, so that only a later game session can prove
    /// the identity. A log that changes while read, an unsafe path, text that is not UTF-8 or a
    /// scope past its limits ends the scan with that state and the scope unchecked.
    /// </summary>
    internal LocalIdentityDiscoveryResult Scan(string logPath, string version,
        CancellationToken cancellation = default)
    {
        // This runs before the try, so anything it throws reaches the caller instead of becoming a
        // state.
        var path = ValidateSelection(logPath, version);
        var started = _clock.GetTimestamp();
        // Passed into pinning, listing and line reading as well as called per file. A cancellation
        // exception is not caught by Scan and propagates.
        void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            if (_clock.GetElapsedTime(started) >= TimeBudget) throw new DiscoveryFailure("limit");
        }

        // Declared outside the try so the finally disposes every stream opened before a failure.
        var logs = new List<OpenedLog>();
        try
        {
            // One capture time is shared by the parser and the baseline.
            var capturedAt = _clock.GetUtcNow();
            var directory = Path.GetDirectoryName(path)!;
            var backups = Path.Combine(directory, "logbackups");
            using var pinned = CheckedGameLogAccess.PinnedDirectories.Open(directory, Check);
            // A logbackups entry that is a link or a file gives "unsafe"; an absent one just means
            // no archives.
            var exists = BackupExists(backups);
            using var pinnedBackups = exists ? CheckedGameLogAccess.PinnedDirectories.Open(backups, Check) : null;
            // Handles are uppercased in the key, so records differing only in handle case count as
            // one identity.
            var found = new Dictionary<(string, string), LocalGameIdentityRecord>();
            var total = 0L;
            using var buffers = new ScanBuffers();
            foreach (var file in ListScope(path, backups, exists, Check))
            {
                Check();
                OpenedLog log;
                try
                {
                    var stream = new FileStream(CheckedGameLogAccess.OpenChecked(file, false, true), FileAccess.Read, 16 * 1024);
                    // The stream is not yet in logs here, so it must be disposed on this path.
                    try { log = new OpenedLog(file, stream, CheckedGameLogAccess.Describe(stream.SafeFileHandle, file)); }
                    catch { stream.Dispose(); throw; }
                }
                // A link or folder among the logs makes the scope unsafe.
                catch (LocalFirstUseException) { throw new DiscoveryFailure("unsafe"); }
                // Added before the limit check so the finally still disposes it if the limit
                // throws.
                logs.Add(log);
                total += log.Stamp.Length;
                if (log.Stamp.Length > MaximumFileBytes || total > MaximumTotalBytes) throw new DiscoveryFailure("limit");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Reading stops at the stamped length, so bytes appended after opening are neither
                // parsed nor hashed. The callback returns true for every line.
                CheckedGameLogAccess.ReadLines(log.Stream, 0, log.Stamp.Length, buffers.Block, buffers.Line, Check, true,
                    bytes =>
                    {
                        if (LocalGameIdentityLine.Parse(Utf8.GetString(bytes), capturedAt, out var record) ==
                            LocalGameIdentityLineState.Valid)
                        {
                            var key = (record!.Handle.ToUpperInvariant(), record.PlayerGeid);
                            // With equal times the later-read record wins, and files are read in
                            // sorted path order.
                            if (!found.TryGetValue(key, out var known) || known.ObservedAt <= record.ObservedAt)
                                found[key] = record;
                        }
                        return true;
                    }, hash);
                log.ContentHash = hash.GetHashAndReset();
                // Catches a change to this file during its own read.
                log.Verify();
            }

            // Every log is checked once more after the whole scope was read, and the scope stamp
            // names each log with its length and content.
            var scope = new StringBuilder();
            foreach (var log in logs)
            {
                // Catches changes to earlier files made while later ones were read.
                log.Verify();
                scope.Append(log.Path).Append('\n').Append(log.Stamp.Length).Append('\n')
                    .Append(Convert.ToHexString(log.ContentHash!)).Append('\n');
            }
            // Each log contributes its path, length and hex hash, each followed by a newline, in
            // sorted path order.
            var scopeStamp = Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(scope.ToString())));
            if (found.Count == 1)
            {
                var candidate = found.Values.Single();
                // A single identity carries no baseline.
                return new("candidate", true, candidate.Handle, candidate.ObservedAt, scopeStamp);
            }

            // Null when the selected log did not exist; the baseline then has no identity, length
            // 0 and no hash.
            var current = logs.SingleOrDefault(log => log.Path == path);
            var baseline = new LocalGameEvidenceBaseline(capturedAt,
                current is null ? null : CheckedGameLogAccess.PersistentIdentity(current.Stream.SafeFileHandle),
                current?.Stamp.Length ?? 0,
                current is null ? null : Convert.ToHexString(current.ContentHash!), null, null);
            return new(found.Count == 0 ? "missing" : "conflict", true, ScopeStamp: scopeStamp, Baseline: baseline);
        }
        catch (DiscoveryFailure failure) { return new(failure.State); }
        catch (DecoderFallbackException) { return new("invalid"); }
        finally
        {
            foreach (var log in logs) log.Dispose();
        }
    }

    /// <summary>
    /// Keeps the stream open for the whole scan so the final check re-describes the same handle.
    /// </summary>
    private sealed class OpenedLog(string path, FileStream stream, CheckedGameLogAccess.FileStamp stamp) : IDisposable
    {
        internal string Path { get; } = path;
        internal FileStream Stream { get; } = stream;
        internal CheckedGameLogAccess.FileStamp Stamp { get; } = stamp;
        internal byte[]? ContentHash { get; set; }
        internal void Verify()
        {
            if (CheckedGameLogAccess.Describe(Stream.SafeFileHandle, Path) != Stamp) throw new DiscoveryFailure("changed");
        }
        public void Dispose()
        {
            Stream.Dispose();
            // Runs only after the scope stamp has been built, since disposal happens in the
            // finally.
            if (ContentHash is { } value) System.Security.Cryptography.CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// One pair of buffers is reused for every file and zeroed when the scan ends.
    /// </summary>
    private sealed class ScanBuffers : IDisposable
    {
        internal byte[] Block { get; } = new byte[16 * 1024];
        internal byte[] Line { get; } = new byte[64 * 1024];
        public void Dispose()
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(Block);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(Line);
        }
    }

    private sealed class DiscoveryFailure(string state) : Exception
    {
        internal string State { get; } = state;
    }

    private static string ValidateSelection(string path, string version) =>
        LocalGameEvidenceValidation.SelectionPath(path, version);
    /// <summary>
    /// A missing selected log is not an error; a folder or link at that path gives "unsafe".
    /// </summary>
    private static bool CurrentExists(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new DiscoveryFailure("unsafe");
            return true;
        }
        catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
    private static bool BackupExists(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // The entry must be a real directory, not a link or a file.
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) throw new DiscoveryFailure("unsafe");
            return true;
        }
        catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// IgnoreInaccessible is false, so access errors while listing throw exceptions that Scan does
    /// not convert. AttributesToSkip is None, so hidden and system files are listed too.
    /// </summary>
    private static string[] ListScope(string path, string backups, bool exists, Action check)
    {
        var paths = new List<string>();
        if (CurrentExists(path)) paths.Add(path);
        var archives = 0;
        if (exists)
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
                MatchType = MatchType.Simple,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            foreach (var archive in Directory.EnumerateFiles(backups, "*.log", options))
            {
                check();
                // Post-increment compares the old count, so archives 1 through 512 pass and the
                // 513th throws.
                if (archives++ == MaximumArchives) throw new DiscoveryFailure("limit");
                paths.Add(archive);
            }
        }
        // Sorting gives the stable order that the scope stamp and the tie rule depend on.
        return paths.OrderBy(static candidate => candidate, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
