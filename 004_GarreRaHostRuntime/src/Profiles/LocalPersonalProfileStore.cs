using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Profiles;

/// <summary>
/// The player's local personal profile: one DPAPI-protected file per account in
/// personal-profile-cache under the data root, named by the SHA-256 of the account. Every save
/// takes the next revision and records its operation id, so an import can tell whether its own
/// save already landed. The import journals are kept in a folder beside the profiles.
/// </summary>
internal sealed class LocalPersonalProfileStore
{
    internal const string DirectoryName = "personal-profile-cache";

    /// <summary>
    /// camelCase names as the Web defaults give them; unknown members are refused on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32,
    };

    /// <summary>Reads accept up to 512 KiB and writes stop at 256 KiB, so a save can be read back.</summary>
    private const int ReadLimit = 512 * 1024;
    private const int WriteLimit = 256 * 1024;

    private readonly string _directory;

    internal LocalPersonalProfileStore(string root) =>
        _directory = Path.Combine(Path.GetFullPath(root), DirectoryName);

    internal string ImportJournalDirectory => Path.Combine(_directory, "import-journal");

    /// <summary>
    /// The saved profile of owner, or revision 0 with no content when none was saved. A file that
    /// cannot be unprotected, fails a check or belongs to another account throws.
    /// </summary>
    internal LocalProfileSnapshot Read(BridgeAccountContext owner)
    {
        var hash = OwnerHash(owner);
        return ReadFile(PathFor(hash), hash);
    }

    /// <summary>
    /// Saves imported content as revision expectedRevision + 1 under operation. Saving the same
    /// operation again once it landed does nothing; any other revision is a conflict. When
    /// replaceShowcases is false the stored showcase fields are kept. An exclusive lock file holds
    /// the read and the write together, and current() is checked before the swap.
    /// </summary>
    internal void SaveImported(
        BridgeAccountContext owner,
        long expectedRevision,
        string operation,
        LocalProfileContent content,
        Func<bool> current,
        bool replaceShowcases)
    {
        Validate(content);
        var hash = OwnerHash(owner);
        if (!current()) throw new LocalProfileException("profile_local.account_changed");
        var path = PathFor(hash);
        Check(_directory);
        Directory.CreateDirectory(_directory);
        Check(path + ".lock");
        using var lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var snapshot = ReadFile(path, hash);
        if (Committed(snapshot, expectedRevision, operation, content)) return;
        if (snapshot.Revision != expectedRevision) throw new LocalProfileException("profile_local.conflict");
        var next = replaceShowcases ? content : content with
        {
            Showcases = snapshot.Content?.Showcases,
            AchievementShowcase = snapshot.Content?.AchievementShowcase
        };
        var clear = JsonSerializer.SerializeToUtf8Bytes(
            new Saved(1, hash, expectedRevision + 1, DateTimeOffset.UtcNow, operation, next), Json);
        byte[] bytes;
        try
        {
            if (clear.Length > WriteLimit) throw new IOException("Local profile too large.");
            bytes = ProtectedData.Protect(clear, Entropy(hash), DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            Check(path);
            if (!StoreFileCommit.Replace(temp, path, current, "Local profile commit timed out."))
                throw new LocalProfileException("profile_local.account_changed");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// True when the stored profile is revision expectedRevision + 1, saved by operation with this
    /// content.
    /// </summary>
    internal bool IsCommittedImport(
        BridgeAccountContext owner,
        long expectedRevision,
        string operation,
        LocalProfileContent? content)
        => content is not null && Committed(Read(owner), expectedRevision, operation, content);

    /// <summary>
    /// Field states are added when the import is applied, and a save without showcase fields keeps
    /// the stored ones, so neither counts as a difference.
    /// </summary>
    private static bool Committed(LocalProfileSnapshot snapshot, long expectedRevision, string operation, LocalProfileContent content)
    {
        if (snapshot.Revision != expectedRevision + 1 || snapshot.OperationId != operation
            || snapshot.Content is not { } saved) return false;
        var expected = content with
        {
            FieldStates = null,
            Showcases = content.Showcases ?? saved.Showcases,
            AchievementShowcase = content.AchievementShowcase ?? saved.AchievementShowcase
        };
        return JsonSerializer.Serialize(saved with { FieldStates = null }, Json)
            == JsonSerializer.Serialize(expected, Json);
    }

    /// <summary>The main role is kept only while the play style still lists it among its roles.</summary>
    internal static string? KeptMainRole(string? mainRole, LocalProfilePlayStyle? playStyle) =>
        mainRole is not null && playStyle?.Roles?.Contains(mainRole, StringComparer.Ordinal) == true
            ? mainRole
            : null;

    /// <summary>
    /// Throws profile_local.invalid_request unless the content holds together: a call sign of at
    /// most 32 characters without control characters, known module ids listed once with a Span of
    /// 1 to 3, ship picks only on favorite-ships modules, play-style lists of at most 8 distinct
    /// entries, a main role among the roles, a complete schedule, showcases within the showcase
    /// policy, and field states only for the known fields.
    /// </summary>
    internal static void Validate(LocalProfileContent content)
    {
        if (content is null || content.Modules is null || content.FavoriteShipIds is null
            || content.CallSign is { } callSign && (callSign.Length > 32 || callSign.Any(char.IsControl))
            || content.Modules.Any(m => m is null || !PersonalProfileShowcasePolicy.IsShowcaseId(m.Id)
                || m.Span is < 1 or > 3
                || m.FavoriteShipIds is not null && (!PersonalProfileShowcasePolicy.IsFavoriteModule(m.Id)
                    || m.FavoriteShipIds.Any(string.IsNullOrWhiteSpace)))
            || content.Modules.Select(m => m.Id).Distinct(StringComparer.Ordinal).Count() != content.Modules.Count
            || content.FavoriteShipIds.Any(string.IsNullOrWhiteSpace)
            || content.PlayStyle is { } style
                && !(ValidList(style.Roles) && ValidList(style.Interests) && ValidList(style.Support))
            || content.MainRole is not null && KeptMainRole(content.MainRole, content.PlayStyle) is null
            || content.Schedule is { } schedule && (schedule.TimeZoneId is null || schedule.Rhythm is null
                || schedule.Windows is null
                || schedule.Windows.Any(w => w is null || w.Days is null || w.StartTime is null || w.EndTime is null))
            || !PersonalProfileShowcasePolicy.ValidShowcases(content.Showcases)
            || !PersonalProfileShowcasePolicy.ValidAchievements(content.AchievementShowcase)
            || content.FieldStates is { } states && states.Any(s =>
                s.Key is not ("modules" or "roles" or "interests" or "support" or "favoriteShipIds") || s.Value is null))
        {
            throw new LocalProfileException("profile_local.invalid_request");
        }
    }

    private static bool ValidList(IReadOnlyList<string>? values) =>
        values is null || LegacyProfileSelectedContent.ValidStrings(values.ToArray());

    /// <summary>
    /// Throws a <see cref="JsonException"/> when any object in the tree repeats a property name
    /// (compared ordinally), since the serializer would otherwise let the last one win.
    /// </summary>
    internal static void RejectDuplicates(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw new JsonException("Duplicate JSON property.");
                    RejectDuplicates(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
                break;
        }
    }

    private LocalProfileSnapshot ReadFile(string path, string hash)
    {
        Check(path);
        byte[] bytes;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length is <= 0 or > ReadLimit) throw new InvalidDataException("Local profile too large.");
            bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
        }
        catch (FileNotFoundException) { return new(0, null, "", null); }
        catch (DirectoryNotFoundException) { return new(0, null, "", null); }
        var clear = ProtectedData.Unprotect(bytes, Entropy(hash), DataProtectionScope.CurrentUser);
        try
        {
            if (clear.Length > ReadLimit) throw new InvalidDataException("Local profile too large.");
            using (var document = JsonDocument.Parse(clear)) RejectDuplicates(document.RootElement);
            var saved = JsonSerializer.Deserialize<Saved>(clear, Json);
            if (saved is null || saved.SchemaVersion != 1 || saved.Owner != hash || saved.Revision <= 0
                || string.IsNullOrEmpty(saved.OperationId) || saved.Content is null)
                throw new InvalidDataException("Invalid local profile.");
            try { Validate(saved.Content); }
            catch (LocalProfileException error) { throw new InvalidDataException("Invalid local profile.", error); }
            return new(saved.Revision, saved.SavedAt, saved.OperationId, saved.Content);
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    private string PathFor(string hash) => Path.Combine(_directory, hash + ".bin");

    /// <summary>
    /// The SHA-256 of the JSON array of the three identity parts, so separators inside a part
    /// cannot make two accounts collide. Incomplete, oversized or control-character parts are
    /// refused before they reach a path.
    /// </summary>
    private static string OwnerHash(BridgeAccountContext owner)
    {
        if (owner is null || !owner.IsComplete
            || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(v => v.Length > 2048 || v.Any(char.IsControl)))
            throw new LocalProfileException("profile_local.account_changed");
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new[] { owner.Environment, owner.Authority, owner.Subject })));
    }

    /// <summary>The entropy names the account, so a file copied under another account's name fails to unprotect.</summary>
    private static byte[] Entropy(string hash) =>
        System.Text.Encoding.UTF8.GetBytes("GarreRa.LocalPersonalProfile.v1\0" + hash);

    /// <summary>
    /// Each ancestor of the full path is checked for a reparse point; parts that do not exist yet
    /// are skipped.
    /// </summary>
    private static void Check(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Directory.GetParent(current)?.FullName)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Local profile path cannot traverse links.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private sealed record Saved(
        int SchemaVersion,
        string Owner,
        long Revision,
        DateTimeOffset SavedAt,
        string OperationId,
        LocalProfileContent Content);
}
