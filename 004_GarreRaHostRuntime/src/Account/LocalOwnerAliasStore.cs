/*
 * Keeps a small persisted map from an authentication account context to a target account context,
 * stored as JSON encrypted with Windows DPAPI for the current user in a file under the given root.
 * Lookups load the file once and then answer from memory. Record rereads the file under both an
 * in-process lock and a cross-process file lock before adding an entry, so entries written by
 * other processes are kept. Entries are keyed by a SHA-256 of the authentication fields and carry
 * a SHA-256 check over key, target and time. A malformed file is renamed aside and treated as
 * empty.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>Local and OS-tied only. A decrypted file is never an externally verified account proof.</summary>
internal sealed partial class LocalOwnerAliasStore
{
    internal const string FileName = "local-owner-aliases.bin";
    /// <summary>
    /// Record returns Full once this many entries exist, and Read rejects a file holding more.
    /// </summary>
    internal const int MaximumEntries = 16;
    /// <summary>
    /// Upper bound on the encrypted file size; Read treats an empty or larger file as corrupt.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;

    /// <summary>
    /// Passed as DPAPI entropy on both protect and unprotect, so a blob protected without these
    /// bytes fails to decrypt and counts as corrupt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.LocalOwnerAlias.v1");
    /// <summary>
    /// Web defaults give camelCase names. Case-sensitive matching and disallowed unknown members
    /// turn any unexpected property into a JsonException, which Corrupt treats as corruption.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    private readonly string _root;
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private const int LockAttempts = 40;
    /// <summary>
    /// Guarded by _gate and replaced whole rather than mutated; RecordLocked swaps it only after a
    /// successful write.
    /// </summary>
    private Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays false after a storage error on load, so the next TryGet retries the read.
    /// </summary>
    private bool _loaded;

    internal LocalOwnerAliasStore(string root, TimeProvider? time = null)
    {
        _root = Path.GetFullPath(root);
        _path = Path.Combine(_root, FileName);
        _time = time ?? TimeProvider.System;
    }

    internal string FilePath => _path;

    /// <summary>
    /// Answers from the cached map, loading it on first use. An invalid authentication returns
    /// false without touching disk.
    /// </summary>
    internal bool TryGet(BridgeAccountContext? authentication, out BridgeAccountContext? target)
    {
        target = null;
        if (!Valid(authentication)) return false;
        lock (_gate)
        {
            EnsureLoaded();
            if (!_entries.TryGetValue(Key(authentication!), out var entry)) return false;
            target = entry.Target.Context;
            return true;
        }
    }

    internal RecordResult Record(BridgeAccountContext? authentication, BridgeAccountContext? target)
    {
        // Rejects invalid contexts, contexts that compare equal, and pairs from different
        // environments, all before taking any lock.
        if (!Valid(authentication) || !Valid(target) || authentication == target ||
            authentication!.Environment != target!.Environment) return RecordResult.Failed;
        // Lock order is _gate first, then the file lock; the using block releases the file lock.
        lock (_gate)
        {
            FileStream file;
            try
            {
                file = AcquireFileLock();
            }
            catch (Exception exception) when (StorageError(exception))
            {
                IdentityGateJournal.Event("owner-alias", $"code=lock-unavailable exception={IdentityGateJournal.Type(exception)}");
                return RecordResult.Failed;
            }
            using (file)
                return RecordLocked(authentication, target);
        }
    }

    /// <summary>
    /// Always rereads while holding the file lock, so the duplicate and capacity checks see entries
    /// written by other processes.
    /// </summary>
    private RecordResult RecordLocked(BridgeAccountContext authentication, BridgeAccountContext target)
    {
        try
        {
            _entries = Read();
            _loaded = true;
        }
        catch (Exception exception) when (Corrupt(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=corrupt exception={IdentityGateJournal.Type(exception)}");
            // If the corrupt file cannot be moved aside, nothing is written and it stays in place.
            if (!SetAside()) return RecordResult.Failed;
            _entries = new(StringComparer.Ordinal); _loaded = true;
        }
        catch (Exception exception) when (StorageError(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=refresh-failed exception={IdentityGateJournal.Type(exception)}");
            return RecordResult.Failed;
        }
        var key = Key(authentication);
        if (_entries.TryGetValue(key, out var existing))
            return existing.Target.Context == target ? RecordResult.AlreadyRecorded : RecordResult.Conflict;
        var count = _entries.Count;
        // With 16 entries present, any new key is refused.
        if (count >= MaximumEntries) return RecordResult.Full;
        var when = _time.GetUtcNow();
        // Only the three identity strings are copied into the stored record.
        var safeTarget = new Target(target.Environment, target.Authority, target.Subject);
        // A copy is built so _entries keeps its old contents if Write throws.
        var updated = new Dictionary<string, Entry>(_entries, StringComparer.Ordinal)
        {
            [key] = new(key, safeTarget, when, Integrity(key, safeTarget, when))
        };
        try { Write(updated.Values.ToArray()); }
        catch (Exception exception) when (StorageError(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=write-failed exception={IdentityGateJournal.Type(exception)}");
            return RecordResult.Failed;
        }
        _entries = updated;
        IdentityGateJournal.Event("owner-alias", "code=written");
        return RecordResult.Written;
    }

    /// <summary>
    /// Corrupt data starts an empty map and lets SetAsideIfStillCorrupt decide _loaded. A storage
    /// error also leaves an empty map but keeps _loaded false, so the read is retried.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded) return;
        try { _entries = Read(); _loaded = true; }
        catch (Exception exception) when (Corrupt(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=corrupt exception={IdentityGateJournal.Type(exception)}");
            _entries = new(StringComparer.Ordinal); _loaded = SetAsideIfStillCorrupt();
        }
        catch (Exception exception) when (StorageError(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=read-unavailable exception={IdentityGateJournal.Type(exception)}");
            _entries = new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Content problems surface as InvalidDataException, JsonException or CryptographicException,
    /// access problems as IO-type exceptions; callers sort them with Corrupt and StorageError.
    /// </summary>
    private Dictionary<string, Entry> Read()
    {
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        SafeTree();
        if (!Exists(_path)) return map;
        byte[] decrypted;
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            var length = stream.Length;
            // The bound also keeps the int cast below from overflowing.
            if (length <= 0 || length > MaximumBytes) throw new InvalidDataException();
            var encrypted = new byte[(int)stream.Length];
            stream.ReadExactly(encrypted);
            // A further byte past the measured length means the file grew during the read.
            if (stream.ReadByte() != -1) throw new InvalidDataException();
            decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        }
        var saved = JsonSerializer.Deserialize<SavedFile>(decrypted, Json);
        if (saved is null || saved.SchemaVersion != 1 || saved.Aliases is null ||
            saved.Aliases.Length > MaximumEntries) throw new InvalidDataException();
        // Each entry needs a target, a 64-character key (the hex length of a SHA-256), valid
        // target fields, a matching integrity hash and an unseen key; one failure rejects the
        // whole file.
        foreach (var entry in saved.Aliases)
            if (entry?.Target is not { } target || entry.Key is not { Length: 64 } || !Valid(target.Context) ||
                entry.Integrity != Integrity(entry.Key, entry.Target, entry.RecordedAt) ||
                !map.TryAdd(entry.Key, entry)) throw new InvalidDataException();
        return map;
    }

    private void Write(Entry[] entries)
    {
        // Exists is called only for its check: it throws if the target path is a reparse point or
        // a directory.
        SafeTree(); Exists(_path);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new SavedFile(1, entries), Json);
        byte[] protectedBytes;
        // The plaintext JSON is zeroed even if Protect throws.
        try { protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // The unique temporary file beside the target is created new, flushed to disk, then
        // renamed over the target; the finally block removes it if the rename did not happen.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       bufferSize: 4096, FileOptions.WriteThrough))
            { stream.Write(protectedBytes); stream.Flush(flushToDisk: true); }
            File.Move(temporary, _path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns true if the reread under the file lock succeeds or the file is moved aside, and
    /// false on storage errors, which leaves _loaded false.
    /// </summary>
    private bool SetAsideIfStillCorrupt()
    {
        // A new process may finish the write between the first parse and set-aside.
        try
        {
            using var file = AcquireFileLock();
            try { _entries = Read(); return true; }
            catch (Exception exception) when (Corrupt(exception)) { return SetAside(); }
        }
        catch (Exception exception) when (StorageError(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=set-aside-failed exception={IdentityGateJournal.Type(exception)}");
            _entries = new(StringComparer.Ordinal);
            return false;
        }
    }

    private void SafeTree()
    {
        // Walks from the root up through each parent; missing components are skipped and any
        // reparse point throws IOException, which StorageError classifies.
        for (var path = _root; path is not null; path = Path.GetDirectoryName(path))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unexpected path type.");
        }
    }

    private static bool Corrupt(Exception error) =>
        error is InvalidDataException or JsonException or CryptographicException;

    /// <summary>
    /// A missing file counts as success; a UTC stamp plus a GUID keeps repeated set-asides from
    /// colliding.
    /// </summary>
    private bool SetAside()
    {
        try
        {
            SafeTree();
            if (!Exists(_path)) return true;
            var stamp = _time.GetUtcNow().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            File.Move(_path, Path.Combine(_root, $"local-owner-aliases.corrupt-{stamp}-{Guid.NewGuid():N}.bin"));
            return true;
        }
        catch (Exception exception) when (StorageError(exception))
        {
            IdentityGateJournal.Event("owner-alias", $"code=set-aside-failed exception={IdentityGateJournal.Type(exception)}");
            return false;
        }
    }

    /// <summary>
    /// Returns false only for a missing file or directory; a reparse point or a directory at the
    /// path throws.
    /// </summary>
    private static bool Exists(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        if ((attributes & FileAttributes.ReparsePoint) != 0 || attributes.HasFlag(FileAttributes.Directory))
            throw new IOException("Unexpected path type.");
        return true;
    }
    /// <summary>
    /// Requires IsComplete and, for each of the three fields, at most 2048 characters and no
    /// control characters.
    /// </summary>
    private static bool Valid(BridgeAccountContext? context) => context?.IsComplete == true &&
        new[] { context.Environment, context.Authority, context.Subject }.All(v =>
            v.Length <= 2048 && !v.Any(char.IsControl));

    /// <summary>
    /// JSON array encoding keeps field boundaries distinct: fields "a","bc" hash as
    /// ["owner-alias-v1",…,"a","bc"], which differs from "ab","c".
    /// </summary>
    internal static string Key(BridgeAccountContext authentication) => Hash(JsonSerializer.SerializeToUtf8Bytes(
        new[] { "owner-alias-v1", authentication.Environment, authentication.Authority, authentication.Subject }));
    /// <summary>
    /// The time enters as Unix milliseconds, so the stored RecordedAt reproduces the same hash
    /// after a JSON round trip.
    /// </summary>
    private static string Integrity(string key, Target target, DateTimeOffset at) => Hash(JsonSerializer.SerializeToUtf8Bytes(
        new { v = 1, key, target.Environment, target.Authority, target.Subject, at = at.ToUnixTimeMilliseconds() }));
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static bool StorageError(Exception error) => error is IOException or UnauthorizedAccessException or
        NotSupportedException or System.Security.SecurityException;

    private sealed record Target(string Environment, string Authority, string Subject)
    {
        internal BridgeAccountContext Context => new(Environment, Authority, Subject);
    }
    private sealed record Entry(string Key, Target Target, DateTimeOffset RecordedAt, string Integrity);
    private sealed record SavedFile(int SchemaVersion, Entry[] Aliases);

    /// <summary>
    /// Written and AlreadyRecorded mean the alias is on disk; Conflict, Full and Failed mean it was
    /// not stored.
    /// </summary>
    internal enum RecordResult { Written, AlreadyRecorded, Conflict, Full, Failed }
}
