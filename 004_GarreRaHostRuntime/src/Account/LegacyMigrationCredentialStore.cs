/*
 * Keeps one migration credential in a file encrypted with Windows DPAPI for the current user, with
 * a fixed entropy. Save writes to a randomly named temporary file and then moves it over the
 * target, so Load never sees a half-written file. Save, Load and Delete all take one in-process
 * lock. Load returns null rather than throwing when the file is missing, empty, over 16 KiB, a
 * reparse point, undecryptable, malformed JSON, incomplete or expired.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The older account's migration credential in one DPAPI-protected file under the data root
/// (legacy-migration-credential.bin). A damaged or expired credential reads as none.
/// </summary>
internal sealed class LegacyMigrationCredentialStore(string root) : ILegacyMigrationCredentialStore
{
    internal const string FileName = "legacy-migration-credential.bin";
    private const int MaximumBytes = 16 * 1024;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarreRa.legacy-migration-credential.v1");
    /// <summary>
    /// Unknown JSON members fail deserialization, so a file with extra fields also reads as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
    private readonly string _path = Path.Combine(Path.GetFullPath(root), FileName);
    private readonly object _gate = new();

    public void Save(LegacyMigrationCredential credential)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(credential, Json);
        byte[] sealedBytes;
        // The plaintext buffer is zeroed even when Protect throws.
        try { sealedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(clear); }
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A fresh name on each save keeps writers in other processes off each other's
            // temporary file, and the finally removes it if the move did not happen.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, sealedBytes);
                File.Move(temporary, _path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    public LegacyMigrationCredential? Load()
    {
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(_path);
                if (!info.Exists || info.Length is 0 or > MaximumBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
                var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var credential = JsonSerializer.Deserialize<LegacyMigrationCredential>(clear, Json);
                    // Both strings must be non-empty and ExpiresAt must be later than now. For
                    // example, a credential that expired one second ago loads as null, while the
                    // file itself stays.
                    return credential is { LegacyAccountId.Length: > 0, AccessToken.Length: > 0 } && credential.ExpiresAt > DateTimeOffset.UtcNow
                        ? credential : null;
                }
                finally { CryptographicOperations.ZeroMemory(clear); }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
            {
                return null;
            }
        }
    }

    public void Delete()
    {
        // An absent file is no error for File.Delete, but other I/O errors reach the caller here,
        // unlike in Load.
        lock (_gate) File.Delete(_path);
    }
}
