/*
 * Keeps one gameplay-time record per profile on disk as a small JSON document, encrypted with
 * Windows DPAPI for the current user. Read decrypts and strictly validates a profile's file, and
 * returns an empty record when no file exists. Writes go through Open, which takes an exclusive
 * lock file and hands back a Lease, and the Lease's Save and Reset both call the private Save.
 * That Save enforces forward-only changes or a full reset, re-reads the file to detect conflicting
 * writers, then writes a temp file and moves it into place. A caller-supplied `current` delegate
 * is rechecked between steps so work stops if the caller's context changes.
 */
namespace GarreRa.HostRuntime.Onboarding;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;
using GarreRa.HostRuntime.Presence;

/// <summary>
/// JsonRequired makes all four positional properties mandatory in stored JSON, including
/// FirstRecordedAt when its value is null.
/// </summary>
internal sealed record LocalGameplayTimeSaved(
    [property: JsonRequired]
    long Revision,
    [property: JsonRequired]
    GameplayRecordingConsent Consent,
    [property: JsonRequired]
    long Seconds,
    [property: JsonRequired]
    DateTimeOffset? FirstRecordedAt)
{
    /// <summary>
    /// Revision 0 marks a profile with no saved file: Read returns this when the file is missing,
    /// and Save then uses File.Move instead of File.Replace; Check accepts it only when allowEmpty
    /// is true.
    /// </summary>
    internal static LocalGameplayTimeSaved Empty =>
        new(0, GameplayRecordingConsent.Unknown, 0, null);

    /// <summary>
    /// These three import properties are left out of the JSON when null, and Check requires that
    /// they are either all null or all set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? HistoryImportedAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? HistoricalSeconds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImportReceipt { get; init; }
}

internal sealed class LocalGameplayTimeStore
{
    /// <summary>
    /// The same entropy is passed to Protect and Unprotect, so changing it makes existing files
    /// fail to decrypt with CryptographicException, which Read reports as statistics_read_failed.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("GarreRa.local-gameplay-time.v1");
    /// <summary>
    /// Web defaults give camelCase names; with case-insensitive matching off and unmapped members
    /// disallowed, a property with an unknown name or different casing makes deserialization throw
    /// JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };
    private readonly string _directory;
    private readonly TimeProvider _time;

