/*
 * Turns a local hangar snapshot into achievement counts and keeps a per-owner pending observation
 * on disk. The classifier parses a tab-separated ship catalog once, then Capture counts
 * non-removed ships whose catalog entries are countable. The outbox maps each complete account
 * context to a hashed file and hands out a Lease that holds an exclusive lock file until disposed.
 * Read and Save run through that lease, and Save reads and checks the existing file before it
 * atomically writes a new one.
 */
using GarreRa.NativeBridge;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

/// <summary>
/// Snapshot of three achievement counts tagged with schema and policy versions, serialized into the
/// outbox file.
/// </summary>
public sealed record HangarAchievementObservation(int SchemaVersion, int PolicyVersion, int TotalShips, int DistinctModels, int PurposeClasses)
{
    [JsonIgnore]
    public bool IsValid => SchemaVersion == 1 && PolicyVersion == 1 && Counts.IsValid;
    [JsonIgnore]
    public GarreRa.Core.Achievements.HangarAchievementCounts Counts => new(TotalShips, DistinctModels, PurposeClasses);
    /// <summary>
    /// Merges two observations through Counts.Max, keeps this instance's PolicyVersion and always
    /// writes SchemaVersion 1.
    /// </summary>
    public HangarAchievementObservation Max(HangarAchievementObservation other)
    { var high = Counts.Max(other.Counts); return new(1, PolicyVersion, high.TotalShips, high.DistinctModels, high.PurposeClasses); }
}
internal sealed record HangarAchievementEvidence(BridgeAccountContext Owner, long Generation, HangarAchievementObservation Observation);

