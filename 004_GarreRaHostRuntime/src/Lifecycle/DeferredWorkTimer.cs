namespace GarreRa.HostRuntime.Lifecycle;

/* Owns the timer object while constructor assignment races disposal.
 * Clock or scheduler exceptions are propagated because a timer that cannot be
 * installed is a setup failure rather than successful deferred work. */
internal sealed class DeferredWorkTimer(
    TimeProvider clock,
    Func<Task> callback,
    TimeSpan dueTime,
    TimeSpan period) : ITimer
{
    private readonly object _gate = new();
    private readonly AsyncWorkRetirement _callbacks = new();
    private ITimer? _timer;
    private TaskCompletionSource? _construction;
    private Task? _retirement;
    private Exception? _failure;
    private bool _ready;
    private bool _closed;

    /* Serializes construction without publishing an incomplete timer.
     * Disposal may run while CreateTimer is registering the callback; it waits
     * for the constructor to return the timer, then disposes that same object. */
    internal bool Start()
    {
        TaskCompletionSource created;
        lock (_gate)
        {
            if (_closed)
            {
                return false;
            }

            if (_construction is not null)
            {
                // A second caller never builds another timer; it sees true only once the first
                // start finished and published a live timer.
                return _construction.Task.IsCompleted && _ready;
            }

            created = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _construction = created;
        }

        try
        {
            // The timer is created with infinite due time so no callback can fire before _timer
            // and _ready are published; Change arms it afterwards.
            var timer = clock.CreateTimer(
                state => _ = InvokeAsync(),
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            lock (_gate)
            {
                _timer = timer;
                // The constructor can finish after RetireAsync has closed the timer; publishing it
                // anyway lets DrainAsync dispose this same object instead of leaking it.
                _ready = !_closed;
                if (_closed)
                {
                    return false;
                }
            }

            if (!timer.Change(dueTime, period))
            {
                throw new InvalidOperationException(
                    "Deferred timer could not start.");
            }

            lock (_gate)
            {
                return !_closed;
            }
        }
        catch (ObjectDisposedException) when (IsClosed)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Only the first failure is kept; later ones lose the exchange and are never reported.
            Interlocked.CompareExchange(ref _failure, exception, null);
            Dispose();
            throw;
        }
        finally
        {
            // Released in every path so DrainAsync, which awaits this task, cannot hang on a
            // failed or abandoned start.
            created.TrySetResult();
        }
    }

    private bool IsClosed
    {
        get
        {
            lock (_gate)
            {
                return _closed;
            }
        }
    }

    /* Holds callback work until shutdown completes. Failure is retained for the
     * timer owner instead of becoming an unobserved callback exception. */
    private async Task InvokeAsync()
    {
        AsyncWorkRetirement.Lease? work;
        lock (_gate)
        {
            if (_closed || !_ready)
            {
                return;
            }

            // Enter is taken under the same lock that sets _closed, so no callback is admitted
            // after RetireAsync has begun closing.
            work = _callbacks.Enter();
        }

        using (work)
        {
            // A null lease means the callback set is already closed, so this tick is dropped.
            if (work is null)
            {
                return;
            }

            try
            {
                await callback().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Interlocked.CompareExchange(ref _failure, exception, null);
                // A failing callback retires the whole timer; the exception surfaces through
                // RetireAsync instead of as an unobserved task fault.
                Dispose();
            }
        }
    }

    /* Forwards to the installed timer.
     * Operations on a closed (possibly disposed) timer are ignored. */
    public bool Change(TimeSpan dueTime, TimeSpan period)
    {
        ITimer? current;
        lock (_gate)
        {
            current = _closed || !_ready ? null : _timer;
        }

        return current?.Change(dueTime, period) ?? false;
    }

    /* Closes admission before waiting for construction and callback drain.
     * Dispose is synchronous for ITimer, while ownership retains a task. */
    internal Task RetireAsync()
    {
        TaskCompletionSource completion;
        Task construction;
        lock (_gate)
        {
            // Retirement is idempotent: every caller shares the first retirement task and its
            // outcome.
            if (_retirement is not null)
            {
                return _retirement;
            }

            _closed = true;
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _retirement = completion.Task;
            construction = _construction?.Task ?? Task.CompletedTask;
        }

        var callbacks = _callbacks.Close();
        _ = DrainAsync(construction, callbacks, completion);
        return completion.Task;
    }

    /* Prevents construction or the callback from outliving retirement.
     * The first timer/callback failure is reported exactly once. */
    private async Task DrainAsync(
        Task construction,
        Task callbacks,
        TaskCompletionSource completion)
    {
        Exception? failure = null;
        // Waiting for construction first ensures the timer that Start is still creating is the one
        // disposed here.
        await construction.ConfigureAwait(false);
        try
        {
            ITimer? timer;
            lock (_gate)
            {
                timer = _timer;
            }

            if (timer is not null)
            {
                await timer.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        // Callbacks are drained after the timer is disposed, so no new tick can enter while the
        // drain waits.
        await callbacks.ConfigureAwait(false);
        // A disposal error takes precedence over a stored callback failure.
        failure ??= Volatile.Read(ref _failure);
        if (failure is null)
        {
            completion.TrySetResult();
        }
        else
        {
            completion.TrySetException(failure);
        }
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(RetireAsync());
    }

    /* Fire-and-forget shutdown for compatibility with synchronous hosts. */
    public void Dispose()
    {
        // Reading task.Exception observes the fault, so a failed retirement does not raise an
        // unobserved task exception.
        _ = RetireAsync().ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

}
