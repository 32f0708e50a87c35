/*
 * Turns achievement unlocks into celebrations for a sink, and accepts each one only while the
 * owner callback still reports a complete account at the same generation. Every entry point goes
 * through Deliver. Under one lock, Deliver validates the unlock, deduplicates it by award key and
 * by receipt, and attaches receipt-store callbacks. It then submits the celebration to the sink,
 * or buffers it until Configure supplies a sink. Invalidate and Dispose wipe the dedup sets and
 * the pending buffer, and after Dispose later calls do nothing. A separate shared class broadcasts
 * on/off activity changes.
 */
using System.Linq;
using GarreRa.Core.Achievements;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

internal sealed class AchievementCelebrationDelivery(Func<(BridgeAccountContext? Account, long Generation)> owner, string? receiptRoot = null)
    : IDisposable
{
    private readonly FenlariaAchievementUnlockStore? _receiptStore = receiptRoot is null ? null : new(receiptRoot);
    private readonly object _gate = new();
    /// <summary>
    /// Award keys already delivered. Summaries are not recorded here, so they are deduplicated only
    /// through _queued.
    /// </summary>
    private readonly HashSet<(long Generation, string Id, int Rank, DateTimeOffset At)> _receipts = [];
    /// <summary>
    /// Receipts already delivered per generation, so the same receipt is not celebrated twice in a
    /// generation until the sets are cleared.
    /// </summary>
    private readonly HashSet<(long Generation, string Receipt)> _queued = [];
    private IAchievementCelebrationSink? _sink;
    /// <summary>
    /// Receipt-less celebrations waiting for a sink; a celebration with a receipt throws instead of
    /// waiting here.
    /// </summary>
    private readonly List<AchievementCelebration> _pending = [];
    private volatile bool _disposed;

    internal void Configure(IAchievementCelebrationSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            if (_disposed)
                return;
            _sink = sink;
            // Items whose owner changed while buffered are dropped rather than submitted.
            foreach (var pending in _pending.Where(p => p.IsCurrent()))
                _sink.Submit(pending);
            _pending.Clear();
        }
    }

    internal void FirstEntryEarned(long generation, DateTimeOffset at, (string? Tier, int? Basis) rarity = default) =>
        SeriesEarned(generation, "first-entry", 0, at, rarity: rarity);

    internal void FenlariaEarned(
        long generation,
        string id,
        DateTimeOffset at,
        string? name,
        string? image,
        string? receipt = null,
        string? rarity = null) => Deliver(generation, id, 0, at, name, image, receipt, rarity: (rarity, null));

    /// <summary>
    /// Drops receipts already queued in this generation, then delivers the rest as one summary
    /// whose receipt string joins them with '|'. For example, ["a","b","a"] becomes "a|b" with a
    /// count of 2. Deliver checks _queued again under its own lock, because this filter runs in a
    /// separate lock.
    /// </summary>
    internal void FenlariaSummary(long generation, IReadOnlyList<string> receipts, DateTimeOffset at)
    {
        string[] fresh;
        lock (_gate)
            fresh = receipts.Distinct(StringComparer.Ordinal)
                .Where(r => !_queued.Contains((generation, r)))
                .ToArray();
        if (fresh.Length != 0)
            Deliver(generation, "fenlaria-summary", 0, at, null, null, string.Join('|', fresh), null, fresh);
    }

    internal void SeriesEarned(long generation, string id, int rank, DateTimeOffset at, ContractRecordLines? record = null, (string? Tier, int? Basis) rarity = default) =>
        Deliver(generation, id, rank, at, null, null, null, record, null, rarity);

    private void Deliver(
        long generation,
        string id,
        int rank,
        DateTimeOffset at,
        string? name = null,
        string? image = null,
        string? receipt = null,
        ContractRecordLines? record = null,
        IReadOnlyList<string>? summary = null,
        (string? Tier, int? Basis) rarity = default)
    {
        lock (_gate)
        {
            var captured = owner();
            // Requires that the object is not disposed, the account is complete, the caller's
            // generation is still the owner's, the timestamp is UTC (offset zero), and a probe
            // celebration with a constant-true currency check reports CanPresent.
            var current = !_disposed && captured.Account is { IsComplete: true } &&
                          captured.Generation == generation && at.Offset == TimeSpan.Zero && new AchievementCelebration(
                              id,
                              at,
                              generation,
                              () => true,
                              rank,
                              name,
                              image) { SummaryCount = summary?.Count ?? 0 }.CanPresent;
            // Fixed awards (valid Fenlaria ids, the summary, first-entry, and journey and contract
            // awards) must carry rank 0. Every other id is a ranked series with rank 1 to 5. A
            // repeated award key returns silently.
            if (!current ||
                !(FenlariaAchievementPresentation.ValidId(id) || id == "fenlaria-summary" || id == "first-entry" ||
                  JourneyAchievementPolicy.IsAward(id) || ContractAchievementPolicy.IsAward(id)
                    ? rank == 0
                    : rank is >= 1 and <= 5) ||
                _receipts.Contains((generation, id, rank, at)))
                return;
            var receipts = summary ?? (receipt is null ? [] : [receipt]);
            // A single already-seen receipt rejects the whole delivery, including a summary.
            if (receipts.Any(r => _queued.Contains((generation, r))))
                return;
            var celebration = new AchievementCelebration(
                    id,
                    at,
                    generation,
                    () =>
                    {
                        // IsCurrent turns false once the object is disposed, or once the owner
                        // reports a different account or generation than at delivery.
                        if (_disposed)
                            return false;
                        var next = owner();
                        return next.Account == captured.Account && next.Generation == captured.Generation;
                    },
                    rank,
                    name,
                    image,
                    receipt)
                {
                    ContractRecord = record,
                    SummaryCount = summary?.Count ?? 0,
                    RarityTier = rarity.Tier,
                    RarityBasisPoints = rarity.Basis
                };
            // Only celebrations with a receipt get store callbacks. Acceptance asks the store
            // whether the receipts may still be shown, and presentation marks them on a
            // thread-pool task so the caller is not blocked.
            if (receipt is not null && _receiptStore is not null)
            {
                var store = _receiptStore;
                var account = captured.Account!;
                var shownReceipts = summary ?? (IReadOnlyList<string>)[receipt];
                celebration = celebration with
                {
                    Acceptance = new CelebrationReceiptAcceptance(() =>
                        Admissible(store, account, shownReceipts,
                            () => !_disposed && owner() is var o && o.Account == captured.Account &&
                            o.Generation == captured.Generation)),
                    Presented = () => Task.Run(() => Acknowledge(store, account, shownReceipts))
                };
            }
            // Without a sink, a celebration with a receipt throws rather than buffering. The dedup
            // sets are then not updated, so a retry after Configure can succeed.
            if (_sink is { } sink)
                sink.Submit(celebration);
            else if (receipt is not null)
                throw new InvalidOperationException("Celebration sink is not configured.");
            else
                _pending.Add(celebration);
            if (summary is null)
                _receipts.Add((generation, id, rank, at));
            foreach (var queued in summary ?? (IReadOnlyList<string>)(receipt is null ? [] : [receipt]))
                _queued.Add((generation, queued));
        }
    }

    private static bool Admissible(
        FenlariaAchievementUnlockStore store,
        BridgeAccountContext account,
        IReadOnlyList<string> receipts,
        Func<bool> current)
    {
        try
        {
            return store.CanAdmit(account, receipts, current);
        }
        catch (IOException ex) when (FenlariaAchievementUnlockStore.IsSharingViolation(ex))
        {
            // A sharing violation on the store file counts as admissible, so a locked file does
            // not suppress the celebration.
            return true;
        }
    }

    private static void Acknowledge(
        FenlariaAchievementUnlockStore store,
        BridgeAccountContext account,
        IReadOnlyList<string> receipts)
    {
        // Retries I/O failures up to 40 times, 50 ms apart, which is about 2 seconds. Access, data
        // or JSON errors end the attempt silently, and after the last retry the receipts stay
        // unmarked.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                store.MarkPresented(account, receipts, () => true);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or
                                       InvalidDataException or
                                       System.Text.Json.JsonException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Clears all pending items, dedup keys and the sink's queue for every generation, not just the
    /// one passed in.
    /// </summary>
    internal void Invalidate(long generation)
    {
        lock (_gate)
        {
            _pending.Clear();
            _receipts.Clear();
            _queued.Clear();
            _sink?.Clear();
        }
    }

    /// <summary>
    /// Repeated calls do nothing. After the first call, Deliver and Configure do nothing and
    /// IsCurrent closures report false.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _pending.Clear();
            _receipts.Clear();
            _queued.Clear();
            _sink?.Clear();
            _sink = null;
        }
    }
}

/// <summary>
/// Process-wide on/off flag whose Changed event fires only on real transitions.
/// </summary>
public sealed class AchievementCelebrationActivity
{
    private int _active;
    public static AchievementCelebrationActivity Shared { get; } = new();
    public bool IsActive => Volatile.Read(ref _active) != 0;
    public event Action<bool>? Changed;

    public void Report(bool active)
    {
        // Exchange returns the old value, so reporting the same state twice raises no event.
        if (Interlocked.Exchange(ref _active, active ? 1 : 0) == (active ? 1 : 0))
            return;
        var changed = Changed;
        if (changed is null)
            return;
        foreach (Action<bool> handler in changed.GetInvocationList())
        {
            // Each handler runs on its own. An exception in one is swallowed so the rest still
            // run.
            try { handler(active); } catch { }
        }
    }
}
