using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// The local hangar of each account: hangar-local-v1/&lt;sha256(owner)&gt;.json under the data root,
/// plain JSON bound to its owner by an owner hash and an integrity hash, as the hangar cloud
/// settings are kept.
/// </summary>
public sealed class LocalHangarStore
{
    internal const string DirectoryName = "hangar-local-v1";

    /// <summary>Local ships may carry image data, so the cap is well above the archive's.</summary>
    private const int MaximumBytes = 64 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };

    private readonly string _directory;

    public LocalHangarStore(string root) => _directory = Path.Combine(Path.GetFullPath(root), DirectoryName);

    /// <summary>
    /// The saved hangar of owner, or revision 0 with no SavedAt and no ships when none was saved.
    /// A file of another account, with a wrong integrity hash, null or repeated ships, or a removal
    /// before its addition throws hangar.local_invalid.
    /// </summary>
    public LocalHangarSnapshot Read(BridgeAccountContext owner)
    {
        var hash = OwnerHash(owner);
        var path = Path.Combine(_directory, hash + ".json");
        if (!Exists(_directory, true) || !Exists(path, false)) return new(0, null, false, []);
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            if (stream.Length is <= 0 or > MaximumBytes) throw Invalid(null);
            bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
        }
        Saved? saved;
        try
        {
            using (var document = JsonDocument.Parse(bytes)) LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            saved = JsonSerializer.Deserialize<Saved>(bytes, Json);
        }
        catch (JsonException exception) { throw Invalid(exception); }
        if (saved is not { SchemaVersion: 1, Revision: > 0, Ships: not null, Integrity: not null }
            || saved.OwnerHash != hash
            || saved.Integrity != Integrity(saved)
            || saved.Ships.Concat(saved.FormerShips ?? []).Any(s => s is null || string.IsNullOrEmpty(s.Id)
                || s.RemovedAt is { } removed && removed < s.AddedAt)
            || saved.Ships.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != saved.Ships.Count)
        {
            throw Invalid(null);
        }
        return new(saved.Revision, saved.SavedAt, saved.Partial, saved.Ships, saved.FormerShips, saved.InventorySavedAt);
    }

    /// <summary>
    /// Saves <paramref name="ships"/> and <paramref name="formerShips"/> as the next revision of
    /// owner's hangar while its saved revision is still <paramref name="expectedRevision"/> (else
    /// hangar.revision_conflict) and current() holds (else hangar.account_changed); repeated ship
    /// ids throw hangar.local_invalid, a failed write hangar.local_write_failed.
    /// </summary>
    public LocalHangarSnapshot Save(BridgeAccountContext owner, long expectedRevision, bool partial,
        IReadOnlyList<LocalHangarShip> ships, IReadOnlyList<LocalHangarShip>? formerShips, Func<bool> current)
    {
        var hash = OwnerHash(owner);
        lock (Gate)
        {
            if (Read(owner).Revision != expectedRevision)
                throw new LocalHangarStoreException("hangar.revision_conflict", "Inventory changed.");
            if (ships.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != ships.Count) throw Invalid(null);
            var now = DateTimeOffset.UtcNow;
            var saved = new Saved(1, hash, expectedRevision + 1, now, partial, ships, formerShips, now, "");
            saved = saved with { Integrity = Integrity(saved) };
            var path = Path.Combine(_directory, hash + ".json");
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Exists(_directory, true);
                Directory.CreateDirectory(_directory);
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(saved, Json));
                if (!StoreFileCommit.Replace(temporary, path, current, "The local hangar could not be saved."))
                    throw new LocalHangarStoreException("hangar.account_changed", "Account changed.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new LocalHangarStoreException("hangar.local_write_failed", "The local hangar could not be saved.", exception);
            }
            finally { try { File.Delete(temporary); } catch (IOException) { } }
            return new(saved.Revision, saved.SavedAt, partial, ships, formerShips, saved.InventorySavedAt);
        }
    }

    /// <summary>One save at a time in this process, so two saves cannot both pass the revision check.</summary>
    private static readonly object Gate = new();

    private static LocalHangarStoreException Invalid(Exception? inner) =>
        new("hangar.local_invalid", "The local hangar is not usable.", inner);

    private static string OwnerHash(BridgeAccountContext owner)
    {
        if (owner is null || !owner.IsComplete
            || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(v => v.Length > 2048 || v.Any(char.IsControl)))
            throw new LocalHangarStoreException("hangar.account_changed", "Invalid account.", null);
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new[] { DirectoryName, owner.Environment, owner.Authority, owner.Subject })));
    }

    /// <summary>
    /// The anonymous object's member order fixes the hashed layout.
    /// </summary>
    private static string Integrity(Saved saved) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        saved.SchemaVersion,
        saved.OwnerHash,
        saved.Revision,
        saved.SavedAt,
        saved.Partial,
        saved.Ships,
        saved.FormerShips,
        saved.InventorySavedAt,
    }, Json)));

    /// <summary>
    /// A reparse point or an entry of the wrong kind throws; a missing one is false.
    /// </summary>
    private static bool Exists(string path, bool directory)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || attributes.HasFlag(FileAttributes.Directory) != directory)
                throw new IOException("Unexpected path type.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private sealed record Saved(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] string OwnerHash,
        [property: JsonRequired] long Revision,
        DateTimeOffset? SavedAt,
        bool Partial,
        [property: JsonRequired] IReadOnlyList<LocalHangarShip> Ships,
        IReadOnlyList<LocalHangarShip>? FormerShips,
        DateTimeOffset? InventorySavedAt,
        [property: JsonRequired] string Integrity);
}
