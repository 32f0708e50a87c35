using System.Text.Json;
using GarreRa.Core.Achievements;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

/// <summary>
/// The runtime's passes: evidence goes into the outboxes, then the remote is read, told of each
/// pending award and the result published. The start routes the achievements requests here.
/// </summary>
internal sealed partial class AchievementRuntime : IBridgeRequestDispatcher
{
    internal const string Capability = "achievements.v1";

    internal static readonly IReadOnlySet<string> Requests = new HashSet<string>(StringComparer.Ordinal)
    {
        "achievements.read", "achievements.leaderboard.read", "achievements.leaderboard.consent.read",
        "achievements.leaderboard.consent.write",
    };

    /// <summary>
    /// A successful rarity read holds for an hour.
    /// </summary>
    static readonly TimeSpan RarityInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// The device's peer-network admission: a pass or rarity read runs only inside one of its
    /// leases, so a mode change that pauses the network waits for it to end.
    /// </summary>
    internal DeviceNetworkAdmission? Network { get; init; }

    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    ValueTask<BridgeDispatchBatch> IBridgeRequestDispatcher.DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken) =>
        new(DispatchAsync(request, cancellationToken));

    /// <summary>
    /// One pass at a time for the current account. A pass asked for (<paramref name="force"/>)
    /// runs unless a failure is backing off; a timer pass runs only when an attempt is due. A pass
    /// cancelled by Invalidate or retirement ends quietly; only the caller's own token throws.
    /// </summary>
    async Task TickAsync(bool force = false, CancellationToken token = default)
    {
        using var work = _disposed ? null : _retirement.Enter(token);
        if (work is null) return;
        try
        {
            await _gate.WaitAsync(work.Token).ConfigureAwait(false);
            try { await PassAsync(force, work.Token).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
    }

    async Task PassAsync(bool force, CancellationToken token)
    {
        var owner = _current();
        // Another account or generation: the old one's leases, retries and back-off are dropped.
        if (owner != _owner)
        {
            _lease?.Dispose(); _lease = null; _hangarLease?.Dispose(); _hangarLease = null;
            _cityRetries.Clear(); _contractRetries.Clear(); _failures = 0;
            Interlocked.Exchange(ref _nextAttempt, 0);
            _owner = owner;
        }
        if (_disposed || owner.Owner is not { } account) return;
        var generation = owner.Generation;
        using var network = Network?.Enter(token);
        if (Network is not null && network is null) return;
        using var active = CancellationTokenSource.CreateLinkedTokenSource(token, network?.Token ?? default);
        Volatile.Write(ref _active, active);
        token = active.Token;
        bool Current() => !_disposed && !token.IsCancellationRequested && _current() == owner;
        FirstEntryObservation? pending = null;
        try
        {
            _lease ??= _store.Open(account);
            pending = CaptureFirstEntry(account, generation, Current);
            CaptureCityPending(account, generation, Current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) { }
        CaptureHangarPending(account, generation, Current);
        if (!(_time.GetUtcNow().UtcTicks >= Interlocked.Read(ref _nextAttempt) || force && _failures == 0)) return;
        try
        {
            var snapshot = await _remote.ReadAchievementsAsync(account, generation, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); if (!Current()) return;
            snapshot.Validate();
            if (pending is not null)
            {
                if (!snapshot.EarnedAt.ContainsKey(FirstEntryAchievementPolicy.Id))
                {
                    var receipt = await _remote.ObserveFirstEntryAsync(account, generation, pending, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested(); if (!Current()) return;
                    var confirmed = new AchievementSnapshot(receipt.SchemaVersion, receipt.EarnedAt, receipt.Progress);
                    confirmed.Validate();
                    // A receipt without the award leaves the report pending and goes through the
                    // back-off.
                    if (!receipt.EarnedAt.TryGetValue(FirstEntryAchievementPolicy.Id, out var earnedAt))
                        throw new InvalidDataException("First entry acknowledgement is missing.");
                    if (receipt.NewlyEarned) _earned?.Invoke(generation, earnedAt);
                    snapshot = snapshot.MergeConfirmed(confirmed);
                }
                _lease!.Save(null, Current);
            }
            snapshot = await UpdateCitiesAsync(account, generation, snapshot, Current, token).ConfigureAwait(false);
            snapshot = await UpdateContractsAsync(account, generation, snapshot, Current, token).ConfigureAwait(false);
            snapshot = await UpdateHangarAsync(account, generation, snapshot, Current, token).ConfigureAwait(false);
            if (!Current()) return;
            var previous = Volatile.Read(ref _published);
            Volatile.Write(ref _published, new Published(account, generation, snapshot, _time.GetUtcNow()));
            _failures = 0;
            // The next pass is due when a pending city or contract is; otherwise only when asked.
            Interlocked.Exchange(ref _nextAttempt, new[] { NextCityAttempt(account), NextContractAttempt(account) }.Min() ?? long.MaxValue);
            try { _confirmed?.Invoke(account, snapshot, Current); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or JsonException or System.Security.Cryptography.CryptographicException) { }
            if (previous is null || previous.Owner != account || previous.Generation != generation
                || !previous.Snapshot.EarnedAt.Keys.Order().SequenceEqual(snapshot.EarnedAt.Keys.Order())
                || !SameProgress(previous.Snapshot.Progress, snapshot.Progress))
                _changed(generation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AccountBridgeHostException
            && !token.IsCancellationRequested && Current())
        {
            _failures = Math.Min(5, _failures + 1);
            Interlocked.Exchange(ref _nextAttempt,
                _time.GetUtcNow().AddSeconds(AchievementObservationRetry.DelaySeconds(ex, _failures)).UtcTicks);
            if (Volatile.Read(ref _published) is { } old && old.Owner == account && old.Generation == generation)
                Volatile.Write(ref _published, old with { RefreshFailed = true });
        }
        finally { Interlocked.CompareExchange(ref _active, null, active); }
    }

    /// <summary>
    /// The stored first-entry report, after saving the observed evidence of this account as one
    /// when none is pending and the award is not published yet.
    /// </summary>
    FirstEntryObservation? CaptureFirstEntry(BridgeAccountContext owner, long generation, Func<bool> current)
    {
        var pending = _lease!.Read();
        var evidence = Volatile.Read(ref _observedEvidence) ?? _evidence();
        if (pending is null && evidence is not null && evidence.Owner == owner && evidence.Generation == generation
            && evidence.Observation.IsValid
            && ReadPublished((owner, generation))?.Snapshot.EarnedAt.ContainsKey(FirstEntryAchievementPolicy.Id) != true)
        {
            _lease.Save(evidence.Observation, current);
            pending = evidence.Observation;
        }
        return pending;
    }

    /// <summary>
    /// Reads the rarity of the awards for <paramref name="owner"/> when none was read for it
    /// within the hour; a failure backs off as the award reports do. One read at a time; a read
    /// asked for while one runs is dropped.
    /// </summary>
    async Task RefreshRarityAsync((BridgeAccountContext? Owner, long Generation) owner)
    {
        if (_disposed || owner.Owner is not { } account || !await _rarityGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            using var work = _retirement.Enter();
            using var network = Network?.Enter(work?.Token ?? default);
            if (work is null || Network is not null && network is null) return;
            if (_rarityOwner != owner) { _rarityOwner = owner; _rarityNextAttempt = 0; }
            if (_time.GetUtcNow().UtcTicks < _rarityNextAttempt) return;
            try
            {
                var value = await _remote.ReadRarityAsync(account, owner.Generation, network?.Token ?? work.Token).ConfigureAwait(false);
                if (_current() != owner) return;
                value?.Validate();
                _rarityNextAttempt = _time.GetUtcNow().Add(RarityInterval).UtcTicks;
                if (value is null) return;
                Volatile.Write(ref _rarity, new RarityPublication(account, owner.Generation, value));
                _changed(owner.Generation);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not AccountBridgeHostException && _current() == owner)
            {
                _rarityNextAttempt = _time.GetUtcNow().AddSeconds(AchievementObservationRetry.DelaySeconds(ex, 1)).UtcTicks;
            }
        }
        catch (OperationCanceledException) { }
        catch (AccountBridgeHostException) { }
        finally { _rarityGate.Release(); }
    }
}
