/*
 * Runs an asynchronous body at most once, on demand, and retires it by calling a stop action and
 * then waiting for the body to end. Start launches the body in the background and reports whether
 * it is still running or finished without fault. RetireAsync closes the driver, invokes stop,
 * waits on the start task, and completes the exit task with any failures it collected. Completion
 * returns the exit task once retirement has begun, and the start task before that.
 */
namespace GarreRa.HostRuntime.Lifecycle;

internal sealed class DeferredAsyncDriver(Func<Task> run, Action stop)
{
    private readonly object _gate = new();
    private TaskCompletionSource? _started;
    private TaskCompletionSource? _exit;
    private bool _closed;

    internal bool IsStarted { get { lock (_gate) return _started is not null; } }
    internal Task Completion { get { lock (_gate) return _exit?.Task ?? _started?.Task ?? Task.CompletedTask; } }
    internal bool Start()
    {
        TaskCompletionSource started;
        lock (_gate)
        {
            if (_closed) return false;
            // A second Start reports the outcome of the first instead of running the body again.
            if (_started is not null) return !_started.Task.IsFaulted;
            started = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _started = started;
        }
        _ = RunAsync(started);
        // Checks again after launching, because a body that fails synchronously has already
        // faulted the start task and closed the driver by this point.
        lock (_gate) return !_closed && !started.Task.IsFaulted;
    }
    private async Task RunAsync(TaskCompletionSource started)
    {
        Task? original = null;
        // If retirement comes before the body begins, run is never invoked and the start task
        // simply completes. On failure the driver closes, and the task's inner exceptions are used
        // when available so they are not wrapped twice.
        try { bool closed; lock (_gate) closed = _closed; if (!closed) { original = run(); await original.ConfigureAwait(false); } started.TrySetResult(); }
        catch (Exception exception) { lock (_gate) _closed = true; if (original?.Exception is { } aggregate) started.TrySetException(aggregate.InnerExceptions); else started.TrySetException(exception); }
    }
    internal Task RetireAsync()
    {
        TaskCompletionSource exit; Task started;
        lock (_gate)
        {
            if (_exit is not null) return _exit.Task;
            _closed = true;
            exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _exit = exit;
            started = _started?.Task ?? Task.CompletedTask;
        }
        _ = DrainAsync(started, exit);
        return exit.Task;
    }
    private async Task DrainAsync(Task started, TaskCompletionSource exit)
    {
        var failures = new List<Exception>();
        // stop runs before the wait so the body can notice it and finish. Failures from both stop
        // and the body are gathered into one faulted exit task.
        try { stop(); } catch (Exception exception) { failures.Add(exception); }
        try { await started.ConfigureAwait(false); } catch (Exception exception) { if (started.Exception is { } aggregate) failures.AddRange(aggregate.InnerExceptions); else failures.Add(exception); }
        if (failures.Count == 0) exit.TrySetResult(); else exit.TrySetException(failures);
    }
}
