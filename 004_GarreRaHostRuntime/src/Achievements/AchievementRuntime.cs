/*
 * Keeps one account's achievement collection in step with a remote service, for the account and
 * session generation that `_current` reports. City, contract and hangar observations are first
 * saved to local outbox stores. The `Update*Async` passes send them to the remote, merge each
 * receipt into the snapshot, then clear or confirm the outbox entry, with a backoff per item on
 * failure. `DispatchAsync` answers bridge read and leaderboard requests from the published
 * snapshot, which is held in `_published` and replaced with `Volatile`/`Interlocked` operations.
 * Every await is followed by a fresh owner and generation check, so work started for one account
 * is discarded once `Invalidate` runs or the account changes.
 */
using System.Buffers;
using System.Net;
using System.Text.Json;
using GarreRa.Core.Achievements;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

internal sealed partial class AchievementRuntime : IDisposable
{
    readonly SemaphoreSlim _rarityGate = new(1);
    readonly AchievementOutbox _store;
    readonly IAchievementRemote _remote;
    /// <summary>
    /// Returns the live account and session generation; results computed for any other pair are
    /// dropped rather than stored or returned.
    /// </summary>
    readonly Func<(BridgeAccountContext? Owner, long Generation)> _current;
    readonly Func<FirstEntryEvidence?> _evidence;
    readonly Action<long> _changed;
    readonly Action<long, DateTimeOffset>? _earned;
    readonly Action<BridgeAccountContext, AchievementSnapshot, Func<bool>>? _confirmed;
    /// <summary>
    /// Supplies an offline copy of the collection for an owner; the `Func&lt;bool&gt;` lets the
    /// loader stop once that owner is no longer current. `ReadPublished` falls back to it when
    /// nothing is in memory.
    /// </summary>
    readonly Func<BridgeAccountContext, Func<bool>, OfflineAchievementDisplay?>? _cached;
    readonly CityAchievementOutbox? _cityStore;
    readonly object _citySync = new();
    /// <summary>
    /// Buffered city arrivals keyed by city, guarded by `_citySync`; a later arrival for the same
    /// city replaces the earlier one until `CaptureCityPending` moves it into the outbox.
    /// </summary>
    readonly Dictionary<string, CityArrivalEvidence> _cityEvidence = new();
    /// <summary>
    /// Backoff per city. `Cleanup` is true when the failure happened after the remote step, while
    /// the outbox was being rewritten, so the send can be skipped on the next try.
    /// </summary>
    readonly Dictionary<string, CityRetry> _cityRetries = new();
    readonly ContractAchievementStore? _contractStore;
    /// <summary>
    /// Backoff per mission. `Receipt` keeps a receipt the remote already returned, so a failed
    /// local save can be retried without asking the remote again.
    /// </summary>
    readonly Dictionary<string, ContractRetry> _contractRetries = new();
    readonly ContractRecordStore? _contractRecords;
    /// <summary>
    /// UTC ticks before which the contract store is not reopened after a read error; zero means no
    /// block.
    /// </summary>
    long _contractStoreRetryAt;
    readonly HangarAchievementOutbox? _hangarStore;
    readonly Func<HangarAchievementEvidence?>? _hangarEvidence;
    /// <summary>
    /// Opened lazily on first hangar use and kept open until `Dispose`.
    /// </summary>
    HangarAchievementOutbox.Lease? _hangarLease;
    readonly Action<long, string, int, DateTimeOffset>? _seriesEarned;
    /// <summary>
    /// `Dispose` releases the leases only when this gate can be taken immediately.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1);
    readonly DeferredWorkTimer _timer;
    readonly TimeProvider _time;
    /// <summary>
    /// `Enter` returns null once `Close` has run, which turns leaderboard requests into
    /// `unavailable` after retirement.
    /// </summary>
    readonly AsyncWorkRetirement _retirement = new();
    /// <summary>
    /// Serializes leaderboard requests, so the cached consent and retry fields below are changed by
    /// one request at a time.
    /// </summary>
    readonly SemaphoreSlim _leaderboardGate = new(1);
    sealed record RarityPublication(
        BridgeAccountContext Owner, long Generation, AchievementRarity Value);
    sealed record CityRetry(int Failures, long NextAttempt, bool Cleanup);
    sealed record ContractRetry(
        int Failures, long NextAttempt, ContractAchievementReceipt? Receipt);
    RarityPublication? _rarity;
    (BridgeAccountContext? Owner, long Generation)
        _rarityOwner = (null, 0L);
    long _rarityNextAttempt;
    AchievementOutbox.Lease? _lease;
    (BridgeAccountContext? Owner, long Generation) _owner = (null, 0L);
    /// <summary>
    /// `FromCache` marks a snapshot loaded from the offline cache rather than confirmed by the
    /// remote during this session.
    /// </summary>
    sealed record Published(BridgeAccountContext Owner, long Generation, AchievementSnapshot Snapshot,
        DateTimeOffset ConfirmedAt, bool RefreshFailed = false, bool FromCache = false);
    Published? _published;
    FirstEntryEvidence? _observedEvidence;
    CancellationTokenSource? _active;
    /// <summary>
    /// Reset to zero whenever new evidence is queued or the state is invalidated.
    /// </summary>
    long _nextAttempt;
    int _failures;
    /// <summary>
    /// `volatile` because timer callbacks and dispatch calls read it from other threads.
    /// </summary>
    volatile bool _disposed;
    (BridgeAccountContext? Owner, long Generation) _leaderboardOwner
        = (null, 0L);
    LeaderboardConsent? _leaderboardConsent;
    DateTimeOffset _consentAt;
    DateTimeOffset _leaderboardRetryAt;
    /// <summary>
    /// Set after the remote answers 404; until `_leaderboardRetryAt`, requests get `supported =
    /// false` without a remote call.
    /// </summary>
    bool _leaderboardUnsupported;

