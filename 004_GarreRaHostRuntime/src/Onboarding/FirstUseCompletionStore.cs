/*
 * Keeps one first-use completion record per user, encrypted with DPAPI (ProtectedData, CurrentUser
 * scope), in either a main or a deferred directory, each with its own entropy. Read tries the main
 * state file first and falls back to the deferred one only when the main file is missing. Save
 * builds the next revision and checks it against disk while holding an exclusive lock file. It
 * then writes a temp file and commits it by move or replace. With afterCommit, it first commits an
 * unconfirmed record and rewrites it as confirmed only if the callback returns true; otherwise it
 * restores the earlier bytes or deletes the new file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed class FirstUseCompletionStore
{
    /// <summary>
    /// Distinct entropy keeps the two stores apart: a blob protected for one directory fails to
    /// unprotect with the other's entropy, so a copied file is rejected as a
    /// CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.first-use-completion.v1");
    private static readonly byte[] DeferredEntropy = Encoding.UTF8.GetBytes("GarreRa.first-use-completion-deferred.v1");
    /// <summary>
    /// Strict parsing: unknown properties reject the document, names must match the web (camelCase)
    /// spelling exactly, and nesting is capped at depth 4.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 4
    };
    private readonly string _directory;
    private readonly string _deferredDirectory;
    /// <summary>
    /// Used only by Snapshot, which reads raw bytes of possibly damaged files, so it is larger than
    /// the 8192-byte limit for valid records.
    /// </summary>
    private const int UnreadableLimit = 65536;
    public FirstUseCompletionStore(string root)
    {
        _directory = Path.Combine(Path.GetFullPath(root), "first-use-completion-v1");
        _deferredDirectory = Path.Combine(Path.GetFullPath(root), "first-use-completion-deferred-v1");
    }

    private string StatePath => Path.Combine(_directory, "state.bin");
    internal FirstUseCompletion? Read()
    {
        // ReadFile returns null only when the file or its directory is missing. A damaged main
        // file throws instead of falling through to the deferred record.
        var value = ReadFile(StatePath, false) ?? ReadFile(Path.Combine(_deferredDirectory, "state.bin"), true);
        ReadProbe?.Invoke(value);
        return value;
    }

    private static FirstUseCompletion? ReadFile(string path, bool deferred)
    {
        try
        {
            Safe(path);
            FileStream stream;
            // FileShare.Delete lets a concurrent commit move a new file over this path while the
            // read is open.
            try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            byte[] encrypted;
            using (stream)
            {
                // A zero-length or over-8192-byte file counts as damaged. The trailing ReadByte
                // catches a file that grew after Length was taken.
                if (stream.Length <= 0 || stream.Length > 8192) throw new InvalidDataException();
                encrypted = new byte[stream.Length]; stream.ReadExactly(encrypted);
                if (stream.ReadByte() != -1) throw new InvalidDataException();
            }
            return Parse(encrypted, deferred);
        }
        catch (Exception error) when (StorageError(error))
        {
            // Crypto, format, and IO failures all collapse into one read-failed code; only absence
            // yields null.
            throw new LocalFirstUseException("firstUse.completion_read_failed");
        }
    }

    /// <summary>
    /// Picks one of three layouts: a deferred document, an unconfirmed document (has a "confirmed"
    /// key), or the plain confirmed document. Any layout or validation mismatch throws
    /// InvalidDataException.
    /// </summary>
    private static FirstUseCompletion Parse(byte[] encrypted, bool deferred)
    {
        if (encrypted.Length <= 0 || encrypted.Length > 8192) throw new InvalidDataException();
        var json = ProtectedData.Unprotect(encrypted, deferred ? DeferredEntropy : Entropy, DataProtectionScope.CurrentUser);
        try
        {
            if (json.Length <= 0 || json.Length > 8192) throw new InvalidDataException();
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            // Runs before deserializing, so a document that repeats a property name is rejected
            // rather than resolved by the serializer.
            Unique(document.RootElement);
            FirstUseCompletion value;
            if (deferred)
            {
                var parsed = JsonSerializer.Deserialize<DeferredDocument>(json, Json)
                    ?? throw new InvalidDataException();
                // A deferred record must itself carry LogDeferred true; a false value in the
                // deferred store is treated as damage.
                if (parsed.SchemaVersion != 1 || parsed.Value is not { LogDeferred: true })
                    throw new InvalidDataException();
                value = parsed.Value;
            }
            else if (document.RootElement.ValueKind == JsonValueKind.Object
                     && document.RootElement.TryGetProperty("confirmed", out _))
            {
                // The "confirmed" key marks a record written before afterCommit approved it. Only
                // false is valid here, since confirmed records are written as Document without the
                // key. The final constructor argument is true here and false in the Document
                // branch.
                var parsed = JsonSerializer.Deserialize<UnconfirmedDocument>(json, Json)
                    ?? throw new InvalidDataException();
                if (parsed.SchemaVersion != 1 || parsed.Confirmed || parsed.Value is null)
                    throw new InvalidDataException();
                var unconfirmed = parsed.Value;
                value = new FirstUseCompletion(
                    unconfirmed.Revision, unconfirmed.OperationId, unconfirmed.CompletedAt,
                    unconfirmed.Mode, unconfirmed.ProfileId, unconfirmed.SourceKey, false, true);
            }
            else
            {
                var parsed = JsonSerializer.Deserialize<Document>(json, Json)
                    ?? throw new InvalidDataException();
                if (parsed.SchemaVersion != 1 || parsed.Value is null) throw new InvalidDataException();
                var legacy = parsed.Value;
                value = new FirstUseCompletion(
                    legacy.Revision, legacy.OperationId, legacy.CompletedAt, legacy.Mode,
                    legacy.ProfileId, legacy.SourceKey, false, false);
            }
            // Applies the same rules Save enforces, so a record whose CompletedAt lies in the
            // future or whose mode is unknown fails as damaged.
            Validate(value);
            return value;
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// True only when bytes exist but fail decryption, JSON, or validation. IO exceptions from
    /// Parse are not caught here and propagate.
    /// </summary>
    private static bool Corrupt(byte[] encrypted, bool deferred)
    {
        try
        {
            Parse(encrypted, deferred);
            return false;
        }
        catch (Exception error) when (error is CryptographicException or JsonException or InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// Test hooks: CommitProbe runs inside CommitNow before the file is moved; CommittedProbe runs
    /// right after the move or replace succeeds.
    /// </summary>
    internal Action? CommitProbe { get; set; }
    internal Action? CommittedProbe { get; set; }
    internal Action<FirstUseCompletion?>? ReadProbe { get; set; }

    internal FirstUseCompletion Save(
        FirstUseCompletion? expected,
        string operationId,
        string mode,
        string? profileId,
        string? sourceKey,
        Func<bool> current,
        bool logDeferred = false,
        Action<Action>? commitGate = null,
        Func<bool>? afterCommit = null,
        bool replaceUnreadable = false)
    {
        // The revision follows the expected one, e.g. expected revision 4 gives 5, and no expected
        // record gives 1.
        var value = new FirstUseCompletion(
            (expected?.Revision ?? 0) + 1, operationId, DateTimeOffset.UtcNow,
            mode, profileId, sourceKey, logDeferred, false);
        try { Validate(value); }
        catch (InvalidDataException) { throw new LocalFirstUseException("firstUse.invalid_request"); }
        // afterCommit cannot be combined with a deferred write. replaceUnreadable needs
        // afterCommit and no expected record, since nothing readable exists to compare.
        if (afterCommit is not null && logDeferred)
            throw new LocalFirstUseException("firstUse.invalid_request");
        if (replaceUnreadable && (afterCommit is null || expected is not null))
            throw new LocalFirstUseException("firstUse.invalid_request");
        string? temporary = null;
        var directory = logDeferred ? _deferredDirectory : _directory;
        var statePath = Path.Combine(directory, "state.bin");
        // Chooses the layout Parse expects: deferred writes use DeferredDocument, unconfirmed
        // writes use UnconfirmedDocument with confirmed false, and confirmed writes use Document.
        byte[] Encrypted(bool confirmed)
        {
            var json = logDeferred
                ? JsonSerializer.SerializeToUtf8Bytes(new DeferredDocument(1, value), Json)
                : confirmed
                    ? JsonSerializer.SerializeToUtf8Bytes(new Document(1, new LegacyValue(
                        value.Revision, value.OperationId, value.CompletedAt, value.Mode,
                        value.ProfileId, value.SourceKey)), Json)
                    : JsonSerializer.SerializeToUtf8Bytes(new UnconfirmedDocument(1, new LegacyValue(
                        value.Revision, value.OperationId, value.CompletedAt, value.Mode,
                        value.ProfileId, value.SourceKey), false), Json);
            try { return ProtectedData.Protect(json, logDeferred ? DeferredEntropy : Entropy, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        try
        {
            Safe(StatePath);
            Safe(StatePath + ".lock");
            Safe(statePath);
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            Directory.CreateDirectory(_directory);
            // The lock always sits beside the main state file, even for deferred writes, so
            // writers to both stores take the same lock. FileShare.None makes a second writer fail
            // with IOException, reported as completion_write_failed.
            using var writerLock = new FileStream(
                StatePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var deferredPath = Path.Combine(_deferredDirectory, "state.bin");
            byte[]? damaged = null; var damagedDeferred = false;
            // Checks that the damaged bytes are still in place. For damage found in the deferred
            // file, the main file must also still be absent, or the fallback target has changed.
            bool SameLocation() => damagedDeferred
                ? Snapshot(StatePath) is null && Same(Snapshot(deferredPath), damaged!)
                : Same(Snapshot(StatePath), damaged!);
            // In the normal case the store must still read as expected, with a null expected
            // meaning nothing is stored in either location.
            bool SameRead() => replaceUnreadable ? SameLocation() : Read() == expected;
            if (replaceUnreadable)
            {
                // Takes the main file if present, otherwise the deferred one. It must exist and
                // fail to parse; a readable or missing file is a conflict.
                damaged = Snapshot(StatePath);
                if (damaged is null) { damagedDeferred = true; damaged = Snapshot(deferredPath); }
                if (damaged is null || !Corrupt(damaged, damagedDeferred))
                    throw new LocalFirstUseException("firstUse.revision_conflict");
            }
            // An operation id equal to the expected record's means that operation already
            // completed, so it is refused.
            if (!SameRead() || expected?.OperationId == operationId)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            // With afterCommit the first commit is unconfirmed. The confirmed bytes are encrypted
            // now so that only a file replace remains after the callback.
            var encrypted = Encrypted(afterCommit is null);
            var confirmedBytes = afterCommit is null ? null : Encrypted(true);
            Directory.CreateDirectory(directory);
            // The temp file lives in the target directory so the later move stays on one volume.
            temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(encrypted); stream.Flush(true); }
            Safe(statePath);
            Safe(temporary);
            // Context and stored state are re-checked after the write, because encryption and disk
            // IO leave time for another change.
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            if (!SameRead()) throw new LocalFirstUseException("firstUse.revision_conflict");
            // A fresh target is expected to be absent, so a plain move is used. This covers a
            // first save, a switch between the deferred and main stores (e.g. expected deferred,
            // now saving main), or damage found only in the deferred file. If the target appeared
            // meanwhile, File.Move throws and the save fails.
            var fresh = replaceUnreadable ? damagedDeferred : expected is null || expected.LogDeferred != logDeferred;
            void CommitNow()
            {
                if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
                CommitProbe?.Invoke();
                if (replaceUnreadable && !SameLocation())
                    throw new LocalFirstUseException("firstUse.revision_conflict");
                // Bytes to put back if afterCommit rejects. For a fresh target there is nothing to
                // keep, so Restore deletes the new file instead.
                byte[]? previous = afterCommit is not null && !fresh ? damaged ?? File.ReadAllBytes(statePath) : null;
                if (fresh) File.Move(temporary, statePath);
                else if (!(replaceUnreadable
                    ? StoreFileCommit.Replace(temporary, statePath, () =>
                    {
                        Safe(statePath);
                        return current() && SameLocation();
                    }, "First-use completion commit did not complete.")
                    : StoreFileCommit.ReplaceIfUnchanged(temporary, statePath, () =>
                    {
                        Safe(statePath);
                        return current();
                    }, 8192, "First-use completion commit did not complete.")))
                {
                    // A failed replace counts as a conflict while the context is still current,
                    // and as context_changed otherwise.
                    throw new LocalFirstUseException(current()
                        ? "firstUse.revision_conflict" : "firstUse.context_changed");
                }
                CommittedProbe?.Invoke();
                if (afterCommit is null) return;
                // Rejection rolls the state file back before reporting context_changed; approval
                // rewrites it in confirmed form.
                if (!afterCommit()) { Restore(directory, statePath, previous); throw new LocalFirstUseException("firstUse.context_changed"); }
                Replace(directory, statePath, confirmedBytes!);
            }
            // A supplied commitGate receives CommitNow and decides when, within its own scope, to
            // run it.
            if (commitGate is null) CommitNow();
            else commitGate(CommitNow);
            return value;
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.completion_write_failed");
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this delete only clears
            // leftovers from failed paths.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (StorageError(error)) { }
            }
        }
    }

    /// <summary>
    /// Reads raw bytes without decrypting, so damaged files can be compared byte for byte. Returns
    /// null if missing and throws IOException over 65536 bytes.
    /// </summary>
    private static byte[]? Snapshot(string path)
    {
        Safe(path);
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            if (stream.Length > UnreadableLimit) throw new IOException();
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            if (stream.ReadByte() != -1) throw new IOException();
            return bytes;
        }
    }

    /// <summary>
    /// A missing file never matches, even when expected is empty.
    /// </summary>
    private static bool Same(byte[]? read, byte[] expected) =>
        read is not null && read.AsSpan().SequenceEqual(expected);

    private static void Restore(string directory, string statePath, byte[]? previous)
    {
        if (previous is null) { File.Delete(statePath); return; }
        Replace(directory, statePath, previous);
    }

    /// <summary>
    /// Writes through a temp file and overwrites the state file with a move, so readers see either
    /// the old or the new bytes.
    /// </summary>
    private static void Replace(string directory, string statePath, byte[] bytes)
    {
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes); stream.Flush(true); }
            Safe(statePath);
            Safe(temporary);
            File.Move(temporary, statePath, true);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception error) when (StorageError(error)) { }
        }
    }

    private static void Validate(FirstUseCompletion value)
    {
        // The revision must be 1 to long.MaxValue - 1 so the next Save's +1 cannot overflow.
        // CompletedAt must be UTC, after the Unix epoch and not in the future. Deferred records
        // must be local mode with no profile or source key.
        if (value.Revision <= 0 || value.Revision == long.MaxValue
            || !LocalFirstUseValidation.Id(value.OperationId)
            || value.CompletedAt.Offset != TimeSpan.Zero
            || value.CompletedAt < DateTimeOffset.UnixEpoch
            || value.CompletedAt > DateTimeOffset.UtcNow
            || value.Mode is not ("local" or "online")
            || (value.LogDeferred
                ? value.Mode != "local" || value.ProfileId is not null || value.SourceKey is not null
                : !LocalFirstUseValidation.Id(value.ProfileId)
                  || !LocalFirstUseValidation.Token(value.SourceKey)))
            throw new InvalidDataException();
    }

    /// <summary>
    /// Exception types that Read and Save turn into their read-failed and write-failed codes; all
    /// others propagate unchanged.
    /// </summary>
    private static bool StorageError(Exception error) => error is IOException or UnauthorizedAccessException
        or CryptographicException or JsonException or InvalidDataException or NotSupportedException or System.Security.SecurityException;

    private static void Safe(string path)
    {
        // Walks from the full path up to the root. Components that do not exist yet are skipped,
        // and any reparse point (symlink or junction) along the way aborts with IOException.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException();
        }
    }

    /// <summary>
    /// Fields of the main-store layouts. JsonRequired makes the nullable ProfileId and SourceKey
    /// appear explicitly, even as null.
    /// </summary>
    private sealed record LegacyValue(
        [property: JsonRequired] long Revision,
        [property: JsonRequired] string OperationId,
        [property: JsonRequired] DateTimeOffset CompletedAt,
        [property: JsonRequired] string Mode,
        [property: JsonRequired] string? ProfileId,
        [property: JsonRequired] string? SourceKey);

    private sealed record Document(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] LegacyValue Value);

    /// <summary>
    /// Unlike the main layouts, the deferred layout serializes FirstUseCompletion itself.
    /// </summary>
    private sealed record DeferredDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] FirstUseCompletion Value);

    private sealed record UnconfirmedDocument(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] LegacyValue Value,
        [property: JsonRequired] bool Confirmed);

    private static void Unique(JsonElement value)
    {
        // Recurses only through object properties; objects inside arrays are not visited.
        if (value.ValueKind != JsonValueKind.Object)
            return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name)) throw new JsonException();
            Unique(property.Value);
        }
    }
}
