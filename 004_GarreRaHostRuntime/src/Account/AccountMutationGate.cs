/*
 * Wraps a dispatch gate: shared leases go straight to callers, while WaitAsync stores an exclusive
 * lease in a field that Release later disposes, and the optional callback runs after each
 * exclusive entry.
 */
namespace GarreRa.HostRuntime.Account;

internal sealed class AccountMutationGate(Action? onExclusiveEntered = null) : IDisposable
{
    private readonly AccountDispatchGate _gate = new();
    private IAsyncDisposable? _exclusive;

    internal ValueTask<IAsyncDisposable> EnterSharedAsync(CancellationToken token) => _gate.EnterAsync(true, token);
    internal async Task WaitAsync(CancellationToken token = default)
    {
        var lease = await _gate.EnterAsync(false, token).ConfigureAwait(false);
        _exclusive = lease;
        Entered();
    }

    internal Task<bool> WaitAsync(int milliseconds, CancellationToken token) => WaitAsync(TimeSpan.FromMilliseconds(milliseconds), token);
    internal async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        var entry = _gate.EnterAsync(false, deadline.Token);
        // The timeout starts only if entry did not complete at once, so a gate that is free right
        // away always succeeds.
        if (!entry.IsCompletedSuccessfully) deadline.CancelAfter(timeout);
        try
        {
            var lease = await entry.ConfigureAwait(false);
            _exclusive = lease;
            Entered();
            return true;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation caused only by the deadline means a timeout and returns false; the
            // caller's own cancellation propagates.
            return false;
        }
    }

    private void Entered()
    {
        // If the callback throws, the exclusive lease is released before the exception propagates.
        try { onExclusiveEntered?.Invoke(); }
        catch { Release(); throw; }
    }

    /// <summary>
    /// Exchange means a second Release finds null and does nothing.
    /// </summary>
    internal void Release() =>
        Interlocked.Exchange(ref _exclusive, null)?.DisposeAsync().GetAwaiter().GetResult();
    public void Dispose() => _gate.Dispose();
}
