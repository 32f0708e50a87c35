/*
 * Tracks in-flight asynchronous work as disposable leases, so shutdown can cancel the work and
 * then wait for it to finish. Enter hands out a lease whose token is linked to the caller's token.
 * Close marks the tracker closed, cancels the leases held at that moment, and returns a task that
 * completes once the last lease is disposed. After Close, Enter returns null instead of a lease.
 */
namespace GarreRa.HostRuntime.Lifecycle;

internal sealed class AsyncWorkRetirement
{
    private readonly object _gate = new();
    private readonly HashSet<Lease> _active = [];
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _closed;

    internal bool IsClosed { get { lock (_gate) return _closed; } }
    internal Lease? Enter(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_closed) return null;
            var lease = new Lease(this, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
            _active.Add(lease);
            return lease;
        }
    }
    internal Task Close()
    {
        Lease[] active;
        lock (_gate)
        {
            _closed = true;
            active = [.. _active];
            // With no leases outstanding, no Exit call will ever complete the drain, so it is
            // completed here.
            if (active.Length == 0) _drained.TrySetResult();
        }
        // Cancelling outside the lock keeps registered token callbacks from running while _gate is
        // held.
        foreach (var lease in active) lease.Cancel();
        return _drained.Task;
    }
    private void Exit(Lease lease)
    {
        lock (_gate)
        {
            _active.Remove(lease);
            if (_closed && _active.Count == 0) _drained.TrySetResult();
        }
    }
    internal sealed class Lease : IDisposable
    {
        private readonly AsyncWorkRetirement _owner;
        private readonly CancellationTokenSource _lifetime;
        private int _disposed;
        public Lease(AsyncWorkRetirement owner, CancellationTokenSource lifetime) { _owner = owner; _lifetime = lifetime; Token = _lifetime.Token; }
        internal CancellationToken Token { get; }
        internal bool IsCurrent => !_owner.IsClosed && !Token.IsCancellationRequested;
        /// <summary>
        /// Close can race with Dispose, so a source that is already disposed is ignored. Callback
        /// failures that surface as AggregateException are swallowed too.
        /// </summary>
        internal void Cancel() { try { _lifetime.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { } }
        /// <summary>
        /// The Interlocked flag makes Dispose idempotent, so each lease leaves the active set and
        /// disposes its source once.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) != 0) return; _owner.Exit(this); _lifetime.Dispose(); }
    }
}
