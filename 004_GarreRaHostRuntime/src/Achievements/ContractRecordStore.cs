/*
 * Keeps per-account contract achievement data (mission names, captured runs and awarded records)
 * in one JSON file per owner, named by a SHA-256 hash of the owner's environment, authority and
 * subject. Each operation opens a Lease that holds an exclusive lock file for that owner, reads
 * and validates the stored state, and, for writes, saves it back through a temporary sibling file
 * and StoreFileCommit.Replace. Capture records first-seen names and runs, Confirm turns a matching
 * saved run into awards once a receipt arrives, and ReadLines returns lines only for awards whose
 * earn time still matches the snapshot.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Achievements;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

internal sealed class ContractRecordStore
{
    /// <summary>
    /// Unknown members are rejected, names are case-sensitive and depth is capped at 16, so a file
    /// with extra or misspelled fields fails to load instead of dropping data.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false, MaxDepth = 16 };
    private readonly string _directory;

    public ContractRecordStore(string root) => _directory = Path.Combine(Path.GetFullPath(root), "achievements-contract-records-v1");

    internal Lease Open(BridgeAccountContext owner)
    {
        // Each owner part must be at most 2048 characters with no control characters; failing
        // input throws InvalidDataException, which IsStorageError counts as a storage error.
        if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(s => s.Length > 2048 || s.Any(char.IsControl))) throw new InvalidDataException();
        // The directory and every existing ancestor is checked for reparse points before it is
        // created.
        CheckTree(_directory);
        Directory.CreateDirectory(_directory);
        // The parts are hashed as a JSON array, so ("ab","c") and ("a","bc") give different file
        // names.
        var hash = Hash(JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject }));
        var path = Path.Combine(_directory, hash + ".json");
        CheckTree(path + ".lock");
        // FileShare.None makes a second Open for the same owner fail with IOException until this
        // lease is disposed, so reads and writes per owner are serialized.
        return new(path, hash, new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }

    internal void Capture(BridgeAccountContext owner, string mission, string? name, ContractAchievementRecord? run, Func<bool> current)
    {
        using var lease = Open(owner);
        var state = lease.Read();
        var display = ContractAchievementRecord.CleanName(name);
        // TryAdd keeps the first name seen for a mission and ignores later ones.
        if (display is not null) state.Names.TryAdd(mission, display);
        // Runs are also first-wins, and the stored name is used, so a name captured in an earlier
        // call still labels the run.
        if (run is not null) state.Runs.TryAdd(mission, run with { DisplayName = state.Names.GetValueOrDefault(mission) });
        while (state.Names.Count > 8192) state.Names.Remove(state.Names.Keys.First());
        while (state.Runs.Count > 8192) state.Runs.Remove(state.Runs.Keys.First());
        // Save validates again, and Validate rejects more than 8192 names or runs, which the
        // trimming loops above prevent.
        lease.Save(state, current);
    }

    internal void Confirm(BridgeAccountContext owner, ContractObservation observation, ContractAchievementReceipt receipt, Func<bool> current)
    {
        using var lease = Open(owner);
        var state = lease.Read();
        // Any difference from the stored run on these fields, or no stored run, returns without
        // writing.
        if (!state.Runs.TryGetValue(observation.MissionId, out var saved) ||
            saved.AcceptedAt != observation.AcceptedAt || saved.CompletedAt != observation.CompletedAt || saved.ArrivedAt != observation.ArrivedAt ||
            saved.Owner != observation.Owner || saved.Deaths != observation.Deaths) return;
        foreach (var id in receipt.NewlyEarned) if (saved.Lines(id) is not null) state.Awards.TryAdd(id, new(receipt.EarnedAt[id], saved));
        // For a completed full run, the swift award needs arrival-to-completion within 90 minutes.
        // An existing award is replaced only if it has the same earn time and either had no
        // arrival or took longer: existing 80 minutes, new 70 replaces it, new 85 keeps it.
        if (observation.Outcome == "completed" && observation.Contract == "InterSec_Nyx_TSG_FullStrikeOnStation" && observation.CompleteRun &&
            saved.ArrivedAt is { } arrived && saved.CompletedAt - arrived <= TimeSpan.FromMinutes(90) && receipt.EarnedAt.TryGetValue("contract-tsg-swift", out var swift) &&
            (!state.Awards.TryGetValue("contract-tsg-swift", out var existing) || existing.EarnedAt == swift && (existing.Run.ArrivedAt is not { } previous || saved.CompletedAt - arrived < existing.Run.CompletedAt - previous)))
            state.Awards["contract-tsg-swift"] = new(swift, saved);
        lease.Save(state, current);
    }

    internal Dictionary<string, ContractRecordLines> ReadLines(BridgeAccountContext owner, AchievementSnapshot snapshot)
    {
        using var lease = Open(owner);
        // Awards missing from the snapshot or with a different earn time are left out, as are
        // awards whose run gives no lines; nothing is saved.
        return lease.Read().Awards.Where(p => snapshot.EarnedAt.GetValueOrDefault(p.Key) == p.Value.EarnedAt)
            .Select(p => (p.Key, Lines: p.Value.Run.Lines(p.Key))).Where(p => p.Lines is not null).ToDictionary(p => p.Key, p => p.Lines!);
    }

    internal static bool IsStorageError(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException;
    private static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Version, owner hash and state are hashed together, so a file copied under another owner's
    /// name fails the check in Read.
    /// </summary>
    private static string Integrity(string owner, State state) => Hash(JsonSerializer.SerializeToUtf8Bytes(new { version = 1, owner, state }, Json));

    private static void CheckTree(string path)
    {
        // Walks from the path up to the root; missing entries are skipped, any existing reparse
        // point throws IOException.
        for (var current = path; current is not null; current = Path.GetDirectoryName(current))
            try { if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked contract record path."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    internal sealed record State(Dictionary<string, string> Names, Dictionary<string, ContractAchievementRecord> Runs, Dictionary<string, Award> Awards)
    {
        internal static State Empty => new([], [], []);
        internal void Validate()
        {
            // Awards are capped at 5 with keys accepted by ContractAchievementPolicy.IsAward;
            // stored names must already be clean; earn times must be after the Unix epoch with a
            // zero offset.
            if (Names is null || Runs is null || Awards is null || Names.Count > 8192 || Runs.Count > 8192 || Awards.Count > 5 ||
                Names.Any(p => !Mission(p.Key) || p.Value is null || ContractAchievementRecord.CleanName(p.Value) != p.Value) ||
                Runs.Any(p => !Mission(p.Key) || p.Value is null) ||
                Awards.Any(p => !ContractAchievementPolicy.IsAward(p.Key) || p.Value is null || p.Value.Run is null || p.Value.EarnedAt <= DateTimeOffset.UnixEpoch || p.Value.EarnedAt.Offset != TimeSpan.Zero)) throw new InvalidDataException("Invalid contract records.");
            foreach (var run in Runs.Values.Concat(Awards.Values.Select(a => a.Run))) run.Validate();
        }
        /// <summary>
        /// Only non-empty GUIDs in hyphenated "D" form pass.
        /// </summary>
        private static bool Mission(string id) => Guid.TryParseExact(id, "D", out var parsed) && parsed != Guid.Empty;
    }

    internal sealed record Award(DateTimeOffset EarnedAt, ContractAchievementRecord Run);
    private sealed record Saved(int SchemaVersion, string Owner, State State, string Integrity);

    internal sealed class Lease(string path, string owner, FileStream gate) : IDisposable
    {
        internal State Read()
        {
            CheckTree(path);
            if (!File.Exists(path)) return State.Empty;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over 8 MiB are rejected before buffering.
            if (stream.Length is <= 0 or > 8_388_608) throw new InvalidDataException();
            var raw = new byte[(int)stream.Length]; stream.ReadExactly(raw);
            using var document = JsonDocument.Parse(raw);
            Profiles.LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var saved = JsonSerializer.Deserialize<Saved>(raw, Json);
            // The owner compared here is the hash given by Open.
            if (saved is null || saved.SchemaVersion != 1 || saved.Owner != owner || saved.State is null || saved.Integrity != Integrity(owner, saved.State)) throw new InvalidDataException("Invalid contract record integrity.");
            saved.State.Validate();
            return saved.State;
        }

        internal void Save(State state, Func<bool> current)
        {
            state.Validate();
            // Reading first makes Save fail on an invalid file on disk instead of overwriting it.
            Read();
            // current is checked before writing and again before commit; false cancels.
            if (!current()) throw new OperationCanceledException();
            var sibling = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var raw = JsonSerializer.SerializeToUtf8Bytes(new Saved(1, owner, state, Integrity(owner, state)), Json);
                if (raw.Length > 8_388_608) throw new InvalidDataException("Contract record limit.");
                // WriteThrough and Flush(true) push the bytes to disk before the replace.
                using (var stream = new FileStream(sibling, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(raw); stream.Flush(true); }
                CheckTree(path);
                if (!current() || !StoreFileCommit.Replace(sibling, path, current, "Contract record commit timed out.")) throw new OperationCanceledException();
            }
            finally { if (File.Exists(sibling)) File.Delete(sibling); }
        }

        /// <summary>
        /// Disposing releases the owner's lock file.
        /// </summary>
        public void Dispose() => gate.Dispose();
    }
}