    public LocalGameplayTimeStore(string root, TimeProvider? time = null)
    {
        // The root is resolved to a full path once, at construction, so later changes of the
        // working directory do not move the store.
        _directory = Path.Combine(
            Path.GetFullPath(root),
            "local-gameplay-time-v1");
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Throws profile_changed for an id that fails validation; that exception type is not in
    /// StorageError, so callers of Read and Save receive it unchanged.
    /// </summary>
    private string PathFor(string profileId)
    {
        if (!LocalFirstUseValidation.Id(profileId))
        {
            throw new LocalFirstUseException("firstUse.profile_changed");
        }

        return Path.Combine(_directory, profileId + ".bin");
    }

    internal LocalGameplayTimeSaved Read(string profileId)
    {
        try
        {
            var path = PathFor(profileId);
            Safe(path);
            FileStream stream;
            try
            {
                // Read and Delete sharing let other readers open the file, and let it be renamed
                // or deleted, while this handle is open.
                stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                return LocalGameplayTimeSaved.Empty;
            }
            catch (DirectoryNotFoundException)
            {
                return LocalGameplayTimeSaved.Empty;
            }

            using (stream)
            {
                // The size is checked before allocating, which bounds the buffer and makes the int
                // cast exact; an empty or 9000-byte file throws InvalidDataException and ends as
                // statistics_read_failed.
                var encrypted = stream.Length is <= 0 or > 8192
                    ? throw new InvalidDataException()
                    : new byte[(int)stream.Length];
                stream.ReadExactly(encrypted);
                // A further byte after reading the expected length means the file grew after
                // Length was taken, so the read is rejected.
                if (stream.ReadByte() != -1)
                {
                    throw new InvalidDataException();
                }

                var bytes = ProtectedData.Unprotect(
                    encrypted,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                try
                {
                    if (bytes.Length is <= 0 or > 8192)
                    {
                        throw new InvalidDataException();
                    }

                    using var root = JsonDocument.Parse(
                        bytes,
                        new JsonDocumentOptions { MaxDepth = 8 });
                    // Duplicate property names at any nesting level are rejected before
                    // deserialization; the parse depth matches the serializer's MaxDepth of 8.
                    Unique(root.RootElement);
                    var document = JsonSerializer.Deserialize<Document>(bytes, Json);
                    // Comparing the stored ProfileId with the requested one rejects a file copied
                    // in under another profile's name.
                    if (document is null || document.SchemaVersion != 1 ||
                        document.ProfileId != profileId || document.Value is null)
                    {
                        throw new InvalidDataException();
                    }

                    Check(document.Value, false);
                    return document.Value;
                }
                finally
                {
                    // The decrypted plaintext is zeroed whether parsing and validation succeeded
                    // or threw.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.statistics_read_failed");
        }
    }

    /// <summary>
    /// The lock file is opened with FileShare.None, so while a Lease holds it a second Open for the
    /// same profile fails with IOException and reports statistics_write_failed; Read does not take
    /// this lock.
    /// </summary>
    internal Lease Open(string profileId, Func<bool> current)
    {
        try
        {
            var path = PathFor(profileId);
            Safe(path);
            Safe(path + ".lock");
            if (!current())
            {
                throw new LocalFirstUseException("firstUse.context_changed");
            }

            Directory.CreateDirectory(_directory);
            // Safe runs again because CreateDirectory may have just created path components that
            // did not exist at the first check.
            Safe(path + ".lock");
            var file = new FileStream(
                path + ".lock",
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // If the context check fails after locking, the lock stream is disposed before
            // rethrowing so the lock is not left held.
            try
            {
                if (!current())
                {
                    throw new LocalFirstUseException("firstUse.context_changed");
                }

                return new Lease(this, profileId, file);
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.statistics_write_failed");
        }
    }

    internal string ResetBackupPathFor(string profileId) =>
        Path.Combine(_directory, profileId + ".reset-backup.bin");

    private LocalGameplayTimeSaved Save(
        string profileId,
        LocalGameplayTimeSaved previous,
        LocalGameplayTimeSaved desired,
        Func<bool> current,
        bool reset = false)
    {
        Check(previous, true);
        // A normal save must leave Seconds equal or higher, keep FirstRecordedAt once set, and
        // keep all three import fields once an import is recorded; for example previous Seconds
        // 120 with desired 100 is rejected.
        var monotonic = !reset &&
            previous.Revision < long.MaxValue - 1 &&
            desired.Consent != GameplayRecordingConsent.Unknown &&
            desired.Seconds >= previous.Seconds &&
            (previous.FirstRecordedAt is null ||
             desired.FirstRecordedAt == previous.FirstRecordedAt) &&
            (previous.HistoryImportedAt is null ||
             desired.HistoryImportedAt == previous.HistoryImportedAt &&
             desired.HistoricalSeconds == previous.HistoricalSeconds &&
             desired.ImportReceipt == previous.ImportReceipt);
        // Record equality compares every property, so a reset must keep Revision and Consent and
        // clear exactly these five fields; a never-saved record (Revision 0) cannot be reset.
        var validReset = reset && previous.Revision != 0 &&
            desired == previous with
            {
                Seconds = 0,
                FirstRecordedAt = null,
                HistoryImportedAt = null,
                HistoricalSeconds = null,
                ImportReceipt = null,
            };
        if (!(reset ? validReset : monotonic))
        {
            throw new LocalFirstUseException("firstUse.invalid_request");
        }

        // This cap applies to resets too, since validReset does not test it; previous Revision
        // long.MaxValue-2 yields next long.MaxValue-1, and no save is possible after that.
        if (previous.Revision >= long.MaxValue - 1)
        {
            throw new LocalFirstUseException("firstUse.invalid_request");
        }

        // The new revision comes from previous, so any Revision the caller put in desired is
        // ignored.
        var next = desired with { Revision = previous.Revision + 1 };
        // Check throws statistics_read_failed, and this call sits outside the try, so an invalid
        // desired value reaches the caller with that code before any file is touched.
        Check(next, false);
        string? temporary = null;
        try
        {
            var path = PathFor(profileId);
            Safe(path);
            if (!current())
            {
                throw new LocalFirstUseException("firstUse.context_changed");
            }

            // The on-disk record must still equal the caller's previous value; this is checked
            // again after the temp file is written so that a change made in between is also
            // caught.
            if (Read(profileId) != previous)
            {
                throw new LocalFirstUseException("firstUse.revision_conflict");
            }

            var bytes = JsonSerializer.SerializeToUtf8Bytes(
                new Document(1, profileId, next),
                Json);
            byte[] encrypted;
            try
            {
                encrypted = ProtectedData.Protect(
                    bytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }

            // The temp file sits in the same directory as the target, which keeps File.Move and
            // File.Replace within one volume.
            temporary = Path.Combine(
                _directory,
                Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails if the name exists, and WriteThrough with Flush(true) pushes the
            // bytes to disk before the rename.
            using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                output.Write(encrypted);
                output.Flush(true);
            }

            Safe(path);
            Safe(temporary);
            if (!current())
            {
                throw new LocalFirstUseException("firstUse.context_changed");
            }

            if (Read(profileId) != previous)
            {
                throw new LocalFirstUseException("firstUse.revision_conflict");
            }

            if (!current())
            {
                throw new LocalFirstUseException("firstUse.context_changed");
            }

            // With no earlier file, File.Move places the new one and throws IOException if a file
            // has appeared at the path; otherwise File.Replace swaps it in, keeping the old
            // content as a backup only on reset.
            if (previous.Revision == 0)
            {
                File.Move(temporary, path);
            }
            else
            {
                var backup = reset ? ResetBackupPathFor(profileId) : null;
                if (backup is not null)
                {
                    Safe(backup);
                }

                File.Replace(temporary, path, backup);
            }

            return next;
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.statistics_write_failed");
        }
        finally
        {
            // After a successful Move or Replace the temp file no longer exists, so this delete
            // finds nothing; storage errors here are ignored so they do not replace the result or
            // the original exception.
            if (temporary is not null)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception error) when (StorageError(error))
                {
                }
            }
        }
    }

    /// <summary>
    /// Accepted values have Revision from 1 to long.MaxValue-1, non-negative Seconds, a defined
    /// Consent other than Unknown, and UTC timestamps between the Unix epoch and now. Seconds above
    /// zero need FirstRecordedAt, HistoricalSeconds must lie within 0..Seconds (for example 60 with
    /// Seconds 50 fails), and a receipt must pass id validation.
    /// </summary>
    private void Check(LocalGameplayTimeSaved value, bool allowEmpty)
    {
        if (value.Revision == 0 && allowEmpty &&
            value == LocalGameplayTimeSaved.Empty)
        {
            return;
        }

        if (value.Revision is <= 0 or long.MaxValue ||
            value.Seconds < 0 ||
            !Enum.IsDefined(value.Consent) ||
            value.Consent == GameplayRecordingConsent.Unknown ||
            (value.FirstRecordedAt is { Offset: var offset } first &&
             (offset != TimeSpan.Zero ||
              first < DateTimeOffset.UnixEpoch ||
              first > _time.GetUtcNow())) ||
            (value.FirstRecordedAt is null && value.Seconds > 0) ||
            (value.HistoryImportedAt is null) !=
            (value.HistoricalSeconds is null) ||
            (value.HistoryImportedAt is null) !=
            (value.ImportReceipt is null) ||
            (value.HistoryImportedAt is { Offset: var importedOffset } imported &&
             (importedOffset != TimeSpan.Zero ||
              imported < DateTimeOffset.UnixEpoch ||
              imported > _time.GetUtcNow())))
        {
            throw new LocalFirstUseException("firstUse.statistics_read_failed");
        }

        if ((value.HistoricalSeconds is { } historical &&
             (historical < 0 || historical > value.Seconds)) ||
            (value.ImportReceipt is not null &&
             !LocalFirstUseValidation.Id(value.ImportReceipt)))
        {
            throw new LocalFirstUseException("firstUse.statistics_read_failed");
        }
    }

    /// <summary>
    /// Only these exception types are turned into read or write failure codes; any other exception
    /// propagates unchanged.
    /// </summary>
    private static bool StorageError(Exception error) =>
        error is IOException or
            InvalidDataException or
            UnauthorizedAccessException or
            CryptographicException or
            JsonException or
            NotSupportedException or
            System.Security.SecurityException;

    /// <summary>
    /// Walks from the full path up to the filesystem root, skipping parts that do not exist yet,
    /// and throws IOException if any existing part is a reparse point such as a symbolic link or
    /// junction.
    /// </summary>
    private static void Safe(string path)
    {
        for (var current = Path.GetFullPath(path);
            current is not null;
            current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                continue;
            }

            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException();
            }
        }
    }

    /// <summary>
    /// Recurses into the values of object properties; any value that is not an object ends the
    /// recursion.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new JsonException();
            }

            Unique(property.Value);
        }
    }

