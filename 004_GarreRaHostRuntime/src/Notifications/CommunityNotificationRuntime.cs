/*
 * Polls a community notification feed on a one-shot timer for whichever account owner is current,
 * turns new feed rows into notification candidates through a community observer and an optional
 * announcement observer, and hands up to 16 of them per tick to a presentation callback. Each tick
 * takes a semaphore without waiting, so ticks never overlap, then claims a new epoch and treats
 * its work as stale once that epoch, the owner tuple or the disposal flag changes. Invalidate,
 * RevokeCommunity and ConfirmCommunityDirectory bump the epoch from outside to abandon a tick in
 * flight and pull the next one forward to 5 seconds. Bounded feeds also refresh per-source pending
 * management counts, which are reported as one total. Polling begins only after Start, and Dispose
 * or RetireAsync stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

internal sealed class CommunityNotificationRuntime : IDisposable
{
    private readonly ICommunityNotificationReader _reader;
    private readonly TimeProvider _time;
    private readonly CommunityNotificationObserver _observer;
    /// <summary>
    /// Returns the current account context and generation; results are checked against a fresh
    /// call, so work started for one owner is dropped once it changes.
    /// </summary>
    private readonly Func<(BridgeAccountContext Context, long Generation)> _owner;
    private readonly Func<CommunityNotificationNotice, CancellationToken, ValueTask> _present;
    /// <summary>
    /// Held for a whole tick; TickAsync takes it with a zero timeout, so a timer firing while a
    /// tick runs is skipped.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly GarreRa.HostRuntime.Lifecycle.AsyncWorkRetirement _retirement = new();
    /// <summary>
    /// Guards the epoch, the current request, the timer and the confirmed sources against the
    /// community callbacks, which run outside the tick.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly Action<long, int>? _pendingManagement;
    /// <summary>
    /// Last known pending management task count per source key, kept with its kind so community
    /// rows can survive while the community list is unconfirmed.
    /// </summary>
    private readonly Dictionary<string, (OrganizationNotificationSourceKind Kind, int Count)> _pendingCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Owner the pending counts belong to; a change of context or generation clears them.
    /// </summary>
    private (BridgeAccountContext? Context, long Generation) _pendingOwner;
    /// <summary>
    /// Sources from the last feed read by a current tick; Confirm compares a candidate's source
    /// against these.
    /// </summary>
    private CommunityNotificationSource[] _confirmedSources = Array.Empty<CommunityNotificationSource>();
    private readonly AnnouncementNotificationObserver? _announcements;
    private ITimer? _timer;
    private CancellationTokenSource? _request;
    /// <summary>
    /// Bumped by every tick, Invalidate, failures and Dispose; a tick compares it with its own
    /// value to know it is still the latest.
    /// </summary>
    private long _epoch;
    private volatile bool _disposed;
    private int _failures;
    /// <summary>
    /// Set to 1 by Invalidate and cleared at the next tick start, which then resets both observers;
    /// while set, the next delay is 5 seconds.
    /// </summary>
    private int _reset;

    public CommunityNotificationRuntime(
        ICommunityNotificationReader reader,
        Func<(BridgeAccountContext Context, long Generation)> owner,
        Func<CommunityNotificationNotice, CancellationToken, ValueTask> present,
        TimeProvider? time = null,
        Action<long, int>? pendingManagement = null,
        AnnouncementNotificationObserver? announcements = null)
    {
        _reader = reader;
        _owner = owner;
        _present = present;
        _pendingManagement = pendingManagement;
        _announcements = announcements;
        _time = time ?? TimeProvider.System;
        // The observer gets the time argument as passed, so it may receive null while _time falls
        // back to the system clock.
        _observer = new CommunityNotificationObserver(time);
    }

    internal void ObserveAccount()
    {
        // Binds the announcement observer to the owner current now, with no generation check.
        _announcements?.BindOwner(_owner().Context);
    }

    internal void ObserveOfficialMembership(
        BridgeAccountContext context,
        long generation,
        string source)
    {
        lock (_stateGate)
        {
            // Membership reports for an older owner or generation are ignored.
            var (ownerContext, ownerGeneration) = _owner();
            if (!(ownerContext == context && ownerGeneration == generation))
                return;
            _announcements?.ObserveOfficialMembership(
                context,
                source,
                () =>
                {
                    // Handed over as a liveness check so the announcement observer can later tell
                    // whether this owner and generation still hold.
                    var (currentContext, currentGeneration) = _owner();
                    if (currentContext == context)
                        return currentGeneration == generation;
                    return false;
                });
        }
    }

    internal void RevokeCommunity(
        BridgeAccountContext context,
        long generation,
        string code)
    {
        lock (_stateGate)
        {
            var (ownerContext, ownerGeneration) = _owner();
            if (ownerContext == context && ownerGeneration == generation)
                _announcements?.ConfirmCommunities(
                    context,
                    new[] { code },
                    () =>
                {
                    var (currentContext, currentGeneration) = _owner();
                    if (currentContext == context)
                        return currentGeneration == generation;
                    return false;
                },
                    removed: true);
            (ownerContext, ownerGeneration) = _owner();
            // Identities are "community:" plus the upper-cased code, so code "ab" matches
            // "community:AB"; a hit means the last feed still lists the revoked community, so the
            // current pass is abandoned.
            if (ownerContext == context && ownerGeneration == generation &&
                _confirmedSources.Any(source =>
                    source.AnnouncementIdentity == "community:" +
                    code.ToUpperInvariant()))
                Invalidate();
        }
    }

    internal void ConfirmCommunityDirectory(
        BridgeAccountContext context,
        long generation,
        IEnumerable<string> codes)
    {
        // Built in the same form as feed identities; the set is ordinal, so only the upper-casing
        // evens out case.
        var identities = codes
            .Select(code => "community:" + code.ToUpperInvariant())
            .ToHashSet(StringComparer.Ordinal);
        lock (_stateGate)
        {
            var (ownerContext, ownerGeneration) = _owner();
            if (ownerContext == context && ownerGeneration == generation)
                _announcements?.ConfirmCommunities(
                    context,
                    codes,
                    () =>
                {
                    var (currentContext, currentGeneration) = _owner();
                    if (currentContext == context)
                        return currentGeneration == generation;
                    return false;
                },
                    removed: false);
            (ownerContext, ownerGeneration) = _owner();
            // Invalidates when a confirmed community source has an identity missing from the
            // directory; sources of other kinds or without an identity never trigger it.
            if (ownerContext == context && ownerGeneration == generation &&
                _confirmedSources.Any(source =>
                    source.SourceKind == OrganizationNotificationSourceKind.Community &&
                    source.AnnouncementIdentity is not null &&
                    !identities.Contains(source.AnnouncementIdentity)))
                Invalidate();
        }
    }

    internal void Start()
    {
        lock (_stateGate)
        {
            // First tick comes after 5 seconds, and each tick reschedules the timer in its finally
            // block; once a timer exists, further Start calls do nothing.
            if (!_disposed && _timer is null)
                _timer = _time.CreateTimer(
                    state => _ = TickAsync(),
                    null,
                    TimeSpan.FromSeconds(5),
                    Timeout.InfiniteTimeSpan);
        }
    }

    internal void Invalidate()
    {
        lock (_stateGate)
        {
            if (_disposed)
                return;
            // The epoch bump makes Current false for a tick in flight, and cancelling its request
            // stops its feed read.
            _epoch++;
            _reset = 1;
            _request?.Cancel();
            // A tick in flight also reschedules at 5 seconds, because _reset is set again after it
            // consumed it.
            _timer?.Change(
                TimeSpan.FromSeconds(5),
                Timeout.InfiniteTimeSpan);
        }
    }

    internal async Task TickAsync()
    {
        using var retirement = _retirement.Enter();
        // A null retirement handle, disposal or a busy gate end the call before the try, so the
        // gate is released only when taken and this call does not reschedule the timer.
        if (retirement is null ||
            _disposed ||
            !await _gate.WaitAsync(0))
            return;
        CancellationTokenSource? cancellation = null;
        try
        {
            // Exchange consumes the reset request once even if Invalidate sets it again during
            // this tick.
            if (Interlocked.Exchange(ref _reset, 0) != 0)
            {
                _observer.Reset();
                _announcements?.Reset();
            }
            var context = _owner();
            var pendingOwner = _pendingOwner;
            if (pendingOwner.Context != context.Context ||
                pendingOwner.Generation != context.Generation)
            {
                _pendingOwner = context;
                _pendingCounts.Clear();
            }
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                retirement.Token);
            // The read gets 12 seconds and is also cancelled through the retirement token or by
            // Invalidate via _request.
            cancellation.CancelAfter(TimeSpan.FromSeconds(12));
            long epoch;
            lock (_stateGate)
            {
                // Incrementing, rather than only reading, makes any earlier tick's epoch stale
                // too.
                epoch = ++_epoch;
                _request = cancellation;
            }
            // With no account, state is cleared and failures reset, so the next delay is 15
            // seconds unless a reset is pending.
            if (context.Context is null)
            {
                _observer.Reset();
                _announcements?.Reset();
                _failures = 0;
                return;
            }
            var feed = await _reader.ReadNotificationsAsync(
                context.Context,
                context.Generation,
                cancellation.Token);
            // True while not disposed, no epoch bump since this tick claimed its epoch, and the
            // same owner tuple.
            bool Current() =>
                !_disposed &&
                Volatile.Read(ref _epoch) == epoch &&
                _owner() == context;
            // Stale results clear observer state so the next pass recomputes from scratch; this
            // path does not count as a failure.
            if (!Current() || cancellation.IsCancellationRequested)
            {
                _observer.Reset();
                _announcements?.Reset();
                return;
            }
            // Published only while current, so Confirm sees sources from a pass that was current
            // when written.
            lock (_stateGate)
                if (Current())
                    _confirmedSources = feed.Sources;
            // The community observer is keyed by the JSON form of the context; announcement
            // candidates follow community ones and get Current to drop work for an old pass.
            var candidates = _observer.Observe(
                    JsonSerializer.Serialize(context.Context),
                    context.Generation,
                    feed)
                .Concat(_announcements?.Observe(
                    context.Context,
                    context.Generation,
                    feed,
                    Current) ?? Array.Empty<CommunityNotificationCandidate>())
                .ToArray();
            if (feed.IsBounded)
            {
                var keys = feed.Sources
                    .Select(row => row.SourceKey)
                    .ToHashSet(StringComparer.Ordinal);
                // Keys missing from this feed are dropped, but community rows stay until the feed
                // confirms the community list; ToArray copies the keys before removal.
                foreach (var key in _pendingCounts.Keys
                    .Where(key => !keys.Contains(key) &&
                        (feed.CommunitiesConfirmed ||
                            _pendingCounts[key].Kind != OrganizationNotificationSourceKind.Community))
                    .ToArray())
                    _pendingCounts.Remove(key);
                foreach (var source in feed.Sources.Where(row => row.ManagementConfirmed))
                {
                    // Count is distinct task keys, so tasks keyed "a", "a", "b" give 2; without
                    // management available it is 0, and sources without confirmed management keep
                    // their old entry.
                    _pendingCounts[source.SourceKey] = (
                        source.SourceKind,
                        source.ManagementAvailable
                            ? source.Tasks.Select(task => task.Key).Distinct(StringComparer.Ordinal).Count()
                            : 0);
                }
                // The total is reported only while current, so sources holding 2 and 0 report 2.
                if (Current())
                    _pendingManagement?.Invoke(
                        context.Generation,
                        _pendingCounts.Values.Sum(value => value.Count));
            }
            _failures = 0;
            var started = _time.GetTimestamp();
            var membershipRevision = _announcements?.MembershipRevision ?? 0;
            // Candidates stop being deliverable once the pass is stale, the membership revision
            // moves or 30 seconds pass; the notice carries this check to the presenter.
            bool Valid() =>
                Current() &&
                (_announcements?.MembershipRevision ?? 0) == membershipRevision &&
                _time.GetElapsedTime(started) < TimeSpan.FromSeconds(30);
            // At most 16 notifications per tick; later candidates are dropped with this pass.
            foreach (var candidate in candidates.Take(16))
            {
                bool IsSource(CommunityNotificationSource row) =>
                    row.SourceKey == candidate.SourceKey;
                // Single throws unless exactly one source has the key; that throw is outside the
                // per-candidate try, so it ends the tick as a failure.
                var source = feed.Sources.Single(IsSource);
                // An invalid pass ends the whole loop, not just this candidate.
                if (!Valid())
                    return;
                if (candidate.Kind == NotificationEventKind.OrganizationAnnouncement &&
                    _announcements?.Allows(
                        context.Context,
                        source,
                        candidate.OccurredAt) == false)
                    continue;
                // Matches only if key, kind, policy, identity, join time and announcement source
                // are unchanged and announcements are present; an unbounded feed never matches.
                bool SourceMatches(CommunityNotificationFeed fresh) =>
                    fresh.IsBounded &&
                    fresh.Sources.Any(s =>
                        s.SourceKey == feed.Sources.Single(IsSource).SourceKey &&
                        s.SourceKind == feed.Sources.Single(IsSource).SourceKind &&
                        s.PolicyKey == feed.Sources.Single(IsSource).PolicyKey &&
                        s.AnnouncementIdentity ==
                            feed.Sources.Single(IsSource).AnnouncementIdentity &&
                        s.JoinedAt == feed.Sources.Single(IsSource).JoinedAt &&
                        s.Announcements is not null &&
                        s.AnnouncementSource ==
                            feed.Sources.Single(IsSource).AnnouncementSource);
                // Rechecks under the state lock against the latest published sources, so a revoke
                // or directory change since the read blocks delivery; it completes without
                // awaiting.
                async Task<bool> Confirm(CancellationToken ct)
                {
                    lock (_stateGate)
                    {
                        if (ct.IsCancellationRequested ||
                            !Current() ||
                            (_announcements is not null &&
                             membershipRevision !=
                                _announcements.MembershipRevision) ||
                            _time.GetElapsedTime(started) >= TimeSpan.FromSeconds(30) ||
                            !SourceMatches(feed with { Sources = _confirmedSources }))
                            return false;
                        return candidate.Kind != NotificationEventKind.OrganizationAnnouncement ||
                            (_announcements?.Allows(
                                context.Context,
                                feed.Sources.Single(IsSource),
                                candidate.OccurredAt) ?? true);
                    }
                }
                // Like Valid plus a live feed re-read with the caller's token, for presenters
                // wanting a fresh check.
                async Task<bool> ConfirmFresh(CancellationToken ct)
                {
                    if (!Valid())
                        return false;
                    var fresh = await _reader.ReadNotificationsAsync(
                        context.Context,
                        context.Generation,
                        ct);
                    return Valid() &&
                        SourceMatches(fresh);
                }
                using var delivery = CancellationTokenSource.CreateLinkedTokenSource(
                    retirement.Token);
                // Each confirmation and presentation shares a one-second budget that retirement
                // also cancels.
                delivery.CancelAfter(TimeSpan.FromSeconds(1));
                // Failures of one presentation are swallowed so later candidates still run.
                try
                {
                    // Announcements must pass Confirm before presentation; other kinds get no
                    // confirm callbacks.
                    if (candidate.Kind == NotificationEventKind.OrganizationAnnouncement)
                    {
                        if (!await Confirm(delivery.Token)) continue;
                    }
                    await _present(
                        new CommunityNotificationNotice(
                            context.Context,
                            feed.Sources.Single(IsSource),
                            candidate.Kind,
                            Valid,
                            candidate.OccurredAt,
                            candidate.Kind == NotificationEventKind.OrganizationAnnouncement
                                ? Confirm
                                : null,
                            candidate.AnnouncementSummaryCount,
                            candidate.Kind == NotificationEventKind.OrganizationAnnouncement
                                ? ConfirmFresh
                                : null),
                        delivery.Token);
                }
                catch
                {
                }
            }
        }
        catch
        {
            // Any other failure clears observers and bumps the epoch, so Valid and Confirm held by
            // presented notices turn false.
            _observer.Reset();
            _announcements?.Reset();
            Interlocked.Increment(ref _epoch);
            _failures = Math.Min(_failures + 1, 3);
        }
        finally
        {
            // Cleared so a later Invalidate does not cancel a disposed source.
            lock (_stateGate)
                _request = null;
            cancellation?.Dispose();
            // Released before rescheduling so the next tick can take the gate.
            _gate.Release();
            // Delay is 5 seconds when a reset is pending, 15 after success, else 15 times 2 to the
            // failure count: 30, 60 or 120 seconds.
            lock (_stateGate)
                if (!_disposed)
                    _timer?.Change(
                        TimeSpan.FromSeconds(
                            _reset != 0 ? 5 : _failures == 0 ? 15 : 15 * (1 << _failures)),
                        Timeout.InfiniteTimeSpan);
        }
    }
    internal Task RetireAsync()
    {
        // Disposing first stops the timer and stales any tick; the returned task comes from
        // closing the retirement.
        Dispose();
        return _retirement.Close();
    }

    public void Dispose()
    {
        lock (_stateGate)
        {
            if (_disposed)
                return;
            // Set under the lock that Start, Invalidate and the tick's rescheduling also check, so
            // none of them touches the timer afterwards.
            _disposed = true;
            _epoch++;
            _timer?.Dispose();
        }
        _retirement.Close();
    }
}
