/*
 * Dispatches bridge envelope requests, raises envelopes through EventReady, and is disposable.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

public interface IBridgeRequestDispatcher : IDisposable
{
    event Action<BridgeEnvelope>? EventReady;

    /// <summary>
    /// Returns a ValueTask of a dispatch batch, and the cancellation token is optional.
    /// </summary>
    ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken cancellationToken = default);
}