internal sealed class HangarAchievementClassifier
{
    /// <summary>
    /// Keys are catalog ids. A null value marks an id that appeared more than once, so Capture
    /// treats it as unknown.
    /// </summary>
    private readonly Dictionary<string, (bool Countable, string? Class)?> _models = new(StringComparer.Ordinal);
    internal HangarAchievementClassifier(string catalog)
    {
        // An empty or oversized catalog leaves _models empty, and Capture then returns null for
        // every snapshot.
        if (string.IsNullOrWhiteSpace(catalog) || catalog.Length > 4 * 1024 * 1024) return;
        var lines = catalog.Split('\n'); var header = lines[0].TrimEnd('\r').TrimStart('\uFEFF').Split('\t');
        // Columns are located by exact header text. If any of the three is missing, the catalog is
        // ignored.
        int name = Array.IndexOf(header, "英文飞船名"), role = Array.IndexOf(header, "定位"), tags = Array.IndexOf(header, "隐藏标签");
        if (name < 0 || role < 0 || tags < 0) return;
        foreach (var file in lines.Skip(1))
        {
            var cells = file.TrimEnd('\r').Split('\t');
            if (cells.Length <= Math.Max(name, Math.Max(role, tags))) continue;
            // Ids keep only letters and digits, lowercased, so "F7C Hornet Mk I" becomes
            // "catalog-f7chornetmki".
            string id = "catalog-" + new string(cells[name].Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            // Only the part of the role before the first '/' counts, so "Combat/Fighter" gives
            // "combat".
            string raw = cells[role].Split('/')[0].Trim().ToLowerInvariant();
            bool personal = id is "catalog-p52merlin" or "catalog-p72archimedes" or "catalog-p72archimedesemerald" or "catalog-mpuvcargo" or "catalog-mpuvpersonnel" or "catalog-mpuvtractor";
            // A role of "ground" always makes a vehicle. The six listed personal ids skip only the
            // hidden-tag check.
            bool vehicle = raw == "ground" || (!personal && cells[tags].Split([',', ';', '|', ' ']).Any(t => t.Equals("vehicle", StringComparison.OrdinalIgnoreCase) || t.Equals("ground", StringComparison.OrdinalIgnoreCase)));
            bool purpose = raw is "combat" or "transport" or "industrial" or "multi-role" or "exploration" or "competition" or "support" or "utility";
            bool countable = !vehicle && purpose;
            // Utility and multi-role ships count toward totals and models but store no purpose
            // class.
            if (!_models.TryAdd(id, (countable, raw is "utility" or "multi-role" ? null : raw))) _models[id] = null;
        }
    }
    internal HangarAchievementObservation? Capture(GarreRa.HostRuntime.Hangar.LocalHangarSnapshot snapshot, Func<string, string?> modelId)
    {
        // Returns null unless the catalog loaded, the snapshot is complete, has a positive
        // revision and has been saved.
        if (_models.Count == 0 || snapshot.Partial || snapshot.Revision <= 0L || snapshot.SavedAt is null) return null;
        var models = new HashSet<string>(StringComparer.Ordinal); var purposes = new HashSet<string>(StringComparer.Ordinal); int total = 0;
        foreach (var ship in snapshot.Ships.Where(s => s.RemovedAt is null))
        {
            // Ships the lookup cannot map, unknown or duplicated ids, and non-countable models are
            // skipped.
            string? id = modelId(ship.Title); if (id is null || !_models.TryGetValue(id, out var role) || role is not { Countable: true }) continue;
            // Variants collapse to their base model: a Gladius plus a Gladius Valiant give total 2
            // and one distinct model.
            total++; models.Add(BaseModel(id)); if (role.Value.Class is { } item) purposes.Add(item);
        }
        return new(1, 1, total, models.Count, purposes.Count);
    }
    private static string BaseModel(string id) => id switch
    {
        "catalog-avengertitanrenegade" => "catalog-avengertitan",
        "catalog-sabrecomet" => "catalog-sabre",
        "catalog-gladiuspirateedition" or "catalog-gladiusvaliant" => "catalog-gladius",
        "catalog-caterpillarpirate" or "catalog-caterpillarpirateedition" => "catalog-caterpillar",
        "catalog-f7chornetwildfiremki" => "catalog-f7chornetmki",
        "catalog-f7cmsuperhornetheartseekermki" => "catalog-f7cmsuperhornetmki",
        "catalog-f7cmsuperhornetheartseekermkii" => "catalog-f7cmsuperhornetmkii",
        "catalog-p72archimedesemerald" => "catalog-p72archimedes",
        _ => id,
    };
}

internal sealed class HangarAchievementOutbox(string root)
{
    private readonly string _directory = Path.Combine(Path.GetFullPath(root), "achievements-hangar-pending-v1");
    internal Lease Open(BridgeAccountContext owner)
    {
        // Rejects incomplete owners and parts longer than 2048 characters or containing control
        // characters before any path is built.
        if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(s => s.Length > 2048 || s.Any(char.IsControl))) throw new InvalidDataException();
        // The file name is the hex SHA-256 of the JSON array of environment, authority and
        // subject.
        string hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject }));
        Check(_directory, true); Directory.CreateDirectory(_directory); string path = Path.Combine(_directory, hash + ".json");
        // The lock file is opened with FileShare.None and stays open until the lease is disposed.
        Check(path + ".lock", false); return new(path, hash, new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Hash over schema, owner hash and pending value. Read recomputes it to reject files whose
    /// content does not match.
    /// </summary>
    private static string Integrity(string owner, HangarAchievementObservation? pending) => Hash(JsonSerializer.SerializeToUtf8Bytes(new { SchemaVersion = 1, OwnerHash = owner, Pending = pending }, Json));
    private static bool Check(string path, bool directory)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        // Missing paths return false. A reparse point, or a file where a directory is expected (or
        // the reverse), throws IOException.
        if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory) != directory) throw new IOException();
        return true;
    }
    /// <summary>
    /// Case-sensitive names, no unknown members and depth 8 keep deserialization to the exact Saved
    /// shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
    private sealed record Saved(int SchemaVersion, string OwnerHash, HangarAchievementObservation? Pending, string Integrity);
    internal sealed class Lease(string path, string hash, FileStream fileLock) : IDisposable
    {
        internal HangarAchievementObservation? Read()
        {
            Check(Path.GetDirectoryName(path)!, true); if (!Check(path, false)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Accepts files of 1 to 4096 bytes only.
            long length = stream.Length; if (length <= 0 || length > 4096) throw new InvalidDataException();
            byte[] bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes); GarreRa.HostRuntime.Profiles.LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var saved = JsonSerializer.Deserialize<Saved>(bytes, Json);
            // A present file with a null Pending means nothing is pending. Any mismatch throws
            // instead of returning null.
            return saved is { SchemaVersion: 1 } && saved.OwnerHash == hash && saved.Integrity == Integrity(hash, saved.Pending) && saved.Pending is null or { IsValid: true }
                ? saved.Pending : throw new InvalidDataException();
        }
        internal void Save(HangarAchievementObservation? pending, Func<bool> current)
        {
            if (pending is not null && !pending.IsValid) throw new InvalidDataException();
            // Reading first makes a corrupt existing file throw before it can be overwritten.
            // current() lets the caller abort if its state went stale.
            _ = Read(); if (!current()) throw new OperationCanceledException();
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Saved(1, hash, pending, Integrity(hash, pending)), Json);
                // WriteThrough plus Flush(true) put the temporary file on disk before it replaces
                // the real one.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(bytes); stream.Flush(true); }
                Check(Path.GetDirectoryName(path)!, true); bool exists = Check(path, false);
                if (!current()) throw new OperationCanceledException();
                // File.Replace needs an existing destination, so a first save moves the temporary
                // file instead.
                if (exists) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { try { File.Delete(temporary); } catch (IOException) { } }
        }
        /// <summary>
        /// Releasing the lock file lets another lease open for the same owner.
        /// </summary>
        public void Dispose() => fileLock.Dispose();
    }
}
