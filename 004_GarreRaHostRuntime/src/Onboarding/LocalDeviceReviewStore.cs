/*
 * Keeps one current-user device review record on disk, DPAPI-encrypted and wrapped in a versioned
 * JSON document. Read checks paths for reparse points, caps sizes, decrypts, rejects repeated JSON
 * names and validates fields. It returns the empty review when no file exists. Save holds an
 * exclusive lock file, checks the stored record against the caller's expected one, stages the next
 * revision in a temporary file and swaps it in.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>Durable current-device-only review state for the first-use chain.</summary>
internal sealed class LocalDeviceReviewStore
{
    /// <summary>
    /// Extra DPAPI entropy: data protected with a different value will not unprotect here.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("GarreRa.first-use-device-review.v1");
    /// <summary>
    /// Strict options: unknown members fail, names must match case exactly, and nesting stops at
    /// depth four.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false, MaxDepth = 4 };
    private sealed record Document(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] LocalDeviceReview Value);

    private readonly string _directory;

    public LocalDeviceReviewStore(string root)
    {
        _directory = Path.Combine(Path.GetFullPath(root), "first-use-device-review-v1");
    }

    private string PathName => Path.Combine(_directory, "state.bin");

    internal LocalDeviceReview Read()
    {
        try
        {
            Safe(PathName);
            FileStream stream;
            try
            {
                stream = new FileStream(
                    PathName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
            }
            catch (FileNotFoundException) { return LocalDeviceReview.Empty; }
            catch (DirectoryNotFoundException) { return LocalDeviceReview.Empty; }
            using (stream)
            {
                // Both the encrypted file and the decrypted payload are capped at 8192 bytes, and
                // an empty file counts as corrupt.
                if (stream.Length <= 0 || stream.Length > 8192)
                    throw new InvalidDataException();
                var protectedBytes = new byte[(int)stream.Length];
                stream.ReadExactly(protectedBytes);
                // Fails if the file grew after its Length was read.
                if (stream.ReadByte() != -1)
                    throw new InvalidDataException();
                var bytes = ProtectedData.Unprotect(
                    protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                // The plaintext is zeroed once parsing ends, whether it succeeds or throws.
                try
                {
                    if (bytes.Length <= 0 || bytes.Length > 8192)
                        throw new InvalidDataException();
                    using var doc = JsonDocument.Parse(
                        bytes,
                        new JsonDocumentOptions { MaxDepth = 4 });
                    // Rejects repeated property names before the typed deserialize runs.
                    Unique(doc.RootElement);
                    var value = JsonSerializer.Deserialize<Document>(bytes, Json);
                    if (value is null || value.SchemaVersion != 1 || value.Value is null)
                        throw new InvalidDataException();
                    Validate(value.Value);
                    return value.Value;
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
        }
        catch (Exception error) when (StorageError(error))
        {
            // Only the exception kinds listed in StorageError are mapped to this code; others
            // propagate unchanged.
            throw new LocalFirstUseException("firstUse.device_review_read_failed");
        }
    }

    internal LocalDeviceReview Save(
        LocalDeviceReview expected,
        string operationId,
        string fingerprint,
        Func<bool> current)
    {
        // This bound keeps the next revision (expected plus one) below long.MaxValue, as Validate
        // requires.
        if (expected.Revision < 0 || expected.Revision >= long.MaxValue - 1 ||
            !LocalFirstUseValidation.Id(operationId) || !Hash(fingerprint))
            throw new LocalFirstUseException("firstUse.invalid_request");
        string? staged = null;
        try
        {
            Safe(PathName);
            Safe(PathName + ".lock");
            // current is a caller-supplied check, consulted before any write and twice more before
            // the final swap.
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            Directory.CreateDirectory(_directory);
            // Held unshared until Save returns, so a concurrent writer's open fails with an
            // IOException and becomes a write-failed error.
            using var inter = new FileStream(
                PathName + ".lock",
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            var actual = Read();
            // The stored record must equal the caller's copy, and reusing the stored operation id
            // is refused. For example, expected revision 3 yields next revision 4.
            if (actual != expected || actual.OperationId == operationId)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            var next = new LocalDeviceReview(
                actual.Revision + 1,
                operationId,
                DateTimeOffset.UtcNow,
                fingerprint);
            Validate(next);
            var clear = JsonSerializer.SerializeToUtf8Bytes(new Document(1, next), Json);
            byte[] protectedBytes;
            try
            {
                protectedBytes = ProtectedData.Protect(
                    clear, Entropy, DataProtectionScope.CurrentUser);
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
            // A random name in the same folder keeps the final Move or Replace within one
            // directory.
            staged = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(
                       staged,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            Safe(PathName);
            Safe(staged);
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            // Re-reads under the lock to confirm nothing changed while the staged file was
            // written.
            if (Read() != actual)
                throw new LocalFirstUseException("firstUse.revision_conflict");
            if (!current()) throw new LocalFirstUseException("firstUse.context_changed");
            // Revision zero stands for no prior file, so Move creates it; otherwise Replace swaps
            // over the existing file without a backup.
            if (actual.Revision == 0) File.Move(staged, PathName);
            else File.Replace(staged, PathName, destinationBackupFileName: null);
            return next;
        }
        catch (Exception error) when (StorageError(error))
        {
            throw new LocalFirstUseException("firstUse.device_review_write_failed");
        }
        finally
        {
            // After a successful swap the staged path is gone; otherwise this removes the leftover
            // file and ignores storage errors.
            if (staged is not null)
                try { File.Delete(staged); }
                catch (Exception cleanupError) when (StorageError(cleanupError)) { }
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters of digits and uppercase A–F, so lowercase hex fails.
    /// </summary>
    private static bool Hash(string? value) =>
        value is { Length: 64 } && value.All(c => (c >= '0' && c <= '9') || c is >= 'A' and <= 'F');

    /// <summary>
    /// Rejects a nonpositive revision, a bad id, a SavedAt not in UTC or outside the epoch-to-now
    /// range, or a bad fingerprint.
    /// </summary>
    private static void Validate(LocalDeviceReview value)
    {
        if (value.Revision <= 0 ||
            value.Revision >= long.MaxValue ||
            !LocalFirstUseValidation.Id(value.OperationId) ||
            value.SavedAt is not { Offset.TotalSeconds: 0 } saved ||
            saved < DateTimeOffset.UnixEpoch ||
            saved > DateTimeOffset.UtcNow ||
            !Hash(value.Fingerprint))
            throw new InvalidDataException();
    }

    private static bool StorageError(Exception error) =>
        error is IOException ||
        error is InvalidDataException ||
        error is UnauthorizedAccessException ||
        error is CryptographicException ||
        error is JsonException ||
        error is NotSupportedException ||
        error is System.Security.SecurityException;

    /// <summary>
    /// Walks from the full path up to the root, skipping missing parts, and throws if any existing
    /// part is a reparse point.
    /// </summary>
    private static void Safe(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { current = Path.GetDirectoryName(current); continue; }
            catch (DirectoryNotFoundException) { current = Path.GetDirectoryName(current); continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException();
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Throws JsonException when an object repeats a name, compared ordinally, and recurses into
    /// each property's value.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name))
                throw new JsonException();
            Unique(property.Value);
        }
    }
}
