/*
 * Keeps one account's progress in line with a remote client and caches the last receipt the server
 * confirmed. A delegate supplies the current owner scope. When that owner changes,
 * SynchronizeOwner clears every cached field and cancels in-flight work. Every public operation
 * goes through RunAsync, which lets one request run at a time. It copies fields under a lock and
 * calls the client outside it. It then re-checks scope, disposal and lease before storing a
 * result, so a reply for an old owner or a replaced lease is dropped. Snapshot shows the cached
 * receipt, a state string and whether a report may be sent now.
 */
using System.Text.Json;

namespace GarreRa.PrivateAppearances.GaldaLia.Client;

internal sealed class ElteroAccountProgress : IDisposable
{
    private readonly NordeZoClient _client;
    private readonly Func<ProgressScope?> _current;
    private readonly Guid _device;
    private readonly object _lock = new();
    /// <summary>
    /// Allows one RunAsync at a time, while _lock only guards fields and is never held across an
    /// await.
    /// </summary>
    private readonly SemaphoreSlim _request = new(1, 1);
    private ProgressScope? _scope;
    private AccountProgressReceipt? _confirmed;
    private Pending? _pending;
    private Guid? _lease;
    /// <summary>
    /// Incremented once per accepted request and reset to 0 when the owner changes, so each new
    /// owner's attempts start at 1.
    /// </summary>
    private long _sequence;
    private string _state = "signedOut";
    private CancellationTokenSource _lifetime = new();
    private bool _disposed;

    internal ElteroAccountProgress(
        NordeZoClient client,
        Func<ProgressScope?> current,
        Guid device)
    {
        if (device == Guid.Empty)
            throw new ArgumentException("Device identity required.");
        _client = client;
        _current = current;
        _device = device;
    }

    /// <summary>
    /// The old token source is swapped under the lock but cancelled and disposed after leaving it,
    /// so callbacks that Cancel runs do not run while _lock is held.
    /// </summary>
    internal void SynchronizeOwner()
    {
        CancellationTokenSource? stale = null;
        lock (_lock)
        {
            if (_disposed)
                return;
            var owner = _current();
            if (owner == _scope)
                return;
            stale = _lifetime;
            _lifetime = new();
            _scope = owner;
            _confirmed = null;
            _pending = null;
            _lease = null;
            _sequence = 0;
            _state = owner is null ? "signedOut" : "accountSyncPending";
        }
        // Reaching here means the owner-changed branch ran, so stale was assigned.
        stale!.Cancel();
        stale.Dispose();
    }

    /// <summary>
    /// The sixth value is true only when not disposed, state is "ready", a lease is held and no
    /// report is pending; without a receipt the owned list is ["yarn"].
    /// </summary>
    internal ProgressSnapshot Snapshot
    {
        get
        {
            SynchronizeOwner();
            lock (_lock)
                return new(
                    _scope,
                    _confirmed?.Revision,
                    _confirmed?.TotalMs,
                    _confirmed?.Owned ?? ["yarn"],
                    _state,
                    !_disposed
                        && _state == "ready"
                        && _lease is not null
                        && _pending is null,
                    _pending is not null);
        }
    }

    internal Task ReadAsync(CancellationToken token = default) =>
        RunAsync("read", 0, false, token);

    internal Task BeginAsync(CancellationToken token = default) =>
        RunAsync("begin", 0, false, token);

    internal Task ReportAsync(
        long observedMs,
        bool close = false,
        CancellationToken token = default) =>
        RunAsync("report", observedMs, close, token);

    internal Task RetryAsync(CancellationToken token = default) =>
        RunAsync("retry", 0, false, token);

    internal Task ExecuteForScopeAsync(
        ProgressScope scope,
        string action,
        long observedMs,
        bool close,
        CancellationToken token)
    {
        if (action is not ("read" or "begin" or "report" or "retry"))
            throw new ArgumentException("Unknown progress operation.");
        return RunAsync(action, observedMs, close, token, scope);
    }

