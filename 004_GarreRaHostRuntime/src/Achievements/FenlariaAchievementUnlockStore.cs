/*
 * Keeps a per-account JSON record of achievement unlocks that have been confirmed and of unlock
 * cards still waiting to be shown, guarded by an exclusive lock file. Open turns the account into
 * a hashed file name and returns a Lease holding the lock, and every Read and Save runs under that
 * lease. ConfirmOffline merges a catalog's unlocked items into the record and queues the newly
 * seen ones as cards. MarkPresented moves shown receipts from pending to accepted, and CanAdmit
 * asks whether a receipt is still unshown.
 */
namespace GarreRa.HostRuntime.Achievements;

using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

internal sealed class FenlariaAchievementUnlockStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _directory;
    internal const int MaximumPending = 4096;
    public FenlariaAchievementUnlockStore(string root) =>
        _directory = Path.Combine(Path.GetFullPath(root), "fenlaria-achievement-unlocks-v1");
    internal sealed record PendingUnlock(string Receipt, FenlariaAchievementItem Item);
    internal sealed record State(int SchemaVersion, string OwnerHash, DateOnly[] TriggerDates,
        string[] Confirmed, PendingUnlock[]? Pending = null, string[]? Accepted = null,
        bool? Baseline = null);

    /// <summary>
    /// A state counts as having a baseline if Baseline was saved true or if any id is already
    /// confirmed.
    /// </summary>
    internal static bool HasBaseline(State state) =>
        (state.Baseline ?? false) || state.Confirmed.Length != 0;
    /// <summary>
    /// Null Pending or Accepted lists are treated as empty, and receipts are compared ordinally.
    /// </summary>
    internal static PendingUnlock[] Unshown(State state) => (state.Pending ?? [])
        .Where(p => !(state.Accepted ?? []).Contains(p.Receipt, StringComparer.Ordinal)).ToArray();
    internal bool CanAdmit(BridgeAccountContext owner, IReadOnlyCollection<string> receipts, Func<bool> current)
    {
        // Throws when no longer current. With 4 attempts, Open gives up after five tries and about
        // 100 ms of sleeps.
        if (!current()) throw new OperationCanceledException();
        using var l = Open(owner, 4);
        return Unshown(l.Read()).Any(p => receipts.Contains(p.Receipt, StringComparer.Ordinal));
    }
    internal static bool IsSharingViolation(IOException error) => error.HResult == unchecked((int)0x80070020);

    /// <summary>
    /// The card drops description, condition, image and progress values, and stamps the unlock time
    /// with now when the item has none.
    /// </summary>
    internal static FenlariaAchievementItem ForCard(FenlariaAchievementItem item, DateTimeOffset now) => item with
    {
        Description = null,
        Condition = null,
        ImageUrl = null,
        CurrentValue = null,
        TargetValue = null,
        UnlockedAtUtc = item.UnlockedAtUtc ?? now,
    };
    internal void MarkPresented(BridgeAccountContext owner, IReadOnlyCollection<string> receipts, Func<bool> current)
    {
        using var l = Open(owner, 40);
        var state = l.Read();
        // Receipts that are not pending are ignored; if none match, nothing is written.
        var shown = (state.Pending ?? []).Where(p => receipts.Contains(p.Receipt, StringComparer.Ordinal))
            .Select(p => p.Receipt).ToArray();
        if (shown.Length == 0) return;
        l.Save(state with
        {
            Pending = (state.Pending ?? []).Where(p => !shown.Contains(p.Receipt, StringComparer.Ordinal)).ToArray(),
            Accepted = (state.Accepted ?? []).Concat(shown).Distinct(StringComparer.Ordinal).ToArray(),
        }, current);
    }
    internal void ConfirmOffline(BridgeAccountContext owner, FenlariaAchievementCatalog catalog, Func<bool> current)
    {
        // The catalog is validated first. Unlike CanAdmit, a stale call returns quietly here.
        catalog.Validate();
        if (!current()) return;
        using var l = Open(owner, 40);
        var state = l.Read();
        var hadBaseline = HasBaseline(state);
        var known = state.Confirmed.ToHashSet(StringComparer.Ordinal);
        // known.Add is false for ids already confirmed and for repeats, so only first-time unlocks
        // remain, in DisplayOrder. Example: Confirmed {a} and unlocked a, b gives [b] with receipt
        // hash + ":b".
        var newItems = catalog.Items.Where(i => i.Unlocked)
            .OrderBy(i => i.DisplayOrder).Where(i => known.Add(i.Id)).ToArray();
        var pending = (state.Pending ?? []).ToList();
        // Without a baseline, existing unlocks are recorded silently instead of being queued as
        // cards.
        if (hadBaseline)
            pending.AddRange(newItems.Select(i =>
                new PendingUnlock(state.OwnerHash + ":" + i.Id, ForCard(i, DateTimeOffset.UtcNow))));
        // Baseline is set even when nothing is new, so unlocks on later runs are queued.
        l.Save(state with { Confirmed = known.Order(StringComparer.Ordinal).ToArray(),
            Pending = pending.ToArray(), Baseline = true }, current);
    }
    internal FenlariaAchievementUnlockStore.Lease Open(BridgeAccountContext owner, int attempts = 40)
    {
        if (!owner.IsComplete) throw new InvalidDataException();
        // The hex SHA-256 of the three fields names the file and prefixes every receipt.
        var d = JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject });
        var hash = Convert.ToHexString(SHA256.HashData(d));
        Check(_directory, true);
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, hash + ".json");
        Check(path + ".lock", false);
        // Retries only the matching IOException, sleeping 25 ms, for up to attempts + 1 tries; any
        // other error propagates.
        for (var i = 0; ; i++)
            try { return new Lease(path, hash, new FileStream(path + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None)); }
            catch (IOException error) when (IsSharingViolation(error) && i < attempts) { Thread.Sleep(25); }
    }
    /// <summary>
    /// Returns false when the path is missing and true when it exists as the expected kind. It
    /// throws for a reparse point or a file/directory mismatch.
    /// </summary>
    private static bool Check(string path, bool directory)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory) != directory)
            throw new IOException();
        return true;
    }
    /// <summary>
    /// The lock stays held, with FileShare.None, until Dispose.
    /// </summary>
    internal sealed class Lease(string path, string hash, FileStream fileLock) : IDisposable
    {
        internal State Read()
        {
            // A missing file reads as an empty version-1 state with no baseline.
            if (!FenlariaAchievementUnlockStore.Check(path, false))
                return new State(1, hash, [], []);
            using FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // Empty files and files over 8,388,608 bytes are rejected, which also keeps the int
            // cast in range.
            if (f.Length <= 0 || f.Length > 8388608) throw new InvalidDataException();
            var bytes = new byte[(int)f.Length]; f.ReadExactly(bytes);
            // Duplicate JSON properties are rejected before deserializing.
            using (var document = JsonDocument.Parse(bytes))
                LocalPersonalProfileStore.RejectDuplicates(document.RootElement);
            var state = JsonSerializer.Deserialize<State>(bytes, Json);
            Validate(state!, hash);
            return state!;
        }
        private static void Validate(State state, string hash)
        {
            if (state is null || state.SchemaVersion != 1 || state.OwnerHash != hash
                || state.Confirmed is null || state.TriggerDates is null
                || state.TriggerDates.Distinct().Count() != state.TriggerDates.Length
                || state.Confirmed.Any(id => !FenlariaAchievementPresentation.ValidId(id))
                || state.Confirmed.Distinct(StringComparer.Ordinal).Count() != state.Confirmed.Length)
                throw new InvalidDataException();
            // Each accepted receipt must be hash:id for a confirmed id, with no repeats.
            if (state.Accepted is { } accepted && (accepted.Any(r =>
                !state.Confirmed.Any(id => r == hash + ":" + id))
                || accepted.Distinct(StringComparer.Ordinal).Count() != accepted.Length))
                throw new InvalidDataException();
            if (state.Pending is { } pending)
            {
                // Each pending card must be unlocked and confirmed, and its receipt must equal
                // hash:id; receipts must be distinct.
                if (pending.Any(p => p is null || p.Item is null || !p.Item.Unlocked
                    || !state.Confirmed.Contains(p.Item.Id) || p.Receipt != hash + ":" + p.Item.Id)
                    || pending.Select(p => p.Receipt).Distinct().Count() != pending.Length)
                    throw new InvalidDataException();
                if (pending.Length > MaximumPending) throw new InvalidDataException();
                // Each pending item is checked by wrapping it in a one-item catalog.
                foreach (var p in pending) new FenlariaAchievementCatalog(1,
                    DateTimeOffset.UtcNow, [p.Item]).Validate();
            }
        }
        internal void Save(State state, Func<bool> current)
        {
            // Re-reads the current file so that a corrupt stored state blocks the overwrite.
            Read();
            Validate(state, hash);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            if (bytes.Length > 8388608) throw new InvalidDataException();
            // The unique temporary name avoids collisions, and finally removes it if the swap did
            // not happen.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (!current()) throw new OperationCanceledException();
                using (FileStream f = new(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, MaximumPending, FileOptions.WriteThrough))
                { f.Write(bytes); f.Flush(true); }
                Check(Path.GetDirectoryName(path)!, true);
                var existing = Check(path, false);
                if (!current()) throw new OperationCanceledException();
                // An existing file is swapped with Replace; otherwise the temporary file is moved
                // into place.
                if (existing) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public void Dispose() => fileLock.Dispose();
    }
}
