/*
 * Stores per-account contract achievement journals as JSON files in a fixed subdirectory under the
 * given root. Open checks the account fields, names the journal after a SHA-256 hash of the three
 * identity strings, and returns a Lease that keeps an exclusive lock file open. Each Read verifies
 * the schema version, owner, integrity hash and state rules. Save performs that same read, writes
 * a flushed temp file and passes it to StoreFileCommit.Replace. The lock is held until the lease
 * is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

internal sealed class ContractAchievementStore
{
    /// <summary>
    /// Web defaults give camelCase names; unknown members are rejected and matching is
    /// case-sensitive, so a journal with an extra or differently cased property fails
    /// deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 16
    };
    private readonly string _directory;

    public ContractAchievementStore(string root) =>
        _directory = Path.Combine(Path.GetFullPath(root), "achievements-contract-v1");

    internal Lease Open(NativeBridge.BridgeAccountContext owner)
    {
        // Each of the three strings must be at most 2048 characters with no control characters,
        // and the check runs before anything touches the file system.
        if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(s =>
            s.Length > 2048 || s.Any(char.IsControl)))
        {
            throw new InvalidDataException();
        }
        // Checking before CreateDirectory means a linked ancestor is rejected before anything is
        // created beneath it.
        CheckTree(_directory);
        Directory.CreateDirectory(_directory);
        // Hashing the strings as a JSON array keeps field boundaries, so ("ab","c") and ("a","bc")
        // get different names. The result is 64 uppercase hex characters.
        var identity = Hash(JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject }));
        var path = Path.Combine(_directory, identity + ".json");
        CheckTree(path + ".lock");
        // FileShare.None on the lock file makes a second Open for the same account fail while this
        // lease is alive.
        return new(path, identity, new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }

    private static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Serializes version, owner and state with the same options, so changing any state field
    /// changes the stored hash.
    /// </summary>
    private static string Integrity(string owner, State state) => Hash(JsonSerializer.SerializeToUtf8Bytes(new { version = 1, owner, state }, Json));
    private static void CheckTree(string path)
    {
        // Walks from the path up through each parent until GetDirectoryName returns null. Missing
        // components are skipped, so a file that does not exist yet passes.
        for (var cursor = path; cursor is not null; cursor = Path.GetDirectoryName(cursor))
        try
        {
            if (File.GetAttributes(cursor).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked contract journal path.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    internal sealed record Objective(string Id, DateTimeOffset At, bool Created, bool Travel, DateTimeOffset? CompletedAt, string? Text = null)
    {
        internal bool Completed => CompletedAt is not null;
    }
    internal sealed record Run(
        string MissionId, string HandleHash, Guid ReadingPeriod, bool Shared = false, bool Historical = false,
        DateTimeOffset? AcceptedAt = null, bool Owner = false, bool Gap = false, string? Contract = null,
        string? DefinitionId = null, int Deaths = 0, DateTimeOffset? LastDeathAt = null, bool Dead = false,
        Objective[]? Objectives = null, DateTimeOffset? ArrivedAt = null, bool TravelClosed = false,
        string? Outcome = null, DateTimeOffset? EndedAt = null, ContractObservation? Pending = null,
        bool Confirmed = false);
    internal sealed record State(Run[] Runs)
    {
        internal static State Empty => new(Array.Empty<Run>());
        internal void Validate()
        {
            // At most 8192 runs, each with a unique non-empty "D"-format GUID and a 64-character
            // handle hash. Deaths must be 0 to 10000, with up to 256 objectives that have unique
            // ids. A pending observation must be valid, match its run, and cannot coexist with
            // Confirmed.
            if (Runs is null || Runs.Length > 8192 || Runs.Any(r => r is null) ||
                Runs.Select(r => r.MissionId).Distinct().Count() != Runs.Length ||
                Runs.Any(r =>
                !Guid.TryParseExact(r.MissionId, "D", out var id) || id == Guid.Empty ||
                r.HandleHash is null || r.HandleHash.Length != 64 ||
                r.Deaths is < 0 or > 10000 ||
                r.Objectives?.Length > 256 || r.Objectives?.Any(o =>
                    o is null || o.Id is null || o.Id.Length is > 64 || o.Text?.Length > 160) == true ||
                r.Objectives?.Select(o => o.Id).Distinct().Count() != r.Objectives?.Length ||
                r.Pending is { } pending && (!pending.IsValid ||
                    pending.MissionId != r.MissionId || pending.HandleHash != r.HandleHash || r.Confirmed)))
            {
                throw new InvalidDataException("Invalid contract journal.");
            }
        }
    }
    private sealed record Saved(int SchemaVersion, string Owner, State State, string Integrity);

    internal sealed class Lease : IDisposable
    {
        private string _path, _owner;
        private FileStream _gate;
        public Lease(string path, string owner, FileStream gate) { _path = path; _owner = owner; _gate = gate; }
        internal State Read()
        {
            CheckTree(_path);
            // A missing journal reads as empty, so the first Save for a new account succeeds.
            if (!File.Exists(_path)) return State.Empty;
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The 16 MiB cap also keeps the int cast in range.
            if (file.Length is <= 0 or > 16_777_216) throw new InvalidDataException();
            var bytes = new byte[(int)file.Length];
            file.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes);
            // Duplicate property names are rejected on the parsed document before the typed
            // deserialization.
            Profiles.LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var saved = JsonSerializer.Deserialize<Saved>(bytes, Json);
            if (saved is null || saved.SchemaVersion != 1 || saved.Owner != _owner || saved.State is null ||
                saved.Integrity != Integrity(_owner, saved.State)) throw new InvalidDataException("Invalid contract journal integrity.");
            saved.State.Validate();
            return saved.State;
        }
        internal void Save(State state, Func<bool> current)
        {
            state.Validate();
            // Reading first means a journal that fails integrity or belongs to another owner makes
            // Save throw rather than be overwritten.
            Read();
            if (!current()) throw new OperationCanceledException();
            // The random suffix keeps temp names distinct, and CreateNew throws rather than reuse
            // an existing file.
            var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var data = JsonSerializer.SerializeToUtf8Bytes(new Saved(1, _owner, state, Integrity(_owner, state)), Json);
                if (data.Length > 16_777_216) throw new InvalidDataException("Contract journal limit.");
                using (var out_ = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // The data is flushed to disk before the replace so that the journal's name
                    // refers to durable content.
                    out_.Write(data); out_.Flush(flushToDisk: true);
                }
                CheckTree(_path);
                // If current turns false or Replace returns false, the operation cancels, and the
                // finally block deletes any leftover temp file.
                if (!current() || !StoreFileCommit.Replace(tmp, _path, current, "Contract commit timed out."))
                    throw new OperationCanceledException();
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Closing the lock stream lets another Open for the same account proceed.
        /// </summary>
        public void Dispose() => _gate.Dispose();
    }
}
