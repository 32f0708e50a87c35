/*
 * Stores each account's city achievement progress as JSON files carrying an integrity hash, kept
 * under a fixed subdirectory of the given root. Open hashes the account identity, refuses reparse
 * points and takes an exclusive lock file, then returns a Lease that must be disposed to release
 * that lock. The Lease keeps city entries in a main file and the other journey tokens in a
 * companion file. It moves non-city entries found in the main file into the companion and returns
 * the union of both. Save re-reads first and then writes the new state back to the two files,
 * keeping well-formed tokens the policy does not recognise.
 */
using GarreRa.Core.Achievements;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using JsonException = System.Text.Json.JsonException;
namespace GarreRa.HostRuntime.Achievements;
internal sealed class CityAchievementOutbox
{
    private readonly string _directory;
    /// <summary>
    /// Caps the number of unrecognised entries and the length of their tokens and evidence, and is
    /// also the exact required HandleHash length of 64 hex characters.
    /// </summary>
    private const int MaxUnknown = 64;
    public CityAchievementOutbox(string root) => _directory = Path.Combine(Path.GetFullPath(root), "achievements-city-pending-v1");
    /// <summary>
    /// Exact-case names, rejected unknown members and a depth limit make any file whose shape
    /// differs from Saved fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 8 };
    internal sealed record State(CityObservation[] Pending, string[] Confirmed)
    {
        internal static State Empty => new([], []);
        internal bool Contains(string city) => Confirmed.Contains(city) || Pending.Any(p => p.City == city);
        /// <summary>
        /// A city may appear once, either pending or confirmed but not both, and each collection
        /// holds no more entries than the policy has tokens.
        /// </summary>
        internal void Validate() { if (Pending == null || Confirmed == null || Pending.Length > JourneyAchievementPolicy.Tokens.Count || Confirmed.Length > JourneyAchievementPolicy.Tokens.Count || Pending.Any(p => p == null || !p.IsValid || Confirmed.Contains(p.City)) || Pending.Select(p => p.City).Distinct().Count() != Pending.Length || Confirmed.Any(c => !JourneyAchievementPolicy.IsToken(c)) || Confirmed.Distinct().Count() != Confirmed.Length) throw new InvalidDataException("Invalid city outbox."); }
    }
    /// <summary>
    /// With extra false only city entries are kept; with extra true only non-city tokens are kept,
    /// so the two calls split a state without overlap.
    /// </summary>
    private static State Partition(State state, bool extra) => new([.. state.Pending.Where(p => JourneyAchievementPolicy.IsCity(p.City) != extra)], [.. state.Confirmed.Where(c => JourneyAchievementPolicy.IsCity(c) != extra)]);
    private static void ValidatePartition(State state, bool extra)
    {
        state.Validate();
        // The companion may hold at most the tokens that are not cities, and the main file at most
        // the cities.
        var max = extra ? JourneyAchievementPolicy.Tokens.Count - JourneyAchievementPolicy.Cities.Count : JourneyAchievementPolicy.Cities.Count;
        if (state.Pending.Length > max || state.Confirmed.Length > max || state.Pending.Any(p => JourneyAchievementPolicy.IsCity(p.City) == extra) || state.Confirmed.Any(c => JourneyAchievementPolicy.IsCity(c) == extra)) throw new InvalidDataException("Invalid city outbox partition.");
    }
    private static State Merge(State first, State second)
    {
        var confirmed = first.Confirmed.Concat(second.Confirmed).Distinct().ToArray();
        // Confirmed wins over pending: if first has A pending and second has A confirmed, the
        // result holds A only as confirmed; among duplicate pending entries the one from first is
        // kept.
        var result = new State([.. first.Pending.Concat(second.Pending).Where(p => !confirmed.Contains(p.City)).DistinctBy(p => p.City)], confirmed);
        result.Validate(); return result;
    }
    internal Lease Open(BridgeAccountContext owner)
    {
        // Identity strings longer than 2048 characters or containing control characters are
        // refused before they are hashed.
        if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(s => s.Length > 2048 || s.Any(char.IsControl))) throw new InvalidDataException();
        // Hashing the JSON array keeps the field boundaries, so different splits of the same text
        // give different file names.
        var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject }));
        Check(_directory, true);
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, hash + ".json");
        Check(path + ".lock", false);
        // FileShare.None keeps the lock file exclusive, so only one Lease per account exists at a
        // time until Dispose.
        return new(path, hash, new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }
    /// <summary>
    /// A token is unrecognised only if it is 1 to 64 characters of lowercase letters, digits or
    /// hyphens and is not a policy token; any other unknown value stays with the known part and
    /// fails validation.
    /// </summary>
    private static bool UnknownToken(string token) => token is { Length: > 0 and <= MaxUnknown } && token.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '-') && !JourneyAchievementPolicy.IsToken(token);
    private static (State Known, State Unknown) SplitUnknown(State cities)
    {
        if (cities.Pending == null || cities.Confirmed == null || cities.Pending.Any(p => p == null) || cities.Confirmed.Any(c => c == null)) throw new InvalidDataException("Invalid city outbox.");
        var unknown = new State(cities.Pending.Where(p => UnknownToken(p.City)).ToArray(), cities.Confirmed.Where(UnknownToken).ToArray());
        // Unrecognised pending entries must have schema version 1, a 64-character lowercase hex
        // handle hash and evidence of 1 to 64 characters, and no token may repeat across pending
        // and confirmed.
        if (unknown.Pending.Length + unknown.Confirmed.Length > MaxUnknown || unknown.Pending.Any(p => p.SchemaVersion != 1 || p.HandleHash is not { Length: MaxUnknown } || p.HandleHash.Any(c => c is not (>= 'a' and <= 'f') and not (>= '0' and <= '9')) || p.Evidence is not { Length: > 0 and <= MaxUnknown }) || unknown.Pending.Select(p => p.City).Concat(unknown.Confirmed).Distinct().Count() != unknown.Pending.Length + unknown.Confirmed.Length) throw new InvalidDataException("Invalid city outbox.");
        return (new(cities.Pending.Where(p => !UnknownToken(p.City)).ToArray(), cities.Confirmed.Where(c => !UnknownToken(c)).ToArray()), unknown);
    }
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private sealed record Saved(int SchemaVersion, string OwnerHash, State Cities, string Integrity);
    /// <summary>
    /// The hash covers schema, owner and cities with the same options used for writing, so a file
    /// edited without recomputing it, or copied to another owner's name, is rejected on read.
    /// </summary>
    private static string Integrity(string owner, State cities) => Hash(JsonSerializer.SerializeToUtf8Bytes(new { SchemaVersion = 1, OwnerHash = owner, Cities = cities }, Json));
    private static bool Check(string path, bool directory)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        // Returns false only when the path is missing; a reparse point or the wrong kind of entry
        // throws instead.
        if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory) != directory) throw new IOException(); return true;
    }
    internal sealed class Lease : IDisposable
    {
        private string _path, _hash; private FileStream _fileLock;
        private readonly string _extraPath;
        private State _unknownOriginal;
        private State _unknownExtra;
        /// <summary>
        /// For a main file named HASH.json the companion becomes HASH.journey-extra-v1.json.
        /// </summary>
        public Lease(string path, string hash, FileStream fileLock) { _path = path; _hash = hash; _fileLock = fileLock; _extraPath = Path.ChangeExtension(_path, ".journey-extra-v1.json"); _unknownOriginal = State.Empty; _unknownExtra = State.Empty; }
        internal State Read() => Read(() => true);
        private State Read(Func<bool> current)
        {
            var (cities, original) = ReadFile(_path);
            var (extra, extraOriginal) = ReadFile(_extraPath);
            // The unrecognised entries are kept in fields so that later writes can append them
            // back through Keep.
            _unknownOriginal = original; _unknownExtra = extraOriginal;
            ValidatePartition(extra, true);
            var known = Partition(cities, false);
            ValidatePartition(known, false);
            var retired = Partition(cities, true);
            if (retired.Pending.Length != 0 || retired.Confirmed.Length != 0)
            {
                extra = Merge(extra, retired);
                ValidatePartition(extra, true);
                // The companion is written before the main file, so a failure in between leaves
                // the entries in both files, and the next Read merges them again instead of losing
                // them.
                WriteFile(_extraPath, Keep(extra, _unknownExtra), current);
                WriteFile(_path, Keep(known, _unknownOriginal), current);
            }
            return Merge(known, extra);
        }
        private (State Known, State Unknown) ReadFile(string recordPath)
        {
            Check(Path.GetDirectoryName(recordPath)!, true);
            if (!Check(recordPath, false)) return (State.Empty, State.Empty);
            using var stream = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over 8192 bytes are rejected, matching the write limit.
            if (stream.Length is <= 0 or > 8192) throw new InvalidDataException();
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes);
            // Duplicate property names are rejected by a separate pass over the parsed document
            // before typed deserialization.
            LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var saved = JsonSerializer.Deserialize<Saved>(bytes, Json);
            if (saved == null || saved.SchemaVersion != 1 || saved.OwnerHash != _hash || saved.Cities == null || saved.Integrity != Integrity(_hash, saved.Cities)) throw new InvalidDataException();
            var (known, unknown) = SplitUnknown(saved.Cities); known.Validate(); return (known, unknown);
        }
        internal void Save(State cities, Func<bool> current)
        {
            // Reading first refreshes the stored unrecognised entries and completes any pending
            // migration before the new state is split.
            cities.Validate(); Read(current);
            var known = Partition(cities, false);
            var extra = Partition(cities, true);
            ValidatePartition(known, false);
            ValidatePartition(extra, true);
            // An existing companion is rewritten even when the new state has no non-city entries,
            // so that emptying it is persisted.
            if (extra.Pending.Length != 0 || extra.Confirmed.Length != 0 || Check(_extraPath, false)) WriteFile(_extraPath, Keep(extra, _unknownExtra), current);
            WriteFile(_path, Keep(known, _unknownOriginal), current);
        }
        private static State Keep(State known, State unknown)
        {
            // Without unrecognised entries the known state is returned as is; otherwise they are
            // appended after the known ones.
            return unknown.Pending.Length == 0 && unknown.Confirmed.Length == 0
                ? known
                : new([.. known.Pending, .. unknown.Pending], [.. known.Confirmed, .. unknown.Confirmed]);
        }
        private void WriteFile(string recordPath, State cities, Func<bool> current)
        {
            // The current callback can cancel before any file is touched, and it is checked again
            // just before the swap.
            if (!current()) throw new OperationCanceledException();
            var temp = recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block removes the temp file after a failure; after a successful replace
            // or move it no longer exists.
            try
            {
                var recordBytes = JsonSerializer.SerializeToUtf8Bytes(new Saved(1, _hash, cities, Integrity(_hash, cities)), Json);
                if (recordBytes.Length > 8192) throw new InvalidDataException("City outbox limit.");
                // WriteThrough with Flush(true) pushes the bytes to disk before the temp file
                // takes the record's place.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(recordBytes); stream.Flush(true); }
                Check(Path.GetDirectoryName(recordPath)!, true);
                var exists = Check(recordPath, false);
                if (!current()) throw new OperationCanceledException();
                // File.Replace swaps in an existing record, while File.Move handles the first
                // write.
                if (exists) File.Replace(temp, recordPath, null); else File.Move(temp, recordPath);
            }
            finally { try { File.Delete(temp); } catch (IOException) { } }
        }
        /// <summary>
        /// Closing the lock stream ends the exclusive lock taken in Open.
        /// </summary>
        public void Dispose() => _fileLock.Dispose();
    }
}