    /// <summary>
    /// Passing null for an optional store or callback turns that feature off. With `startTimer`
    /// false, the timer stays stopped until `StartDeferredWork` is called.
    /// </summary>
    internal AchievementRuntime(AchievementOutbox store, IAchievementRemote remote,
        Func<(BridgeAccountContext?, long)> current, Func<FirstEntryEvidence?> evidence,
        Action<long> changed, TimeProvider? time = null, bool startTimer = true,
        Action<long, DateTimeOffset>? earned = null,
        HangarAchievementOutbox? hangarStore = null,
        Func<HangarAchievementEvidence?>? hangarEvidence = null,
        Action<long, string, int, DateTimeOffset>? seriesEarned = null,
        Action<BridgeAccountContext, AchievementSnapshot, Func<bool>>? confirmed = null,
        Func<BridgeAccountContext, Func<bool>, OfflineAchievementDisplay?>? cached = null,
        CityAchievementOutbox? cityStore = null,
        ContractAchievementStore? contractStore = null,
        ContractRecordStore? contractRecords = null)
    { _store = store; _remote = remote; _current = current; _evidence = evidence;
      _changed = changed; _earned = earned; _confirmed = confirmed; _cached = cached;
      _cityStore = cityStore; _contractStore = contractStore;
      _contractRecords = contractRecords;
      _hangarStore = hangarStore; _hangarEvidence = hangarEvidence;
      _seriesEarned = seriesEarned;
      _time = time ?? TimeProvider.System;
      _timer = new DeferredWorkTimer(_time, () => TickAsync(), TimeSpan.Zero,
          TimeSpan.FromSeconds(2)); if (startTimer) _timer.Start(); }
    /// <summary>
    /// Returns false after disposal or retirement, so no timer can be restarted on a retired
    /// runtime.
    /// </summary>
    internal bool StartDeferredWork() => !_disposed && !_retirement.IsClosed && _timer.Start();
    /// <summary>
    /// Drops the in-memory collection, rarity and observed evidence, clears the backoff, and
    /// cancels any running tick. `ObjectDisposedException` is ignored because the active token
    /// source may be disposed concurrently.
    /// </summary>
    internal void Invalidate(long generation) { Volatile.Write(ref _rarity, null);
      Volatile.Write(ref _published, null); Volatile.Write(ref _observedEvidence, null);
      Interlocked.Exchange(ref _nextAttempt, 0);
      try { Volatile.Read(ref _active)?.Cancel(); } catch (ObjectDisposedException) { } }

    /// <summary>
    /// Fire-and-forget tick; the caller does not wait for it or see its errors.
    /// </summary>
    internal void Wake() => _ = TickAsync();

