/*
 * Tracks eligible usage time for a progress client and starts background work that reads, begins,
 * reports or retries progress. All mutable state sits behind one lock, and each entry point first
 * calls Current, which resets the local counters whenever the client's scope changes. Observe adds
 * up time between consecutive eligible calls and starts at most one worker at a time, guarded by
 * _running. RefreshAsync either starts a read or awaits the worker already running.
 */
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Overlay;
using ElteroClientDomain = GarreRa.PrivateAppearances.GaldaLia.Client;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class ElteroInstalledAppearanceProgress : IInstalledAppearanceProgress
{
    private readonly ElteroClientDomain.ElteroAccountProgress _client;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    private ElteroClientDomain.ProgressScope? _scope;
    /// <summary>
    /// A fresh object per scope, so work can be tied to its scope by reference identity; null while
    /// there is no scope.
    /// </summary>
    private object? _epoch;
    /// <summary>
    /// Timestamp of the previous Observe call; cleared when a worker starts, so the time spent on
    /// that work is not counted as usage.
    /// </summary>
    private long? _last;
    private long _duration;
    private bool _wasEligible;
    private bool _running;
    private bool _disposed;
    private bool _needsLeaseCheck;
    private long? _retryStamp;
    private int _failures;
    private int _retryDelay;
    private Task? _worker;

    private sealed record Work(object Epoch, ElteroClientDomain.ProgressScope Scope, string Action, long Duration, bool Close);

    internal ElteroInstalledAppearanceProgress(ElteroClientDomain.ElteroAccountProgress client, TimeProvider? clock = null)
    {
        _client = client;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action? Changed;

    public async ValueTask RefreshAsync(CancellationToken cancellationToken = default)
    {
        Work? work = null;
        Task? existing = null;
        lock (_gate)
        {
            if (_disposed) return;
            var snapshot = Current();
            // Does nothing without a scope or epoch, or while a report is pending; Observe handles
            // the pending case by starting a retry.
            if (snapshot.Scope is null || _epoch is null || snapshot.HasPendingReport) return;
            if (!_running)
            {
                work = new(_epoch, snapshot.Scope, "read", 0, false);
                _running = true;
                _wasEligible = false;
                _last = null;
                _worker = Task.Run(() => Perform(work));
            }
            existing = _worker;
        }
        if (existing is not null)
            await existing.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private ElteroClientDomain.ProgressSnapshot Current()
    {
        var snapshot = _client.Snapshot;
        // A change in scope discards the accumulated duration, backoff state and lease flag, since
        // they belonged to the previous scope.
        if (snapshot.Scope != _scope)
        {
            _scope = snapshot.Scope;
            _epoch = _scope is null ? null : new();
            _last = null; _wasEligible = false; _duration = 0; _retryStamp = null;
            _failures = 0; _needsLeaseCheck = false;
        }
        return snapshot;
    }

    public InstalledAppearanceProgressSnapshot Read()
    {
        lock (_gate)
        {
            if (_disposed) return new(null, null, "disposed");
            var snapshot = Current();
            return new(_epoch, snapshot.TotalMs, snapshot.State);
        }
    }

    internal void SynchronizeOwner()
    {
        _client.SynchronizeOwner();
        lock (_gate) { if (_disposed) return; Current(); }
        Notify();
    }

    public void Observe(bool eligibleNormalUse)
    {
        Work? work = null;
        lock (_gate)
        {
            if (_disposed) return;
            var snapshot = Current();
            var now = _clock.GetTimestamp();
            // If the clock appears to run backwards, eligibility is dropped and nothing is counted
            // or started.
            if (_last is { } previous && now < previous) { _wasEligible = false; return; }
            if (_last is { } last && now >= last && _wasEligible && !_running && !_needsLeaseCheck
                && snapshot.CanObserveUsage)
            {
                var elapsed = _clock.GetElapsedTime(last, now).TotalMilliseconds;
                // Gaps over 5 s count as idle. For example, 28,000 ms already held plus a 4,000 ms
                // gap gives min(30,000, 32,000) = 30,000.
                if (elapsed <= 5_000)
                    _duration = Math.Min(30_000, _duration + (long)elapsed);
            }
            _last = now;
            _wasEligible = eligibleNormalUse && snapshot.CanObserveUsage && !_running && !_needsLeaseCheck;
            if (_running || snapshot.Scope is null || _epoch is null) return;
            // Backoff: while fewer than _retryDelay ms have passed since _retryStamp, no new work
            // starts.
            if (_retryStamp is { } retryAt && now >= retryAt &&
                _clock.GetElapsedTime(retryAt, now).TotalMilliseconds < _retryDelay)
            {
                return;
            }
            string? action = null;
            bool close = false;
            long duration = 0;
            // Branches run in priority order: a pending retry, then a lease-check report, then a
            // usage report, and only then reads or begin.
            if (snapshot.HasPendingReport) action = "retry";
            else if (snapshot.CanObserveUsage && _needsLeaseCheck)
            {
                action = "report";
                close = !eligibleNormalUse;
            }
            else if (snapshot.CanObserveUsage && (!eligibleNormalUse ||
                _duration >= 15_000))
            {
                action = "report";
                close = !eligibleNormalUse;
                duration = _duration;
            }
            else if (eligibleNormalUse && snapshot.State is "anotherSession" or "resyncRequired")
                action = "read";
            else if (eligibleNormalUse && snapshot.TotalMs is null) action = "read";
            else if (eligibleNormalUse && !snapshot.CanObserveUsage) action = "begin";
            if (action is null) return;
            // The work record has already captured the duration, so the counter restarts from zero
            // for the next period.
            if (action == "report") _duration = 0;
            work = new(_epoch, snapshot.Scope, action, duration, close);
            _running = true;
            _wasEligible = false;
            _last = null;
            _worker = Task.Run(() => Perform(work));
        }
    }

    private object? CurrentEpoch()
    {
        Current();
        return _epoch;
    }

    private void Notify()
    {
        Action? subscribers;
        lock (_gate)
        {
            if (_disposed) return;
            subscribers = Changed;
        }
        if (subscribers is null) return;
        // Each subscriber is called on its own and its exceptions are swallowed, so one failing
        // handler does not stop the rest.
        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action>())
        {
            try { subscriber(); }
            catch { }
        }
    }

    internal Task WaitForIdleAsync()
    {
        // Returns the most recent worker, which may already be complete, or a completed task if
        // none was ever started.
        lock (_gate) return _worker ?? Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _duration = 0; _last = null; _wasEligible = false;
            _scope = null; _epoch = null; Changed = null;
        }
        _lifetime.Cancel();
        // The token source is disposed only after the worker finishes, so a running worker can
        // still observe the cancellation.
        _ = WaitForIdleAsync().ContinueWith(_ => _lifetime.Dispose(),
            TaskScheduler.Default);
    }
}
