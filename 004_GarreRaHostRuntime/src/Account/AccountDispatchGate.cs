namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Orders account dispatches. Shared entries run side by side; every other entry runs alone. A
/// waiting barrier (non-reorderable) keeps its place in the queue, while reorderable entries
/// queued before it are taken by priority, highest first, then in arrival order.
/// </summary>
internal sealed class AccountDispatchGate : IDisposable
{
    private readonly object _gate = new();
    private readonly List<Waiter> _queue = [];
    private int _shared;
    private bool _exclusive;
    private long _arrivals;
    private bool _disposed;

    internal ValueTask<IAsyncDisposable> EnterAsync(bool shared, CancellationToken token) =>
        EnterAsync(new AccountDispatchAccess(shared, false, AccountDispatchPriority.Normal), token);

    internal ValueTask<IAsyncDisposable> EnterAsync(AccountDispatchAccess access, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Waiter waiter;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            waiter = new Waiter(this, access, _arrivals++);
            _queue.Add(waiter);
            Grant();
            if (waiter.Completion.Task.IsCompletedSuccessfully) return ValueTask.FromResult<IAsyncDisposable>(waiter);
        }
        return WaitAsync(waiter, token);
    }

    private async ValueTask<IAsyncDisposable> WaitAsync(Waiter waiter, CancellationToken token)
    {
        await using (token.Register(() => Abandon(waiter, new OperationCanceledException(token))))
            return await waiter.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// A projection slot is a shared slot taken without waiting. It is refused while the gate is
    /// disposed, while an exclusive entry runs, or while a barrier waits, so a projection never
    /// overtakes a queued barrier.
    /// </summary>
    internal bool TryEnterProjection(out IAsyncDisposable slot, out CurrentProjectionReason reason)
    {
        lock (_gate)
        {
            reason = _disposed ? CurrentProjectionReason.gateDisposed
                : _exclusive ? CurrentProjectionReason.gateBarrierRunning
                : _queue.Exists(static waiter => !waiter.Access.Reorderable) ? CurrentProjectionReason.gateNonReorderableQueued
                : CurrentProjectionReason.none;
            if (reason != CurrentProjectionReason.none)
            {
                slot = null!;
                return false;
            }
            var waiter = new Waiter(this, new AccountDispatchAccess(true, true, AccountDispatchPriority.Foreground), _arrivals++);
            _shared++;
            waiter.Completion.TrySetResult(waiter);
            slot = waiter;
            return true;
        }
    }

    /// <summary>
    /// Records how many shared entries run and how many wait.
    /// </summary>
    internal void Observe(AccountCurrentDiagnostics diagnostic)
    {
        lock (_gate)
        {
            diagnostic.Readers = _shared;
            diagnostic.QueuedShared = _queue.Count(static waiter => waiter.Access.Shared);
        }
    }

    private void Abandon(Waiter waiter, Exception reason)
    {
        lock (_gate)
        {
            if (!_queue.Remove(waiter)) return;
            waiter.Completion.TrySetException(reason);
            Grant();
        }
    }

    private void Release(Waiter waiter)
    {
        lock (_gate)
        {
            if (waiter.Access.Shared) _shared--;
            else _exclusive = false;
            Grant();
        }
    }

    /// <summary>
    /// Grants waiters in order while they fit. Called with the lock held.
    /// </summary>
    private void Grant()
    {
        while (_queue.Count > 0 && !_disposed)
        {
            var next = Next();
            if (_exclusive || !next.Access.Shared && _shared > 0) return;
            _queue.Remove(next);
            if (next.Access.Shared) _shared++;
            else _exclusive = true;
            next.Completion.TrySetResult(next);
        }
    }

    private Waiter Next()
    {
        var barrier = _queue.FindIndex(static waiter => !waiter.Access.Reorderable);
        if (barrier == 0) return _queue[0];
        var candidates = barrier < 0 ? _queue : _queue.GetRange(0, barrier);
        return candidates.OrderByDescending(static waiter => waiter.Access.Priority).ThenBy(static waiter => waiter.Arrival).First();
    }

    public void Dispose()
    {
        Waiter[] waiting;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            waiting = [.. _queue];
            _queue.Clear();
        }
        foreach (var waiter in waiting) waiter.Completion.TrySetException(new ObjectDisposedException(nameof(AccountDispatchGate)));
    }

    private sealed class Waiter(AccountDispatchGate owner, AccountDispatchAccess access, long arrival) : IAsyncDisposable
    {
        private int _released;
        internal AccountDispatchAccess Access { get; } = access;
        internal long Arrival { get; } = arrival;
        internal TaskCompletionSource<IAsyncDisposable> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release(this);
            return ValueTask.CompletedTask;
        }
    }
}
