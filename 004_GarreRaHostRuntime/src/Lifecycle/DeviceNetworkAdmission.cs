namespace GarreRa.HostRuntime.Lifecycle;

/* Gates peer-network work for one selected account. Policy is checked inside
 * admission because leases can outlive the code that entered foreground mode.
 * Callers keep the returned lease owner alive; dispose it only after its work
 * has stopped. Network pause waits for active leases. */
public sealed class DeviceNetworkAdmission
{
    /* Policy is evaluated on every admission and currency check; a throwing
     * policy refuses admission. */
    private readonly Func<bool> _allowed;

    /* Guards active and pause epochs together. */
    private readonly object _gate = new();

    /* Set while outbound work is paused. Pause waits for active leases; the
     * epoch is replaced on the first admission after a completed pause. */
    private TaskCompletionSource? _pause;
    private bool _paused;
    private volatile bool _retired;
    private AsyncWorkRetirement _epoch = new();
    internal static DeviceNetworkAdmission Unavailable { get; } =
        new(() => false);

    internal DeviceNetworkAdmission(Func<bool> allowed)
    {
        _allowed = allowed;
    }

    private bool Allowed()
    {
        try
        {
            return _allowed();
        }
        catch
        {
            return false;
        }
    }

    /* Returns a lease owner, or null when admission is refused. Dispose it
     * once its work has stopped. */
    public Lease? Enter(
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Policy is checked under the lock on every entry, so a policy change refuses new work
            // even mid-epoch.
            if (_retired || !Allowed())
            {
                return null;
            }

            if (_paused)
            {
                // While a pause is still draining, or its drain faulted, admission stays refused.
                if (_pause?.Task.IsCompletedSuccessfully != true)
                {
                    return null;
                }

                // The drained epoch was closed, so resuming needs a fresh one; leases from the old
                // epoch stay non-current.
                _epoch = new AsyncWorkRetirement();
                _pause = null;
                _paused = false;
            }

            var work = _epoch.Enter(token);
            // The epoch can refuse entry, for example when the token is cancelled, which also
            // yields null.
            return work is null ? null : new Lease(this, work, _epoch);
        }
    }

    internal Task PauseAsync()
    {
        TaskCompletionSource pause;
        AsyncWorkRetirement epoch;
        lock (_gate)
        {
            // Concurrent pauses share one drain; the pause ends only when an admission after its
            // completion replaces the epoch.
            if (_pause is not null)
            {
                return _pause.Task;
            }

            _paused = true;
            epoch = _epoch;
            pause = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pause = pause;
        }
        // The epoch captured under the lock is drained, so a later resume cannot redirect this
        // wait.
        _ = Drain(epoch, pause);
        return pause.Task;
    }

    private static async Task Drain(
        AsyncWorkRetirement epoch,
        TaskCompletionSource completion)
    {
        try
        {
            await epoch.Close().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    internal Task RetireAsync()
    {
        lock (_gate)
        {
            // Retirement blocks every future Enter, including the resume path, before the final
            // drain starts.
            _retired = true;
        }
        return PauseAsync();
    }

    /* Holds one admitted unit of work in the current epoch. Network pause or
     * retirement invalidates the lease. */
    public sealed class Lease : IDisposable
    {
        /* Dispose releases this epoch's active registration without touching a
         * later epoch. */
        private readonly DeviceNetworkAdmission _owner;
        private readonly AsyncWorkRetirement.Lease _work;
        private int _disposed;

        internal Lease(
            DeviceNetworkAdmission owner,
            AsyncWorkRetirement.Lease work,
            object epoch)
        {
            _owner = owner;
            _work = work;
            Epoch = epoch;
        }

        /* Identifies the admission epoch that issued this lease. */
        internal object Epoch { get; }
        public CancellationToken Token => _work.Token;

        /* Pause closes the epoch asynchronously, so Token can remain
         * uncanceled while this lease is no longer current. */
        public bool IsCurrent =>
            Volatile.Read(ref _disposed) == 0 &&
            _work.IsCurrent &&
            !_owner._retired &&
            _owner.Allowed();

        public void RequireCurrent()
        {
            if (!IsCurrent)
            {
                // The token is attached even when it is not cancelled, because the lease can go
                // stale before its epoch finishes closing.
                throw new OperationCanceledException(Token);
            }
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so the epoch registration is released exactly
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _work.Dispose();
            }
        }
    }
}