    /// <summary>
    /// Returns rarity only while the caller's owner is still current and the stored value matches
    /// both account and generation; a value stored for generation 3 gives null to a caller on
    /// generation 4.
    /// </summary>
    internal AchievementRarity? ReadRarity((BridgeAccountContext? Owner, long Generation) owner)
    {
        var rarity = Volatile.Read(ref _rarity);
        return _current() != owner || rarity is null || rarity.Owner != owner.Owner
            || rarity.Generation != owner.Generation ? null : rarity.Value;
    }

    /// <summary>
    /// Uses the in-memory publication first, then the offline cache. The owner check is repeated
    /// after the cache load because that load can run while the account changes. Listed I/O,
    /// crypto, JSON and validation errors mean the cache is unusable and give null.
    /// </summary>
    Published? ReadPublished((BridgeAccountContext? Owner, long Generation) owner)
    {
        if (_disposed || owner.Owner is null || _current() != owner)
            return null;
        var p = Volatile.Read(ref _published);
        if (p is not null && p.Owner == owner.Owner && p.Generation == owner.Generation) return p;
        try {
            var cached = _cached?.Invoke(owner.Owner,
                () => !_disposed && !_retirement.IsClosed && _current() == owner);
            if (cached is null || !(!_disposed && !_retirement.IsClosed && _current() == owner))
                return null;
            cached.Collection.Validate();
            p = new Published(owner.Owner, owner.Generation, cached.Collection,
                cached.CachedAtUtc, FromCache: true);
            // Installs the cached copy only if the slot is still empty, so a remote-confirmed
            // publication written meanwhile is not overwritten; a winner that belongs to another
            // owner or generation gives null.
            var pub = Interlocked.CompareExchange(ref _published, p, null);
            return !(!_disposed && !_retirement.IsClosed && _current() == owner)
                || (pub is not null && (pub.Owner != owner.Owner || pub.Generation != owner.Generation))
                ? null : pub ?? p;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or JsonException
            or InvalidOperationException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Keeps only evidence for the current owner and generation; a newer call replaces an older
    /// one.
    /// </summary>
    internal void Observe(FirstEntryEvidence evidence)
    { if (evidence is not null && !_disposed && _current() == (evidence.Owner, evidence.Generation))
        Volatile.Write(ref _observedEvidence, evidence); }

    /// <summary>
    /// The owner is checked outside the lock for a cheap exit, then again inside, because it can
    /// change while waiting. On a storage error, entries not yet processed stay in `_cityEvidence`
    /// and are retried on the next capture.
    /// </summary>
    internal void ObserveCity(CityArrivalEvidence evidence)
    { if (_cityStore is null || _disposed
          || !evidence.Observation.IsValid || _current() != (evidence.Owner, evidence.Generation)) return;
      lock (_citySync) {
          if (_disposed || _current() != (evidence.Owner, evidence.Generation)) return;
          _cityEvidence[evidence.Observation.City] = evidence;
          try { CaptureCityPending(evidence.Owner, evidence.Generation,
              () => !_disposed && _current() == (evidence.Owner, evidence.Generation)); }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
              or InvalidDataException or JsonException or OperationCanceledException) { }
      }
    }

    /// <summary>
    /// Re-enters `_citySync` safely from `ObserveCity` because `lock` is reentrant. Each buffered
    /// city for this owner and generation that the outbox does not contain yet is appended to
    /// `Pending`, and each append is saved at once.
    /// </summary>
    void CaptureCityPending(BridgeAccountContext owner, long generation, Func<bool> current)
    {
        if (_cityStore is null) return;
        lock (_citySync) {
            using var lease = _cityStore.Open(owner); var state = lease.Read();
            foreach (var (city, evidence) in _cityEvidence.ToArray()) {
                // Returning here leaves the unprocessed entries buffered.
                if (!current()) return;
                if (evidence.Owner == owner && evidence.Generation == generation
                        && !state.Contains(city)) {
                    state = state with { Pending = [.. state.Pending, evidence.Observation] };
                    lease.Save(state, current); Interlocked.Exchange(ref _nextAttempt, 0);
                }
                // Matched, already-stored and foreign-owner entries are all removed; evidence for
                // another account is never carried over.
                _cityEvidence.Remove(city);
            }
        }
    }

    /// <summary>
    /// Works on a copy of the pending list read under the lock. Each city is sent unless the
    /// snapshot already shows it earned, then moved from `Pending` to `Confirmed` in the outbox. A
    /// failure affects only that city's backoff, and the loop continues.
    /// </summary>
    async Task<AchievementSnapshot> UpdateCitiesAsync(
        BridgeAccountContext owner, long generation, AchievementSnapshot snapshot,
        Func<bool> current, CancellationToken token)
    {
        if (_cityStore is null) return snapshot;
        CityObservation[] pending;
        try { lock (_citySync) {
            using var lease = _cityStore.Open(owner); pending = lease.Read().Pending;
        } } catch (Exception ex) when (CityStorageError(ex)) { return snapshot; }
        foreach (var observation in pending) {
            token.ThrowIfCancellationRequested(); if (!current()) return snapshot;
            var id = JourneyAchievementPolicy.Id(observation.City);
            bool cleaning = false;
            try {
                // Skips while backing off, except when the earlier failure was in the send phase
                // and the snapshot now shows the city earned; that case goes straight to the
                // outbox cleanup.
                if (_cityRetries.TryGetValue(observation.City, out var wait)
                        && _time.GetUtcNow().UtcTicks < wait.NextAttempt
                        && (wait.Cleanup || !snapshot.EarnedAt.ContainsKey(id))) continue;
                if (!snapshot.EarnedAt.ContainsKey(id)) {
                    var receipt = await _remote.ObserveCityAsync(owner, generation,
                        observation, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested(); if (!current()) return snapshot;
                    receipt.Validate();
                    // A receipt that does not include this city's id counts as a failure and is
                    // retried later.
                    if (!receipt.EarnedAt.ContainsKey(id)) throw new InvalidDataException(
                        "City acknowledgement is missing.");
                    // Only ids the journey policy accepts are reported, always at level 0.
                    foreach (var award in receipt.NewlyEarned)
                        if (JourneyAchievementPolicy.IsAward(award) && current())
                            _seriesEarned?.Invoke(generation, award, 0, receipt.EarnedAt[award]);
                    snapshot = snapshot.MergeConfirmed(receipt.Snapshot);
                }
                // From here on, a failure is recorded with `Cleanup` true because the remote has
                // already acknowledged the city.
                cleaning = true;
                lock (_citySync) { if (!current()) return snapshot;
                    using var lease = _cityStore.Open(owner); var state = lease.Read();
                    // `Distinct` keeps `Confirmed` free of duplicates when the same city is
                    // confirmed twice.
                    lease.Save(new CityAchievementOutbox.State(state.Pending.Where(
                        p => p.City != observation.City).ToArray(),
                        state.Confirmed.Append(observation.City).Distinct().ToArray()), current);
                }
                _cityRetries.Remove(observation.City);
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                and not AccountBridgeHostException && !token.IsCancellationRequested
                && current())
            {
                var failures = Math.Min(5, (_cityRetries.GetValueOrDefault(
                    observation.City)?.Failures ?? 0) + 1);
                var delay = AchievementObservationRetry.DelaySeconds(ex, failures);
                _cityRetries[observation.City] = new(
                    failures, _time.GetUtcNow().AddSeconds(delay).UtcTicks, cleaning);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Earliest retry time among pending cities; a city with no retry entry counts as 0, meaning
    /// due now. An empty pending list gives null from `Min` over a nullable sequence.
    /// </summary>
    long? NextCityAttempt(BridgeAccountContext owner)
    {
        if (_cityStore is null) return null;
        try {
            lock (_citySync) { using var lease = _cityStore.Open(owner);
                return lease.Read().Pending.Min(p =>
                    (long?)(_cityRetries.GetValueOrDefault(p.City)?.NextAttempt ?? 0)); } }
        catch (Exception ex) when (CityStorageError(ex)) { return null; }
    }

    static bool CityStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException;

    /// <summary>
    /// Null when records are disabled, no snapshot is published, or the store cannot be read; the
    /// read response then carries no contract records.
    /// </summary>
    Dictionary<string, ContractRecordLines>? ReadContractRecords(
        BridgeAccountContext owner, AchievementSnapshot? snapshot)
    {
        if (_contractRecords is null || snapshot is null) return null;
        try {
            return _contractRecords.ReadLines(owner, snapshot);
        } catch (Exception ex) when (ContractRecordStore.IsStorageError(ex)) {
            return null; }
    }
    /// <summary>
    /// Clears the backoff so the tick started by `Wake` does not wait.
    /// </summary>
    internal void ContractQueued()
    { Interlocked.Exchange(ref _nextAttempt, 0); Wake(); }
    /// <summary>
    /// Mirrors the city pass for contract runs. A receipt kept from an earlier try skips the remote
    /// call, the record confirmation and the award events, so these happen once for each receipt.
    /// </summary>
    async Task<AchievementSnapshot> UpdateContractsAsync(
        BridgeAccountContext owner, long generation, AchievementSnapshot snapshot,
        Func<bool> current, CancellationToken token)
    {
        if (_contractStore is null) return snapshot;
        foreach (var observation in ReadContractPending(owner)) {
            token.ThrowIfCancellationRequested(); if (!current()) return snapshot;
            var retry = _contractRetries.GetValueOrDefault(observation.MissionId);
            if (retry is not null && _time.GetUtcNow().UtcTicks < retry.NextAttempt) continue;
            var cached = retry?.Receipt;
            try {
                var receipt = cached ?? await _remote.ObserveContractAsync(
                    owner, generation, observation, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested(); if (!current()) return snapshot;
                receipt.Validate();
                // The receipt must list `contract-first`; if it does not, the run stays pending
                // and is retried.
                if (!receipt.EarnedAt.ContainsKey("contract-first"))
                    throw new InvalidDataException("Contract acknowledgement is missing.");
                if (cached is null) {
                    try { _contractRecords?.Confirm(owner, observation, receipt, current); }
                    catch (Exception ex) when (ContractRecordStore.IsStorageError(ex)) { }
                    foreach (var award in receipt.NewlyEarned)
                        if (ContractAchievementPolicy.IsAward(award) && current())
                            _seriesEarned?.Invoke(generation, award, 0, receipt.EarnedAt[award]);
                }
                // `cached` is set before the store write, so if `Open` or `Save` throws, the catch
                // keeps this receipt in the retry entry.
                cached = receipt; snapshot = snapshot.MergeConfirmed(receipt.Snapshot);
                using var lease = _contractStore.Open(owner);
                var state = lease.Read();
                // Confirms only the run whose pending observation equals the one sent; a run that
                // received a newer observation in the meantime stays pending.
                lease.Save(new ContractAchievementStore.State(state.Runs.Select(r =>
                    r.MissionId == observation.MissionId && r.Pending == observation
                        ? r with { Pending = null, Confirmed = true } : r).ToArray()), current);
                _contractRetries.Remove(observation.MissionId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                and not AccountBridgeHostException && !token.IsCancellationRequested
                && current())
            {
                var failures = Math.Min(5, (retry?.Failures ?? 0) + 1);
                var delay = AchievementObservationRetry.DelaySeconds(ex, failures);
                _contractRetries[observation.MissionId] = new(
                    failures, _time.GetUtcNow().AddSeconds(delay).UtcTicks, cached);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// `ReadContractPending` runs first because a read error sets `_contractStoreRetryAt`, which is
    /// then returned as the next attempt instead of the per-mission minimum.
    /// </summary>
    long? NextContractAttempt(BridgeAccountContext owner)
    {
        if (_contractStore is null) return null;
        var pending = ReadContractPending(owner);
        if (_contractStoreRetryAt > _time.GetUtcNow().UtcTicks) return _contractStoreRetryAt;
        return pending.Min(r =>
            (long?)(_contractRetries.GetValueOrDefault(r.MissionId)?.NextAttempt ?? 0));
    }

    /// <summary>
    /// Returns nothing while the store is blocked. Corrupt data (`InvalidDataException`,
    /// `JsonException`) blocks it for 300 seconds, I/O and access errors for 30; a successful read
    /// clears the block.
    /// </summary>
    ContractObservation[] ReadContractPending(BridgeAccountContext owner)
    {
        if (_contractStore is null || _contractStoreRetryAt > _time.GetUtcNow().UtcTicks)
            return [];
        try {
            using var lease = _contractStore.Open(owner);
            var pending = lease.Read().Runs.Where(r => r.Pending is not null)
                .Select(r => r.Pending!).ToArray();
            _contractStoreRetryAt = 0;
            return pending;
        } catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException) {
            _contractStoreRetryAt = _time.GetUtcNow().AddSeconds(
                ex is InvalidDataException or JsonException ? 300 : 30).UtcTicks;
            return [];
        }
    }

    /// <summary>
    /// Queues the newest hangar counts unless nothing is pending and the published progress already
    /// meets every hangar id's threshold. New counts are merged with pending ones through `Max` and
    /// written only when the result differs.
    /// </summary>
    void CaptureHangarPending(BridgeAccountContext owner, long generation, Func<bool> current)
    {
        if (_hangarStore is null) return;
        try {
            _hangarLease ??= _hangarStore.Open(owner);
            var pending = _hangarLease.Read();
            var evidence = _hangarEvidence?.Invoke();
            if (evidence is null || evidence.Owner != owner || evidence.Generation != generation
                    || !evidence.Observation.IsValid) return;
            var progress = Volatile.Read(ref _published)?.Snapshot.Progress;
            if (pending is null && progress is not null && HangarAchievementPolicy.Ids.All(id =>
                    progress.TryGetValue(id, out var value)
                    && value >= HangarAchievementPolicy.Progress(id, evidence.Observation.Counts)))
                return;
            var next = pending?.Max(evidence.Observation) ?? evidence.Observation;
            if (pending != next) {
                _hangarLease.Save(next, current); Interlocked.Exchange(ref _nextAttempt, 0);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException) { }
    }

    /// <summary>
    /// If the snapshot already meets the pending thresholds, the outbox is cleared without a remote
    /// call. Otherwise the receipt must meet every threshold, and the highest newly earned level
    /// from 1 to 5 is reported for each id: `NewlyEarned` holding `id-2` and `id-4` reports level 4
    /// with the timestamp of `id-4`.
    /// </summary>
    async Task<AchievementSnapshot> UpdateHangarAsync(BridgeAccountContext owner,
        long generation, AchievementSnapshot snapshot, Func<bool> current, CancellationToken token)
    {
        if (_hangarStore is null) return snapshot;
        try {
            _hangarLease ??= _hangarStore.Open(owner);
            var pending = _hangarLease.Read();
            if (pending is null) return snapshot;
            var ids = HangarAchievementPolicy.Ids;
            var progress = snapshot.Progress;
            if (progress is not null && ids.All(id => progress.TryGetValue(id, out var value)
                    && value >= HangarAchievementPolicy.Progress(id, pending.Counts)))
            { _hangarLease.Save(null, current); return snapshot; }
            var receipt = await _remote.ObserveHangarAsync(owner, generation,
                pending, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); if (!current()) return snapshot;
            receipt.Validate();
            if (!ids.All(id => receipt.Progress.TryGetValue(id, out var value)
                    && value >= HangarAchievementPolicy.Progress(id, pending.Counts)))
                throw new InvalidDataException();
            foreach (var id in ids) {
                var award = Enumerable.Range(1, 5).Where(level =>
                    receipt.NewlyEarned.Contains($"{id}-{level}")).DefaultIfEmpty(0).Max();
                if (award > 0 && current())
                    _seriesEarned?.Invoke(
                        generation, id, award, receipt.EarnedAt[$"{id}-{award}"]);
            }
            snapshot = snapshot.MergeConfirmed(receipt.Snapshot);
            // If this save fails, the pending counts stay, and the next pass clears them through
            // the progress check without a second send.
            try { _hangarLease.Save(null, current); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return snapshot;
        } catch (Exception) when (!token.IsCancellationRequested && current()) {
            // Keep the journey refresh even if this additive counter cannot be observed.
            const string ID = "journey-stanton";
            return snapshot with {
                Progress = snapshot.Progress is not null
                    && snapshot.Progress.TryGetValue(ID, out var value)
                    ? new() { [ID] = value } : null
            };
        }
    }

    /// <summary>
    /// Checks wire shape, protocol version and owner before anything else, and routes leaderboard
    /// names separately. With nothing published, the read waits for a tick; otherwise it starts one
    /// in the background and answers from the current publication.
    /// </summary>
    internal async Task<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token)
    {
        try {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            var owner = _current(); if (_disposed || owner.Owner is null
                || request.AccountContext != owner.Owner || request.SessionGeneration != owner.Generation)
                return Error(request, "achievements.account_changed");
            LocalPersonalProfileStore.RejectDuplicates(request.Payload);
            if (request.Name.StartsWith("achievements.leaderboard.", StringComparison.Ordinal))
                return await DispatchLeaderboardAsync(request, owner, token).ConfigureAwait(false);
            // `{"schemaVersion":1}` passes; any extra property, another version or a raw payload
            // over 128 characters is rejected.
            bool bad = request.MessageType != "request"
                || request.Name != "achievements.read"
                || request.Payload.GetRawText().Length > 128
                || request.Payload.EnumerateObject().Count() != 1
                || request.Payload.GetProperty("schemaVersion").GetInt32() != 1;
            if (bad) return Error(request, "achievements.invalid_request");
            var current = ReadPublished(owner); if (current is null) await TickAsync(true, token).ConfigureAwait(false);
            else _ = TickAsync(true);
            token.ThrowIfCancellationRequested(); current = ReadPublished(owner);
            if (_current() != owner)
                return Error(request, "achievements.account_changed");
            var contractRecords = ReadContractRecords(owner.Owner, current?.Snapshot);
            // Not awaited, so the response carries whatever rarity was already stored.
            _ = RefreshRarityAsync(owner);
            if (_current() != owner)
                return Error(request, "achievements.account_changed");
            // The publication must match the requested owner and generation; otherwise the caller
            // gets the retryable `unavailable` error.
            return current is not null && current.Owner == owner.Owner && current.Generation == owner.Generation
                ? new(BridgeEnvelope.Response(request,
                    new { schemaVersion = current.Snapshot.SchemaVersion,
                        earnedAt = current.Snapshot.EarnedAt,
                        progress = current.Snapshot.Progress,
                        rarity = ReadRarity(owner),
                        contractRecords,
                        confirmedAtUtc = current.ConfirmedAt,
                        refreshFailed = current.RefreshFailed }), [])
                : Error(request, "achievements.unavailable");
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException or BridgeProtocolException or FormatException
            or OverflowException) {
            return Error(request, "achievements.invalid_request");
        }
    }

    /// <summary>
    /// Accepts three names; `consent.write` needs exactly two properties, including a boolean
    /// `optIn`. Each call runs inside retirement tracking with an 8-second budget and under
    /// `_leaderboardGate`.
    /// </summary>
    async Task<BridgeDispatchBatch> DispatchLeaderboardAsync(BridgeEnvelope request,
        (BridgeAccountContext? Owner, long Generation) owner,
        CancellationToken token)
    {
        bool write = request.Name == "achievements.leaderboard.consent.write";
        bool board = request.Name == "achievements.leaderboard.read";
        bool bad = request.MessageType != "request"
            || request.Name is not ("achievements.leaderboard.read"
                or "achievements.leaderboard.consent.write"
                or "achievements.leaderboard.consent.read")
            || request.Payload.GetRawText().Length > 128
            || request.Payload.EnumerateObject().Count() != (write ? 2 : 1)
            || request.Payload.GetProperty("schemaVersion").GetInt32() != 1
            || (write && (!request.Payload.TryGetProperty("optIn", out var flag)
                || flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False)));
        if (bad) return Error(request, "achievements.invalid_request");
        using var work = _retirement.Enter(token);
        if (work is null) return Error(request, "achievements.unavailable");
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(work.Token);
        budget.CancelAfter(TimeSpan.FromSeconds(8)); token = budget.Token;
        await _leaderboardGate.WaitAsync(token).ConfigureAwait(false);
        try {
            bool Current() => !_disposed && !token.IsCancellationRequested
                && _current() == (owner.Owner, owner.Generation);
            if (!Current()) return Error(request, "achievements.account_changed");
            if (_leaderboardOwner != (owner.Owner, owner.Generation)) {
                _leaderboardOwner = (owner.Owner, owner.Generation);
                _leaderboardConsent = null; _consentAt = _leaderboardRetryAt = default;
                _leaderboardUnsupported = false;
            }
            TsgSwiftLeaderboard? leaderboard = null;
            var now = _time.GetUtcNow();
            // While marked unsupported, requests are answered locally until the retry time.
            if (_leaderboardUnsupported && now < _leaderboardRetryAt)
                return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, supported = false }), []);
            // During a rate-limit window, reads and opt-in writes are refused, but an opt-out
            // write still reaches the remote.
            if (now < _leaderboardRetryAt && (!write || request.Payload.GetProperty("optIn").GetBoolean()))
                return Error(request, "achievements.leaderboard.rate_limited");
            if (write) {
                var o = owner.Owner!;
                var state = await _remote.WriteLeaderboardConsentAsync(o, owner.Generation,
                    request.Payload.GetProperty("optIn").GetBoolean(), token).ConfigureAwait(false);
                state.Validate(); if (!Current()) return Error(request, "achievements.account_changed");
                _leaderboardConsent = state; _consentAt = now; _changed(owner.Generation);
            } else if (board) {
                var value = await _remote.ReadLeaderboardAsync(owner.Owner!,
                    owner.Generation, token).ConfigureAwait(false);
                value.Validate(); if (!Current()) return Error(request, "achievements.account_changed");
                leaderboard = value;
            } else if (_leaderboardConsent is null || now - _consentAt >= TimeSpan.FromSeconds(60)) {
                var state = await _remote.ReadLeaderboardConsentAsync(owner.Owner!,
                    owner.Generation, token).ConfigureAwait(false);
                state.Validate(); if (!Current()) return Error(request, "achievements.account_changed");
                _leaderboardConsent = state; _consentAt = now;
            }
            if (!Current()) return Error(request, "achievements.account_changed");
            // Board responses carry only the leaderboard, and consent responses carry only the
            // consent.
            return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, supported = true,
                leaderboard = board ? leaderboard : null, consent = board ? null : _leaderboardConsent }), []);
        } catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) {
            var current = _current(); if (current != owner) return Error(request,
                "achievements.account_changed");
            _leaderboardUnsupported = true; _leaderboardRetryAt = _time.GetUtcNow().AddHours(1);
            return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, supported = false }), []);
        } catch (FenlariaApiRateLimitException ex) {
            var current = _current(); if (current == owner)
                _leaderboardRetryAt = _time.GetUtcNow().Add(ex.RetryAfter is { } wait
                    && wait >= TimeSpan.FromSeconds(60) && wait <= TimeSpan.FromHours(1)
                    ? wait : TimeSpan.FromSeconds(60));
            return Error(request, "achievements.leaderboard.rate_limited");
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            return Error(request, "achievements.leaderboard.unavailable");
        } finally { _leaderboardGate.Release(); }
    }

    /// <summary>
    /// Every error is marked retryable and uses one generic message; only the code differs.
    /// </summary>
    static BridgeDispatchBatch Error(BridgeEnvelope request, string code) => new(
        BridgeEnvelope.ErrorResponse(request, new BridgeError(code,
            "Achievement collection operation failed.", Retryable: true)), []);

    /// <summary>
    /// Disposes first so no new work starts, then waits for in-flight work and the timer to finish.
    /// </summary>
    internal Task RetireAsync() { Dispose(); return Task.WhenAll(
        _retirement.Close(), _timer.RetireAsync()); }
    /// <summary>
    /// `Invalidate(0)` clears the cached results and cancels the running tick. The leases are
    /// released only if `_gate` is free at that moment.
    /// </summary>
    public void Dispose()
    { _disposed = true; _timer?.Dispose(); Invalidate(0); _retirement.Close();
        if (_gate.Wait(0)) try { _lease?.Dispose(); _lease = null; _hangarLease?.Dispose();
            _hangarLease = null; } finally { _gate.Release(); } }
    /// <summary>
    /// Equal when both are null, or when they have the same count and each key maps to the same
    /// value; `{a:1,b:2}` equals `{b:2,a:1}`, but `{a:1}` does not equal `{a:2}`.
    /// </summary>
    static bool SameProgress(Dictionary<string, int>? a, Dictionary<string, int>? b)
        => a is null ? b is null : b is not null && a.Count == b.Count && a.All(
            p => b.GetValueOrDefault(p.Key, -1) == p.Value);
}
