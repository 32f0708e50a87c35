/*
 * Keeps a per-user first-use onboarding state on disk as two DPAPI-encrypted JSON files: a main
 * snapshot and a deferred overlay bound to it by a SHA-256 hash of the main file's encrypted
 * bytes. Each mutating method passes a pure transform to Write. Write checks the caller's revision
 * and context callback, takes an exclusive lock file, and reads and reconciles the current state
 * before applying the transform. It then writes the overlay as pending, atomically replaces the
 * main file, and promotes pending to final. Read decrypts and validates the main file and layers
 * on the first overlay whose hash matches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>Durable, user-scoped progress handoff. DPAPI CurrentUser protects the profile identifiers and progress.</summary>
internal sealed class LocalFirstUseStore
{
    /// <summary>
    /// DPAPI optional entropy for the main file; unprotecting must supply the same bytes, and the
    /// deferred file uses a separate value so one file's blob cannot be unprotected as the other's.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.local-first-use.v1");
    /// <summary>
    /// Web defaults give camelCase names; matching stays case-sensitive, any unknown property fails
    /// deserialization, and nesting is capped at 12, the same depth used for the duplicate-name
    /// parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };
    private static readonly byte[] DeferredEntropy = Encoding.UTF8.GetBytes("GarreRa.local-first-use-deferred.v1");
    /// <summary>
    /// 128 KiB cap applied to the file on disk, the decrypted plaintext, the serialized JSON and
    /// the encrypted output, so no read allocates more than this.
    /// </summary>
    private const int MaximumBytes = 131072;
    private readonly string _directory;
    private readonly string _deferredDirectory;
    /// <summary>
    /// Supplies the UTC time for SavedAt stamps and for proof and baseline validity checks; falls
    /// back to the system clock.
    /// </summary>
    private readonly TimeProvider _time;

    public LocalFirstUseStore(string root, TimeProvider? time = null)
    {
        // Main and deferred stores live in sibling subdirectories of the fully resolved root.
        _directory = Path.Combine(Path.GetFullPath(root), "local-first-use-v1");
        _time = time ?? TimeProvider.System;
        _deferredDirectory = Path.Combine(Path.GetFullPath(root), "local-first-use-deferred-v1");
    }

    private string StatePath => Path.Combine(_directory, "state.bin");

    /// <summary>
    /// Returns LocalFirstUseSnapshot.Empty only when the main file or its directory is absent; any
    /// other storage, decryption, JSON or validation failure becomes firstUse.read_failed rather
    /// than a silent reset.
    /// </summary>
    internal LocalFirstUseSnapshot Read()
    {
        try
        {
            // Refuses a path that runs through a reparse point before opening it.
            Safe(StatePath);
            byte[] encrypted;
            try
            {
                using var input = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // An empty or oversized file is corrupt; after reading exactly Length bytes, one
                // more readable byte means the file grew mid-read and is rejected too.
                if (input.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                encrypted = new byte[checked((int)input.Length)];
                input.ReadExactly(encrypted);
                if (input.ReadByte() != -1) throw new InvalidDataException();
            }
            catch (FileNotFoundException) { return LocalFirstUseSnapshot.Empty; }
            catch (DirectoryNotFoundException) { return LocalFirstUseSnapshot.Empty; }
            // A blob protected for another user or with other entropy throws
            // CryptographicException, which the outer filter maps to read_failed.
            var bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                if (bytes.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                // The bytes are parsed once just to reject duplicate property names at any depth
                // before the typed deserialization runs.
                using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
                Unique(document.RootElement);
                var stored = JsonSerializer.Deserialize<Document>(bytes, Json);
                // Only schema 3 is accepted, and a Value of null is rejected as well.
                if (stored is null || stored.SchemaVersion != 3 || stored.Value is null) throw new InvalidDataException();
                var main = stored.Value.Current();
                LocalFirstUseValidation.Check(main);
                // The overlay is matched against the still-encrypted main bytes, so its hash
                // covers the file exactly as stored.
                return ReadDeferred(main, encrypted);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (StorageError(ex) || ex is LocalFirstUseException)
        {
            throw new LocalFirstUseException("firstUse.read_failed");
        }
    }

    /// <summary>
    /// Binds a proven game handle to a device profile and records the confirmation on its source.
    /// The proof must be valid now; with no sources yet it is accepted without one, otherwise its
    /// source must exist and be the selected one.
    /// </summary>
    internal LocalFirstUseSnapshot ConfirmIdentity(long revision, string operationId, LocalIdentityProof proof, Func<bool> evidenceCurrent)
    {
        if (!proof.Valid(_time.GetUtcNow())) throw new LocalFirstUseException("firstUse.evidence_required");
        return Write(revision, operationId, evidenceCurrent, old =>
        {
            var source = old.Sources.SingleOrDefault(s => s.SourceKey == proof.SourceKey);
            // The empty branch lets identity be confirmed before any log source exists; source
            // stays null and Sources is left as it was.
            if (old.Sources.Count == 0) { }
            else if (source is null || old.SelectedSourceKey != source.SourceKey) throw new LocalFirstUseException("firstUse.source_changed");
            // A source awaiting fresh evidence accepts only a freshSession proof whose baseline
            // key equals the key of the stored baseline; a missing stored baseline fails this as
            // well.
            if (source?.NeedsFreshGameEvidence is true && (proof.Origin != "freshSession" || source.Baseline is null || proof.BaselineKey != LocalGameEvidenceValidation.Key(source.Baseline)))
                throw new LocalFirstUseException("firstUse.evidence_required");
            // Handles match case-insensitively, so a known handle reuses its profile; otherwise a
            // new profile gets a 32-hex-digit GUID id and the current time.
            var profile = old.Profiles.SingleOrDefault(p => p.Handle.Equals(proof.Handle, StringComparison.OrdinalIgnoreCase)) ?? new LocalDeviceProfile(Guid.NewGuid().ToString("N"), proof.Handle, _time.GetUtcNow());
            // Confirmation clears the source's fresh-evidence demand and baseline and marks log
            // setup pending. It also drops progress when the active profile changes; switching
            // from profile A to B discards A's progress.
            return old with
            {
                Profiles = old.Profiles.Contains(profile) ? old.Profiles : [.. old.Profiles, profile],
                ActiveProfileId = profile.Id,
                LogSetupPending = true,
                Sources = source is null ? old.Sources : old.Sources.Select(s => s.SourceKey != source.SourceKey ? s : s with
                {
                    NeedsFreshGameEvidence = false,
                    Baseline = null,
                    ConfirmedProfileId = profile.Id,
                    ConfirmedObservedAt = proof.ObservedAt,
                    ConfirmedOrigin = proof.Origin
                }).ToArray(),
                Progress = old.ActiveProfileId == profile.Id ? old.Progress : null
            };
        });
    }

    /// <summary>
    /// Selects a log source by normalized path, creating it when no existing source matches
    /// case-insensitively. Re-selecting the current source keeps the active profile and progress,
    /// choosing another clears both, and any selection ends log deferral.
    /// </summary>
    internal LocalFirstUseSnapshot SelectSource(long revision, string operationId, string logPath, string version, Func<bool> current)
    {
        var path = LocalGameEvidenceValidation.SelectionPath(logPath, version);
        return Write(revision, operationId, current, old =>
        {
            var source = old.Sources.SingleOrDefault(s => s.LogPath.Equals(path, StringComparison.OrdinalIgnoreCase)) ??
                new LocalFirstUseSource(Guid.NewGuid().ToString("N"), path, version, false, null, null, null, null);
            return old with
            {
                Sources = old.Sources.Any(s => s.SourceKey == source.SourceKey) ? old.Sources : [.. old.Sources, source],
                SelectedSourceKey = source.SourceKey,
                LogDeferred = false,
                ActiveProfileId = old.SelectedSourceKey == source.SourceKey ? old.ActiveProfileId : null,
                Progress = old.SelectedSourceKey == source.SourceKey ? old.Progress : null
            };
        });
    }

    /// <summary>
    /// Demands new game evidence on the selected source and drops its confirmation, the active
    /// profile and progress. A supplied baseline must pass validation at the current time.
    /// </summary>
    internal LocalFirstUseSnapshot RequireFreshGameEvidence(long revision, string operationId, string sourceKey, LocalGameEvidenceBaseline? baseline, Func<bool> current, string? replacingBaselineKey = null)
        => Write(revision, operationId, current, old =>
        {
            var source = old.Sources.SingleOrDefault(s => s.SourceKey == sourceKey) ?? throw new LocalFirstUseException("firstUse.source_changed");
            if (old.SelectedSourceKey != sourceKey) throw new LocalFirstUseException("firstUse.source_changed");
            if (baseline is not null && !LocalGameEvidenceValidation.Baseline(baseline, _time.GetUtcNow()))
                throw new LocalFirstUseException("firstUse.evidence_required");
            var originalBaseline = source.Baseline;
            // An existing baseline can only be replaced by naming its key in replacingBaselineKey
            // and supplying one captured no earlier. A stored 10:00 baseline can give way to one
            // from 10:05 but not 09:59, and passing null cannot remove it.
            if (originalBaseline is not null && (replacingBaselineKey != LocalGameEvidenceValidation.Key(originalBaseline) || baseline is null || baseline.CapturedAt < originalBaseline.CapturedAt))
                throw new LocalFirstUseException("firstUse.evidence_required");
            return old with
            {
                Sources = old.Sources.Select(s => s.SourceKey != sourceKey ? s : s with
                {
                    NeedsFreshGameEvidence = true,
                    Baseline = baseline,
                    ConfirmedProfileId = null,
                    ConfirmedObservedAt = null,
                    ConfirmedOrigin = null
                }).ToArray(),
                ActiveProfileId = null,
                Progress = null
            };
        });

    /// <summary>
    /// Clears the selected source's confirmation, the active profile and progress, but leaves any
    /// fresh-evidence demand and baseline in place; a key that is not selected is refused.
    /// </summary>
    internal LocalFirstUseSnapshot InvalidateSourceIdentity(long revision, string operationId, string sourceKey, Func<bool> current)
        => Write(revision, operationId, current, old =>
        {
            if (old.SelectedSourceKey != sourceKey) throw new LocalFirstUseException("firstUse.source_changed");
            return old with
            {
                Sources = old.Sources.Select(s => s.SourceKey != sourceKey ? s : s with
                {
                    ConfirmedProfileId = null,
                    ConfirmedObservedAt = null,
                    ConfirmedOrigin = null
                }).ToArray(),
                ActiveProfileId = null,
                Progress = null
            };
        });

    /// <summary>
    /// Turns listening on or off for the selected source. Turning it off needs nothing more;
    /// turning it on needs no outstanding evidence demand, a confirmed profile, and that profile
    /// being the active one.
    /// </summary>
    internal LocalFirstUseSnapshot SetListening(long revision, string operationId, string sourceKey, bool enabled, Func<bool> current)
        => Write(revision, operationId, current, old =>
        {
            var source = old.Sources.SingleOrDefault(s => s.SourceKey == sourceKey) ?? throw new LocalFirstUseException("firstUse.source_changed");
            if (old.SelectedSourceKey != sourceKey) throw new LocalFirstUseException("firstUse.source_changed");
            if (enabled && (source.NeedsFreshGameEvidence || source.ConfirmedProfileId is null || old.ActiveProfileId != source.ConfirmedProfileId))
                throw new LocalFirstUseException("firstUse.evidence_required");
            // Enabling finishes log setup only while no deferred-statistics choice is recorded;
            // with a recorded choice LogSetupPending is left as is.
            var enabling = enabled && !old.DeferredStatisticsAllowed.HasValue;
            return old with
            {
                LogSetupPending = enabling ? false : old.LogSetupPending,
                Sources = old.Sources.Select(s => s.SourceKey != sourceKey ? s : s with { ListeningEnabled = enabled }).ToArray()
            };
        });

    /// <summary>
    /// Replaces progress wholesale; null clears it, and the result still goes through the snapshot
    /// validation inside Write.
    /// </summary>
    internal LocalFirstUseSnapshot SaveProgress(long revision, string operationId, LocalFirstUseProgress? progress, Func<bool> current)
        => Write(revision, operationId, current, old => old with { Progress = progress });

    /// <summary>
    /// Postpones log setup: no source is selected, no profile is active, progress jumps to the
    /// fixed log/local value and any statistics choice is reset. Sources stay in the snapshot but
    /// reach disk only through the overlay, since the main file stores none while deferred.
    /// </summary>
    internal LocalFirstUseSnapshot DeferLog(long revision, string operationId, Func<bool> current)
        => Write(revision, operationId, current, old => old with
        {
            SelectedSourceKey = null,
            ActiveProfileId = null,
            Progress = new LocalFirstUseProgress("log", "local", null, null, null),
            LogDeferred = true,
            DeferredStatisticsAllowed = null
        });

    /// <summary>
    /// Records the statistics choice, allowed only while log setup is deferred.
    /// </summary>
    internal LocalFirstUseSnapshot SetDeferredStatistics(long revision, string operationId, bool allowed, Func<bool> current)
        => Write(revision, operationId, current, old =>
        {
            if (!old.LogDeferred) throw new LocalFirstUseException("firstUse.context_changed");
            return old with { DeferredStatisticsAllowed = allowed };
        });

    /// <summary>
    /// Resets the statistics choice to undecided without checking deferral.
    /// </summary>
    internal LocalFirstUseSnapshot ClearDeferredStatistics(long revision, string operationId, Func<bool> current)
        => Write(revision, operationId, current, old => old with { DeferredStatisticsAllowed = null });

    /// <summary>
    /// Removes a profile with every reference to it: source confirmations, the active id and
    /// progress owned by it. The id format is checked before any disk work, and an absent id fails
    /// as profile_changed.
    /// </summary>
    internal LocalFirstUseSnapshot ForgetProfile(long revision, string operationId, string profileId, Func<bool> current)
    {
        if (!LocalFirstUseValidation.Id(profileId)) throw new LocalFirstUseException("firstUse.invalid_request");
        return Write(revision, operationId, current, old =>
        {
            if (!old.Profiles.Any(p => p.Id == profileId)) throw new LocalFirstUseException("firstUse.profile_changed");
            return old with
            {
                Profiles = [.. old.Profiles.Where(p => p.Id != profileId)],
                Sources = old.Sources.Select(s => s.ConfirmedProfileId != profileId ? s : s with { ConfirmedProfileId = null, ConfirmedObservedAt = null, ConfirmedOrigin = null }).ToArray(),
                ActiveProfileId = old.ActiveProfileId == profileId ? null : old.ActiveProfileId,
                Progress = old.Progress?.ProfileId == profileId ? null : old.Progress
            };
        });
    }

    /// <summary>
    /// Runs one optimistic, locked update. The stored revision must equal the caller's, and the
    /// stored operation id must differ from the new one, so a replayed operation is refused. The
    /// context callback is rechecked at several points so a stale context aborts before the main
    /// file changes.
    /// </summary>
    private LocalFirstUseSnapshot Write(long revision, string operationId, Func<bool> current, Func<LocalFirstUseSnapshot, LocalFirstUseSnapshot> change)
    {
        // Keeping revision below long.MaxValue - 1 means revision + 1 cannot overflow.
        if (revision is < 0 or >= long.MaxValue - 1 || !LocalFirstUseValidation.Id(operationId))
            throw new LocalFirstUseException("firstUse.invalid_request");
        string? temporary = null;
        try
        {
            Safe(StatePath);
            Safe(StatePath + ".lock");
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            Directory.CreateDirectory(_directory);
            Safe(StatePath + ".lock");
            // The lock file is held unshared for the whole update; a second writer's open fails
            // with an IOException and surfaces as firstUse.write_failed.
            using (new FileStream(StatePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Read here includes the overlay, so the transform sees the same merged snapshot
                // that callers get.
                var old = Read();
                if (old.Revision != revision || old.OperationId == operationId) throw new LocalFirstUseException("firstUse.revision_conflict");
                // Promotes a pending overlay left by an interrupted earlier commit before building
                // on it.
                StabilizeDeferred(old);
                // Whatever revision, operation id and time the transform set are overwritten; a
                // caller at revision 4 produces revision 5.
                var value = change(old) with { Revision = revision + 1, OperationId = operationId, SavedAt = _time.GetUtcNow() };
                LocalFirstUseValidation.Check(value);
                // The main file is written through LegacySnapshot, which carries no deferral
                // fields and, while deferred, no sources.
                var json = JsonSerializer.SerializeToUtf8Bytes(new Document(3, LegacySnapshot.From(value)), Json);
                byte[] encrypted;
                try
                {
                    if (json.Length > MaximumBytes) throw new LocalFirstUseException("firstUse.invalid_request");
                    encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
                }
                finally { CryptographicOperations.ZeroMemory(json); }
                if (encrypted.Length > MaximumBytes) throw new LocalFirstUseException("firstUse.invalid_request");
                // The new main bytes go first to a uniquely named temp file, written through and
                // flushed to disk.
                temporary = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".tmp");
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    output.Write(encrypted);
                    output.Flush(true);
                }
                // The pending overlay is hashed over the new encrypted main bytes, so until the
                // main file is replaced it does not match and Read ignores it.
                WriteDeferred(value, encrypted, current);
                Safe(StatePath); Safe(temporary);
                if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
                // Re-reads to confirm no other commit changed the revision while the overlay was
                // being written.
                if (Read().Revision != revision) throw new LocalFirstUseException("firstUse.revision_conflict");
                if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
                // At revision 0 no main file is expected and File.Move fails if one has appeared;
                // otherwise StoreFileCommit replaces it, guarded by the reparse and context
                // checks.
                if (old.Revision == 0) File.Move(temporary, StatePath);
                else if (!StoreFileCommit.ReplaceIfUnchanged(
                    temporary,
                    StatePath,
                    () =>
                    {
                        Safe(StatePath);
                        return current();
                    },
                    MaximumBytes,
                    "First-use progress commit did not complete."))
                {
                    // A refused replacement is reported as a conflict if the context still holds,
                    // or as a context change if it does not.
                    throw new LocalFirstUseException(current() ? "firstUse.revision_conflict" : "firstUse.context_changed");
                }
                // Once the main file matches, pending becomes the final overlay; if this is
                // interrupted, Read still finds the matching pending file and the next Write
                // promotes it.
                CommitDeferred();
                return value;
            }
        }
        catch (Exception ex) when (StorageError(ex)) { throw new LocalFirstUseException("firstUse.write_failed"); }
        finally { if (temporary is not null) try { File.Delete(temporary); } catch (Exception ex) when (StorageError(ex)) { } }
    }

    /// <summary>
    /// Failure types from file I/O, DPAPI, JSON and access checks that map to generic read or write
    /// codes; LocalFirstUseException is not among them and passes through with its own code.
    /// </summary>
    private static bool StorageError(Exception error) => error is
        IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Walks from the full path up to the root and throws IOException if any existing element is a
    /// reparse point such as a symbolic link or junction; missing elements are skipped so paths not
    /// yet created pass.
    /// </summary>
    private static void Safe(string path)
    {
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(item); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException();
        }
    }

    /// <summary>
    /// Recursively rejects any object holding two properties with the same ordinal name, inside
    /// nested objects and arrays alike.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException();
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) Unique(item);
    }

    /// <summary>
    /// Prefers the promoted overlay, falls back to pending, and returns the main snapshot unchanged
    /// when neither matches.
    /// </summary>
    private LocalFirstUseSnapshot ReadDeferred(LocalFirstUseSnapshot main, byte[] mainBytes)
        => ReadDeferredFile(main, mainBytes, "state.bin") ?? ReadDeferredFile(main, mainBytes, "pending.bin") ?? main;

    /// <summary>
    /// Applies one overlay file only if its MainHash equals the uppercase hex SHA-256 of the main
    /// file's encrypted bytes. Any read, decrypt, parse, hash or validation failure yields null
    /// instead of an error, so an unusable overlay just falls back.
    /// </summary>
    private LocalFirstUseSnapshot? ReadDeferredFile(LocalFirstUseSnapshot main, byte[] mainBytes, string name)
    {
        try
        {
            var path = Path.Combine(_deferredDirectory, name);
            Safe(path);
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (input.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
            var encrypted = new byte[checked((int)input.Length)];
            input.ReadExactly(encrypted);
            if (input.ReadByte() != -1) throw new InvalidDataException();
            var bytes = ProtectedData.Unprotect(encrypted, DeferredEntropy, DataProtectionScope.CurrentUser);
            try
            {
                if (bytes.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
                using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
                Unique(document.RootElement);
                var deferred = JsonSerializer.Deserialize<DeferredDocument>(bytes, Json);
                if (deferred is null || deferred.SchemaVersion != 1 || deferred.MainHash != Convert.ToHexString(SHA256.HashData(mainBytes)))
                    return null;
                // The overlay supplies deferral state, progress, sources and the log-setup flag;
                // revision, profiles, active profile and selected source come from the main file.
                var value = main with
                {
                    LogDeferred = deferred.LogDeferred,
                    DeferredStatisticsAllowed = deferred.DeferredStatisticsAllowed,
                    Progress = deferred.Progress,
                    Sources = deferred.Sources,
                    LogSetupPending = deferred.LogSetupPending
                };
                LocalFirstUseValidation.Check(value);
                return value;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception exception) when (StorageError(exception) || exception is LocalFirstUseException) { return null; }
    }

    /// <summary>
    /// Writes the overlay for a snapshot about to be committed as pending.bin, tied to the new main
    /// bytes by hash. Oversized data throws InvalidDataException, which Write reports as
    /// write_failed.
    /// </summary>
    private void WriteDeferred(LocalFirstUseSnapshot value, byte[] mainBytes, Func<bool> current)
    {
        var path = Path.Combine(_deferredDirectory, "pending.bin");
        Safe(path);
        var json = JsonSerializer.SerializeToUtf8Bytes(new DeferredDocument(1, Convert.ToHexString(SHA256.HashData(mainBytes)), value.LogDeferred, value.DeferredStatisticsAllowed, value.Progress, value.Sources)
        {
            LogSetupPending = value.LogSetupPending
        }, Json);
        byte[] encrypted;
        try
        {
            if (json.Length > MaximumBytes) throw new InvalidDataException();
            encrypted = ProtectedData.Protect(json, DeferredEntropy, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
        if (encrypted.Length > MaximumBytes) throw new InvalidDataException();
        Directory.CreateDirectory(_deferredDirectory);
        var temporary = Path.Combine(_deferredDirectory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(encrypted);
                output.Flush(true);
            }
            Safe(path); Safe(temporary);
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            // A first pending file is moved into place directly; an existing one is replaced
            // through StoreFileCommit, guarded by the reparse and context checks.
            if (!File.Exists(path))
            {
                File.Move(temporary, path);
                return;
            }
            if (!StoreFileCommit.ReplaceIfUnchanged(temporary, path, () => { Safe(path); return current(); }, MaximumBytes, "Deferred progress commit did not complete."))
                throw new LocalFirstUseException("firstUse.write_failed");
        }
        finally { try { File.Delete(temporary); } catch (Exception error) when (StorageError(error)) { } }
    }

    /// <summary>
    /// Promotes pending.bin to state.bin by move or guarded replacement; the guard only rechecks
    /// reparse points, so promotion does not depend on the caller's context.
    /// </summary>
    private void CommitDeferred()
    {
        var pending = Path.Combine(_deferredDirectory, "pending.bin");
        var path = Path.Combine(_deferredDirectory, "state.bin");
        Safe(pending); Safe(path);
        if (!File.Exists(path))
        {
            File.Move(pending, path);
            return;
        }
        if (!StoreFileCommit.ReplaceIfUnchanged(pending, path, () => { Safe(pending); Safe(path); return true; }, MaximumBytes, "Deferred progress promotion did not complete."))
            throw new LocalFirstUseException("firstUse.write_failed");
    }

    /// <summary>
    /// Reconciles an interrupted commit: when the final overlay does not match the current main
    /// bytes but pending does, pending is promoted. Revision 0 is skipped, and the main file is
    /// reread raw because Read does not expose its encrypted bytes.
    /// </summary>
    private void StabilizeDeferred(LocalFirstUseSnapshot main)
    {
        if (main.Revision == 0) return;
        Safe(StatePath);
        using var input = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (input.Length is <= 0 or > MaximumBytes) throw new InvalidDataException();
        var mainBytes = new byte[checked((int)input.Length)];
        input.ReadExactly(mainBytes);
        if (input.ReadByte() != -1) throw new InvalidDataException();
        if (ReadDeferredFile(main, mainBytes, "state.bin") is null && ReadDeferredFile(main, mainBytes, "pending.bin") is not null)
            CommitDeferred();
    }

    /// <summary>
    /// Main file envelope; Read accepts only SchemaVersion 3.
    /// </summary>
    private sealed record Document(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] LegacySnapshot Value);

    /// <summary>
    /// Snapshot shape stored in the main file; LogDeferred, DeferredStatisticsAllowed and
    /// LogSetupPending are absent here and reach a snapshot only through the overlay.
    /// </summary>
    private sealed record LegacySnapshot(
        [property: JsonRequired] long Revision,
        [property: JsonRequired] string OperationId,
        [property: JsonRequired] DateTimeOffset? SavedAt,
        [property: JsonRequired] IReadOnlyList<LocalDeviceProfile> Profiles,
        [property: JsonRequired] string? ActiveProfileId,
        [property: JsonRequired] LocalFirstUseProgress? Progress)
    {
        /// <summary>
        /// Required in the JSON even though it is an init property with a default.
        /// </summary>
        [JsonRequired]
        public IReadOnlyList<LocalFirstUseSource> Sources { get; init; } = Array.Empty<LocalFirstUseSource>();
        [JsonRequired]
        public string? SelectedSourceKey { get; init; }

        internal LocalFirstUseSnapshot Current() => new(Revision, OperationId, SavedAt, Profiles, ActiveProfileId, Progress)
        {
            Sources = Sources,
            SelectedSourceKey = SelectedSourceKey
        };

        /// <summary>
        /// While deferred, the main file stores no sources, and a profile-less progress at the
        /// local or summary step is stored as the fixed log/local value; deferred progress at
        /// summary is written to main as log/local while the overlay keeps summary.
        /// </summary>
        internal static LegacySnapshot From(LocalFirstUseSnapshot value) => new(
            value.Revision, value.OperationId, value.SavedAt, value.Profiles, value.ActiveProfileId,
            value.LogDeferred && value.Progress is { Step: "local" or "summary", ProfileId: null }
                ? new LocalFirstUseProgress("log", "local", null, null, null)
                : value.Progress)
        {
            Sources = value.LogDeferred ? [] : value.Sources,
            SelectedSourceKey = value.SelectedSourceKey
        };
    }

    /// <summary>
    /// Overlay envelope, schema 1, whose MainHash ties it to one exact main file.
    /// </summary>
    private sealed record DeferredDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] string MainHash,
        [property: JsonRequired] bool LogDeferred,
        [property: JsonRequired] bool? DeferredStatisticsAllowed,
        [property: JsonRequired] LocalFirstUseProgress? Progress,
        [property: JsonRequired] IReadOnlyList<LocalFirstUseSource> Sources)
    {
        /// <summary>
        /// Not marked required, so an overlay lacking it deserializes with false.
        /// </summary>
        public bool LogSetupPending { get; init; }
    }
}
