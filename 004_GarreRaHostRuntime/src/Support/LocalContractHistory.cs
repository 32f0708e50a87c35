/*
 * Turns contract evidence (acceptance, objective completion, contract end) into titled per-account
 * timeline entries and writes them to disk through one background worker. Observe works under
 * _sync: it remembers accepted titles and objective texts, builds an entry, and enqueues it in a
 * bounded queue along with the current clear revision and liveness check. DrainAsync groups the
 * queued entries by owner and hands each group to PersistAsync. PersistAsync holds _persistGate,
 * re-checks each entry's admission, merges it with the stored entries and saves, retrying on
 * storage errors. ClearAsync takes the same gate, erases one account's store and bumps the
 * revision so that older pending entries are rejected.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreRa.HostRuntime.Achievements;
using GarreRa.Core.Events;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Support;

/// <summary>Durable same-account contract timeline; only evidence admitted for publication reaches disk.</summary>
public sealed class LocalContractHistory : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Maximum number of queued entries; once it is reached, each new entry evicts the oldest one.
    /// </summary>
    private const int Capacity = 256;
    private readonly string _root;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _sync = new();
    /// <summary>
    /// Serializes PersistAsync and ClearAsync, so a clear can never interleave with a
    /// read-merge-save of the same store.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    /// <summary>
    /// Title and region parsed from acceptance text, keyed by owner and mission, so later objective
    /// and end entries can name the contract.
    /// </summary>
    private readonly Dictionary<(BridgeAccountContext Owner, string MissionId), (string Title, string Region)> _names = new();
    private readonly Dictionary<(BridgeAccountContext Owner, string MissionId, string ObjectiveId), string> _objectiveTexts = new();
    /// <summary>
    /// Entry ids already saved, used to skip repeats; capped at 20000 by removing the first
    /// enumerated key.
    /// </summary>
    private readonly HashSet<(BridgeAccountContext Owner, string Id)> _seen = new();
    private readonly Queue<Pending> _pending = new();
    private Task? _worker;
    private bool _stopping;
    private bool _overflowReported;
    /// <summary>
    /// Incremented by each successful clear; pending entries carry the value seen when enqueued and
    /// are dropped if it has changed since.
    /// </summary>
    private long _clearRevision;
    /// <summary>
    /// Delay awaited between persist attempts; it can be replaced.
    /// </summary>
    internal Func<TimeSpan, Task> RetryDelay { get; set; } = Task.Delay;
    internal int OverflowDiagnostics { get; private set; }
    internal int RetryCount { get; private set; }
    internal int BackgroundFaultDiagnostics { get; private set; }
    internal Action? BeforeObserve { get; set; }
    internal int PendingCount { get { lock (_sync) return _pending.Count; } }
    public long ClearRevision { get { lock (_sync) return _clearRevision; } }
    public string? LastWriteError { get; private set; }
    public LocalContractHistory(string dataRoot, Func<DateTimeOffset>? now = null) { _root = Path.GetFullPath(dataRoot); _now = now ?? (static () => DateTimeOffset.UtcNow); }
    public string? DirectoryFor(BridgeAccountContext owner)
    {
        // A null owner yields null; an incomplete owner, or any part longer than 2048 characters
        // or containing control characters, throws InvalidDataException.
        if (owner is null) return null; if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }.Any(s => s.Length > 2048 || s.Any(char.IsControl))) throw new InvalidDataException();
        // Hashing the JSON array rather than a concatenation keeps part boundaries distinct, so
        // ["ab","c"] and ["a","bc"] map to different folders.
        string name = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { owner.Environment, owner.Authority, owner.Subject }))); return Path.Combine(_root, "local-contract-history-v1", name);
    }

    /// <summary>
    /// Returns without effect when there is no contract data or timestamp, or when current() is
    /// already false; current is also kept with the entry and checked again before saving.
    /// </summary>
    internal void Observe(BridgeAccountContext owner, FleetEvent evidence, ContractAchievementStore.Run run, Func<bool> current, bool live = true, long? expectedRevision = null)
    {
        var data = evidence.Contract; if (data is null || !evidence.Timestamp.HasValue || !current()) return;
        BeforeObserve?.Invoke();
        const int maxObjectiveTexts = 4096;
        lock (_sync)
        {
            // Never enqueue evidence when its lifecycle has already stopped.
            if (_stopping) return;
            var mission = (owner, data.MissionId);
            // Names are recorded before the revision check, so a title is still learned when the
            // acceptance entry itself is rejected as stale.
            if (evidence.Type == FleetEventType.ContractAccepted)
            {
                _names[mission] = Acceptance(data.Text);
                // Bounded by evicting the first key in enumeration order; compacting after the
                // removal keeps the next new name from reusing the freed first slot.
                if (_names.Count > 8192) { _names.Remove(_names.Keys.First()); Compact(_names); }
            }
            // A live observation made against a revision that a clear has since replaced is
            // dropped here, after the name update.
            if (live && expectedRevision.HasValue && expectedRevision.Value != _clearRevision) return;
            // A null objective id maps to the empty string so the tuple key is always usable.
            var textKey = (owner, data.MissionId, data.ObjectiveId ?? "");
            if (evidence.Type == FleetEventType.ContractObjective && data.ObjectiveId is not null)
            {
                var text = Clean(data.Text, 500);
                if (text is not null && text.Length > 0)
                {
                    var removed = _objectiveTexts.Remove(textKey);
                    // When 4096 texts are held, the first enumerated key is evicted before the new
                    // one is added.
                    if (_objectiveTexts.Count >= maxObjectiveTexts) removed |= _objectiveTexts.Remove(_objectiveTexts.Keys.First());
                    // Rebuilding after a removal drops freed slots, so the key below is appended
                    // last in enumeration order instead of reusing the slot just freed.
                    if (removed) Compact(_objectiveTexts);
                    _objectiveTexts[textKey] = text;
                }
            }
            // The placeholder title marks the name as unknown; KnownName false later lets
            // PersistAsync borrow the title from an acceptance entry already on disk.
            var known = _names.TryGetValue(mission, out var remembered); if (!known) remembered = ("未知合约", "");
            // Derived the same way as the acceptance entry's own id, so PersistAsync can find that
            // entry by it.
            var acceptedId = Id(data.MissionId, "accepted");
            (string Title, string Detail, string Id, FleetEventType Type) entry;
            switch (evidence.Type)
            {
                case FleetEventType.ContractAccepted:
                    entry = ("接受合约：" + remembered.Title, remembered.Region, acceptedId, evidence.Type); break;
                // Only COMPLETED objectives produce an entry; every other objective state falls to
                // default and returns.
                case FleetEventType.ContractObjective when data.State == "COMPLETED":
                    var objective = run.Objectives?.FirstOrDefault(g => g.Id == data.ObjectiveId);
                    var completed = Clean(data.Text, 500);
                    // An empty completion text falls back to the last text remembered for this
                    // objective; if that is also empty, nothing is recorded.
                    if (completed.Length == 0) completed = _objectiveTexts.GetValueOrDefault(textKey) ?? "";
                    if (completed.Length == 0) return;
                    // Travel is not a separate durable milestone. It describes
                    // the completion already represented by this objective.
                    var detail = Join(remembered.Title, objective?.Travel == true && run.ArrivedAt == objective.CompletedAt ? "已到达作战地点" : "");
                    // The id hashes the uppercased text, so completions of the same text that
                    // differ only in case collapse to one entry.
                    entry = ("阶段目标完成：" + completed, detail, Id(data.MissionId, "objective|" + completed.ToUpperInvariant()), evidence.Type); break;
                case FleetEventType.ContractEnded:
                    var end = data.State switch { "COMPLETED" => "合约完成：", "FAILED" => "合约失败：", "WITHDRAWN" or "ABANDONED" => "放弃合约：", _ => null };
                    // The duration is whole minutes: accepted 10:00 and ended 12:35 gives 155,
                    // shown as 2 hours 35 minutes; it is skipped when acceptance is later than the
                    // end timestamp.
                    if (end is null) return; var endDetail = data.State == "COMPLETED" ? remembered.Region : ""; if (data.State == "COMPLETED" && run.AcceptedAt is { } accepted && accepted <= evidence.Timestamp.Value) { var elapsed = (long)(evidence.Timestamp.Value - accepted).TotalMinutes; endDetail = Join(endDetail, $"接单到完成 {elapsed / 60} 小时 {elapsed % 60} 分"); }
                    entry = (end + remembered.Title, endDetail, Id(data.MissionId, "ended"), evidence.Type); break;
                default: return;
            }
            // Only saved ids are checked here; duplicates still waiting in the queue are removed
            // by DistinctBy in PersistAsync.
            if (_seen.Contains((owner, entry.Id))) return;
            var local = new LocalEventEntry(entry.Id, evidence.Timestamp.Value, "contract", entry.Type.ToString(), Clean(entry.Title, 180), Clean(entry.Detail, 500));
            if (_pending.Count == Capacity)
            {
                _pending.Dequeue();
                // The warning is raised once per worker run; the flag resets when the worker finds
                // the queue empty.
                if (!_overflowReported) { _overflowReported = true; OverflowDiagnostics++; LastWriteError = "合约日志待写队列已满，已丢弃最早的待写记录。"; Trace.TraceWarning("Local contract history queue overflow; oldest pending entry dropped."); }
            }
            _pending.Enqueue(new(owner, local, acceptedId, known, _clearRevision, current));
            // A worker starts only if none is running; because the worker clears _worker under
            // this same lock, an entry enqueued after it exits starts a new one.
            _worker ??= Task.Run(DrainAsync);
        }
    }
    /// <summary>
    /// Returns the worker running at call time; that task finishes only after it has found the
    /// queue empty.
    /// </summary>
    public Task FlushAsync() { lock (_sync) return _worker ?? Task.CompletedTask; }
    private async Task DrainAsync()
    {
        while (true)
        {
            Pending[] drained;
            lock (_sync)
            {
                // Exiting under the lock means no entry can be enqueued between the empty check
                // and _worker being cleared.
                if (_pending.Count == 0) { _worker = null; _overflowReported = false; return; }
                drained = _pending.ToArray(); _pending.Clear();
            }
            try
            {
                // Each owner is persisted separately because each owner has its own store
                // directory; an exception ends processing of this drained set.
                foreach (var group in drained.GroupBy(static p => p.Owner)) await PersistAsync(group.ToArray()).ConfigureAwait(false);
            }
            catch (Exception)
            {
                lock (_sync)
                {
                    BackgroundFaultDiagnostics++;
                    LastWriteError = "合约日志本批记录未能保存，后续记录会继续保存。";
                }
                Trace.TraceWarning("Local contract history background batch failed and was discarded.");
            }
        }
    }
    private bool Admitted(Pending p) { if (!p.Current()) return false; lock (_sync) return p.Revision == _clearRevision && !_seen.Contains((p.Owner, p.Entry.Id)); }
    private bool IsCurrentRevision(Pending p) => p.Revision == ClearRevision;
    private async Task PersistAsync(Pending[] batch)
    {
        // Up to six attempts; failures after attempts 0 to 4 wait 100, 200, 400, 800 and 1600 ms.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            await _persistGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Admission is re-checked under the gate so that a clear completed after
                // enqueueing is honored; DistinctBy keeps the first entry for each id.
                var active = batch.Where(Admitted).DistinctBy(static p => p.Entry.Id).ToArray();
                if (active.Length == 0) return;
                bool StillAdmitted() => active.All(static p => p.Current()) && active.All(IsCurrentRevision);
                using var store = new LocalContractHistoryStore(DirectoryFor(active[0].Owner)!, _now);
                var snapshot = store.Read(); var list = snapshot.Entries.ToList();
                foreach (var item in active)
                {
                    if (!list.Any(e => e.Id == item.Entry.Id))
                    {
                        var entry = item.Entry;
                        // Unknown-name entries take their title from the stored acceptance entry:
                        // end entries replace the placeholder in the title, and completed
                        // contracts also prepend the stored region; objective entries carry the
                        // name only in their detail.
                        if (!item.KnownName && list.FirstOrDefault(e => e.Id == item.AcceptedId && e.Title.StartsWith("接受合约：", StringComparison.Ordinal)) is { } accepted)
                        {
                            var title = accepted.Title["接受合约：".Length..];
                            if (entry.EventType != nameof(FleetEventType.ContractObjective))
                            {
                                entry = entry with
                                {
                                    Title = Clean(entry.Title.Replace("未知合约", title), 180),
                                    Detail = entry.Title.StartsWith("合约完成：", StringComparison.Ordinal) ? Clean(Join(accepted.Detail, entry.Detail), 500) : entry.Detail
                                };
                            }
                            else entry = entry with { Detail = Clean(entry.Detail.Replace("未知合约", title), 500) };
                        }
                        list.Add(entry);
                    }
                }
                // Liveness and revision are checked again after the merge and passed on to Save,
                // so that a state change while merging prevents the write.
                if (!StillAdmitted()) return;
                store.Save(list, snapshot, StillAdmitted);
                lock (_sync)
                {
                    // Saved ids are recorded so that later Observe and Admitted calls skip them.
                    foreach (var item in active) _seen.Add((item.Owner, item.Entry.Id));
                    while (_seen.Count > 20000) _seen.Remove(_seen.First());
                    LastWriteError = null;
                }
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception error) when (ContractRecordStore.IsStorageError(error))
            {
                LastWriteError = "合约日志未能保存，请稍后重试。";
                // After the last attempt the error message stays set and the batch is abandoned.
                if (attempt == 5) return;
                RetryCount++;
            }
            finally { _persistGate.Release(); }
            await RetryDelay(TimeSpan.FromMilliseconds(100 * (1 << attempt))).ConfigureAwait(false);
        }
    }

    /// <summary>Erase every local contract record for one resolved account.</summary>
    public async Task<LocalJournalClearResult> ClearAsync(BridgeAccountContext? owner, Func<bool> current, CancellationToken cancellation)
    {
        // Without an owner: Cancelled if the token is cancelled, otherwise Failed if still
        // current, otherwise Faulted.
        if (owner is null) return cancellation.IsCancellationRequested ? LocalJournalClearResult.Cancelled : current() ? LocalJournalClearResult.Failed : LocalJournalClearResult.Faulted;
        bool acquired = false;
        try
        {
            // acquired ensures the gate is released only if the wait succeeded, not when
            // cancellation interrupted it.
            await _persistGate.WaitAsync(cancellation).ConfigureAwait(false); acquired = true;
            await Task.Run(() =>
            {
                // A lost liveness check is reported as cancellation, so it yields Cancelled rather
                // than Failed.
                ThrowIfCleanupStopped();
                using var store = new LocalContractHistoryStore(DirectoryFor(owner)!, _now);
                store.Clear(ThrowIfCleanupStopped);
                // The revision is bumped only after the store is cleared; the owner's remembered
                // objective texts are dropped while _names and _seen are left as they are.
                lock (_sync) { _clearRevision++; foreach (var key in _objectiveTexts.Keys.Where(k => k.Owner == owner).ToArray()) _objectiveTexts.Remove(key); }
            }, cancellation).ConfigureAwait(false);
            return LocalJournalClearResult.Cleared;
        }
        catch (OperationCanceledException) { return LocalJournalClearResult.Cancelled; }
        catch (Exception error) when (ContractRecordStore.IsStorageError(error)) { return LocalJournalClearResult.Failed; }
        finally { if (acquired) _persistGate.Release(); }
        void ThrowIfCleanupStopped() { cancellation.ThrowIfCancellationRequested(); if (!current()) throw new OperationCanceledException(); }
    }
    /// <summary>
    /// Sets _stopping so that Observe enqueues nothing further, then waits for the worker running
    /// at that moment.
    /// </summary>
    public async ValueTask DisposeAsync() { Task drain; lock (_sync) { _stopping = true; drain = _worker ?? Task.CompletedTask; } await drain.ConfigureAwait(false); }
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    private sealed record Pending(BridgeAccountContext Owner, LocalEventEntry Entry, string AcceptedId, bool KnownName, long Revision, Func<bool> Current);
    /// <summary>
    /// Parses acceptance text: "Escort [North] &lt;notes&gt;" gives title "Escort" and region
    /// "North"; "[North] Escort" also gives title "Escort"; a blank title becomes the placeholder.
    /// </summary>
    private static (string Title, string Region) Acceptance(string text)
    {
        var clean = Clean(text, 500);
        int detail = clean.IndexOf('<'); if (detail >= 0) clean = clean[..detail].TrimEnd();
        int opening = clean.IndexOf('['), closing = opening < 0 ? -1 : clean.IndexOf(']', opening + 1);
        string region = opening >= 0 && closing > opening ? clean[(opening + 1)..closing].Trim() : "";
        string title = opening >= 0 && closing > opening ? (opening == 0 ? clean[(closing + 1)..] : clean[..opening]).Trim() : clean;
        title = title.TrimEnd(' ', ':', '：');
        return (string.IsNullOrWhiteSpace(title) ? "未知合约" : title, region);
    }
    /// <summary>
    /// Rebuilds the dictionary from its current pairs so that freed slots are discarded.
    /// </summary>
    internal static void Compact<TKey, TValue>(Dictionary<TKey, TValue> map) where TKey : notnull
    {
        var kept = map.ToArray();
        map.Clear();
        foreach (var pair in kept) map.Add(pair.Key, pair.Value);
    }
    /// <summary>
    /// Normalizes the text to the limit, then strips trailing spaces and both ASCII and full-width
    /// colons.
    /// </summary>
    private static string Clean(string text, int limit) => LocalGameEventJournal.NormalizeText(text, limit, "").TrimEnd(' ', ':', '：');
    /// <summary>
    /// Joins the non-empty parts with " · ", so one empty side leaves no stray separator.
    /// </summary>
    private static string Join(string first, string second) { var list = new List<string>(); if (first.Length > 0) list.Add(first); if (second.Length > 0) list.Add(second); return string.Join(" · ", list); }
    /// <summary>
    /// The entry id is the hex SHA-256 of mission and kind, so the same milestone always gets the
    /// same id.
    /// </summary>
    private static string Id(string mission, string kind) => "contract-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mission + "|" + kind)));
}
