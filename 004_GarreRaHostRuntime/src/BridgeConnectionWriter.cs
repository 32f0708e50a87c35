/*
 * Sends bridge envelopes one at a time through a single-slot semaphore. Each "event" envelope is
 * stamped with the next sequence number while the lock is held, so the numbers follow the order of
 * sends.
 */
using System.Threading.Channels;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

internal sealed class BridgeConnectionWriter : IDisposable
{
    private IBridgeConnection connection;
    private readonly SemaphoreSlim writer;
    private long sequence;

    public BridgeConnectionWriter(IBridgeConnection connection)
    {
        this.connection = connection;
        writer = new SemaphoreSlim(1, 1);
    }

    internal async ValueTask SendAsync(BridgeEnvelope envelope, CancellationToken token)
    {
        await writer.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (envelope.MessageType == "event")
            {
                // The number is taken before the send, so a failed send still uses it up; checked
                // throws rather than wrapping past long.MaxValue.
                envelope = envelope with { Sequence = checked(++sequence) };
            }

            await connection.SendAsync(envelope, token).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally keeps a failed send from blocking later senders.
            writer.Release();
        }
    }

    public void Dispose()
    {
        writer.Dispose();
    }
}
