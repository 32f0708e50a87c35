/*
 * Presents a bounded queue of bridge envelopes as a ChannelReader. Its capacity counts both
 * pending items and items taken but not yet finished. A one-slot bool channel that drops extra
 * writes acts as a readiness signal: TryWrite sets it, and it is drained whenever the pending list
 * empties, so WaitToReadAsync wakes readers only when work may exist. A reader that takes an item
 * must call CompleteRequest when done to free the slot. Complete stops new writes and completes
 * the signal channel.
 */
using System.Threading.Channels;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Lifecycle;

internal sealed class BridgeActivityWaitQueue : ChannelReader<BridgeEnvelope>
{
    private readonly object _gate = new();
    private readonly int _workerCount;
    private readonly int _queuedCapacity;
    private readonly LinkedList<BridgeEnvelope> _pending = new();
    private readonly Channel<bool> _ready;
    private bool _completed;
    private int _running;

    public BridgeActivityWaitQueue(int workerCount, int queuedCapacity)
    {
        _workerCount = workerCount;
        _queuedCapacity = queuedCapacity;
        _ready = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { SingleReader = false, SingleWriter = false, FullMode = BoundedChannelFullMode.DropWrite });
    }

    internal bool TryWrite(BridgeEnvelope request)
    {
        lock (_gate)
        {
            // With 2 workers and a queued capacity of 3, five items pending or running cause a
            // sixth write to be refused.
            if (_completed || _pending.Count + _running >= _workerCount + _queuedCapacity) return false;
            _pending.AddLast(request);
            _ready.Writer.TryWrite(true);
            return true;
        }
    }

    public override bool TryRead(out BridgeEnvelope item)
    {
        lock (_gate)
        {
            var next = _pending.First;
            if (next is null) { item = null!; return false; }
            item = next.Value;
            _pending.RemoveFirst();
            _running++;
            // Clearing the signal once the list is empty keeps WaitToReadAsync from reporting work
            // that is gone. A reader that loses a race still just gets false from TryRead.
            if (_pending.Count == 0) _ready.Reader.TryRead(out _);
            return true;
        }
    }

    /// <summary>
    /// Pulls out pending items whose token is already cancelled, keeping their order, and returns
    /// them to the caller. Running items are not touched and keep their slots.
    /// </summary>
    internal IReadOnlyList<BridgeEnvelope> RemoveCancelled(Func<BridgeEnvelope, CancellationToken> tokenFor)
    {
        lock (_gate)
        {
            var removed = new List<BridgeEnvelope>();
            for (var item = _pending.First; item is not null;)
            {
                var next = item.Next;
                if (tokenFor(item.Value).IsCancellationRequested)
                {
                    removed.Add(item.Value);
                    _pending.Remove(item);
                }
                item = next;
            }
            if (_pending.Count == 0) _ready.Reader.TryRead(out _);
            return removed;
        }
    }

    public override ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default) => _ready.Reader.WaitToReadAsync(cancellationToken);

    internal void CompleteRequest()
    {
        lock (_gate) _running--;
    }

    internal void Complete()
    {
        lock (_gate)
        {
            _completed = true;
            // After completion, WaitToReadAsync returns false once any remaining signal is
            // consumed, so readers can drain what is pending and then stop.
            _ready.Writer.TryComplete();
        }
    }
}