    /// <summary>
    /// The envelope stored on disk: schema version 1 and the owning profile id wrap the record.
    /// </summary>
    private sealed record Document(
        [property: JsonRequired]
        int SchemaVersion,
        [property: JsonRequired]
        string ProfileId,
        [property: JsonRequired]
        LocalGameplayTimeSaved Value);

    /// <summary>
    /// Holds the exclusive lock handle for one profile; after Dispose, Save and Reset throw
    /// statistics_write_failed.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly LocalGameplayTimeStore _store;
        private readonly string _profileId;
        private readonly FileStream _writeLock;
        private bool _disposed;

        public Lease(
            LocalGameplayTimeStore store,
            string profileId,
            FileStream writeLock)
        {
            _store = store;
            _profileId = profileId;
            _writeLock = writeLock;
        }

        internal LocalGameplayTimeSaved Save(
            LocalGameplayTimeSaved previous,
            LocalGameplayTimeSaved desired,
            Func<bool> current)
        {
            if (_disposed)
            {
                throw new LocalFirstUseException("firstUse.statistics_write_failed");
            }

            return _store.Save(_profileId, previous, desired, current);
        }

        internal LocalGameplayTimeSaved Reset(
            LocalGameplayTimeSaved previous,
            Func<bool> current)
        {
            if (_disposed)
            {
                throw new LocalFirstUseException("firstUse.statistics_write_failed");
            }

            // Builds the cleared record exactly as validReset expects, keeping Revision and
            // Consent from previous.
            return _store.Save(_profileId, previous, previous with
            {
                Seconds = 0,
                FirstRecordedAt = null,
                HistoryImportedAt = null,
                HistoricalSeconds = null,
                ImportReceipt = null,
            }, current, true);
        }

        public void Dispose()
        {
            _disposed = true;
            _writeLock.Dispose();
        }
    }
}