    /// <summary>
    /// With expectedScope set, the call silently does nothing if the owner differs, checked before
    /// queuing, after taking the semaphore and before every commit.
    /// </summary>
    private async Task RunAsync(
        string action,
        long observedMs,
        bool close,
        CancellationToken token,
        ProgressScope? expectedScope = null)
    {
        SynchronizeOwner();
        if (expectedScope is not null)
        {
            lock (_lock)
                if (_scope != expectedScope)
                    return;
        }

        // The wait sits outside the try, so a cancelled wait takes no slot and the finally never
        // releases one it did not get.
        await _request.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The owner may have changed while this call waited for the semaphore.
            SynchronizeOwner();
            ProgressScope scope;
            CancellationToken owner;
            Guid lease;
            long attempt;
            AccountProgressReceipt last;
            Pending? completed;
            lock (_lock)
            {
                if (expectedScope is not null && _scope != expectedScope)
                    return;
                if (_scope is null || _disposed)
                    return;
                scope = _scope;
                owner = _lifetime.Token;
                // Guid.Empty is sent as the lease when none is held.
                lease = _lease ?? Guid.Empty;
                // At long.MaxValue this throws OverflowException, which the outer catch turns into
                // "unavailable".
                attempt = checked(++_sequence);
                last = new(
                    _confirmed?.Revision ?? 0,
                    _confirmed?.TotalMs ?? 0,
                    _confirmed?.Owned ?? ["yarn"],
                    _confirmed?.LeaseId,
                    _confirmed?.NextSequence ?? 0);
                // Copied before this run can replace it, so a retry resends the report left by an
                // earlier run.
                completed = _pending;
                _state = action == "report" ? "synchronizing" : "loading";
            }

            try
            {
                if (action is "read" or "begin")
                {
                    // The begin call is not tied to the owner token, so an owner change does not
                    // cancel it; the scope check below discards its result instead.
                    last = await _client.BeginAsync(
                        scope, new(Guid.NewGuid(), _device), CancellationToken.None);
                    lock (_lock)
                    {
                        if (_scope != scope || _disposed)
                            return;
                        _lease = last.LeaseId;
                        lease = _lease ?? Guid.Empty;
                    }
                }
                else
                {
                    // A retry first resends the stored report with its old sequence, then sends a
                    // fresh report with this run's attempt number.
                    if (action == "retry")
                        if (completed is not null)
                            last = await _client.ReportAsync(
                                scope,
                                completed.Report,
                                owner);
                    var observed = action == "read" ? 0 : observedMs;
                    var begin = new BeginProgress(Guid.NewGuid(), _device);
                    var report = new SendProgress(Guid.NewGuid(), _device, lease, attempt, observed, close);
                    // A new report is recorded as pending before sending and is cleared only on
                    // the success path or after a conflict.
                    if (action != "retry")
                    {
                        lock (_lock)
                            _pending = new(begin, report);
                    }
                    last = await _client.ReportAsync(scope, report, owner);
                }
            }
            catch (ProgressConflictException)
            {
                // On conflict, the fallback is the cached receipt or an empty one. A fresh read
                // replaces it if the read succeeds, and read errors are ignored. Then the lease is
                // dropped and the state becomes "unavailable".
                AccountProgressReceipt verified;
                lock (_lock)
                {
                    if (expectedScope is not null && _scope != expectedScope)
                        return;
                    if (_scope is null || _disposed)
                        return;
                    verified = _confirmed ?? new(0, 0, ["yarn"], null, 0);
                }

                try
                {
                    verified = await _client.ReadAsync(scope, CancellationToken.None);
                }
                catch
                {
                }

                lock (_lock)
                {
                    if (expectedScope is not null && _scope != expectedScope)
                        return;
                    if (_scope is null || _disposed)
                        return;
                    // Another run replaced the lease meanwhile, so its outcome stands and this one
                    // is discarded.
                    if (lease != _lease)
                        return;
                    _confirmed = verified;
                    _lease = null;
                    _state = "unavailable";
                    _pending = null;
                }

                return;
            }
            catch (ProgressRestartException)
            {
                // Restart drops only the lease; _confirmed and _pending are kept.
                lock (_lock)
                {
                    if (expectedScope is not null && _scope != expectedScope)
                        return;
                    if (_scope is null || _disposed)
                        return;
                    _lease = null;
                    _state = "restarting";
                }

                return;
            }
            catch (ProgressUnavailableException)
            {
                lock (_lock)
                {
                    if (expectedScope is not null && _scope != expectedScope)
                        return;
                    if (_scope is null || _disposed)
                        return;
                    if (lease != _lease)
                        return;
                    _state = "unavailable";
                }

                return;
            }

            // The receipt is stored only if owner, disposal and lease are unchanged since the
            // request was sent.
            lock (_lock)
            {
                if (expectedScope is not null && _scope != expectedScope)
                    return;
                if (_scope is null || _disposed)
                    return;
                if (lease != _lease)
                    return;
                _confirmed = last;
                _state = "ready";
                if (action == "report" || action == "retry")
                    _pending = null;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // Other failures, including a cancellation caused by the owner token rather than the
            // caller's token, mark the state "unavailable" unless the instance is disposed or the
            // owner moved.
            lock (_lock)
                if (!_disposed)
                {
                    if (expectedScope is null || _scope == expectedScope)
                        _state = "unavailable";
                }
        }
        finally
        {
            _request.Release();
        }
    }

    /// <summary>
    /// Calling this twice is harmless. It cancels client calls that hold the lifetime token, and
    /// later RunAsync calls return without sending.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource lifetime;
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            lifetime = _lifetime;
            _scope = null;
            _confirmed = null;
            _pending = null;
            _lease = null;
            _sequence = 0;
            _state = "disposed";
        }

        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Report is what a retry resends.
    /// </summary>
    private sealed record Pending(BeginProgress Begin, SendProgress Report);
}
