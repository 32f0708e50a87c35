using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Catalog;

/// <summary>
/// Routes the missions and blueprints catalogue: each request name is the reader's own operation
/// and its payload the reader's input. The catalogue is public, so no account is asked for. Without
/// a reader (the API base is not an HTTPS origin) every read answers catalog.unavailable.
/// Error codes: catalog.invalid_request, catalog.context_changed, catalog.rate_limited and
/// catalog.unavailable.
/// </summary>
internal sealed class CatalogBridgeDispatcher(FenlariaCatalogReader? reader, Func<long> generation) : IBridgeRequestDispatcher
{
    /// <summary>
    /// Every reply goes back in the response batch, so this dispatcher raises no events.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    internal static bool Handles(string name) => FenlariaCatalogReader.Operations.Contains(name);

    internal static string[] Capabilities => [.. FenlariaCatalogReader.Operations];

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        try
        {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (request.MessageType != "request" || !Handles(request.Name)) return Error(request, "catalog.invalid_request");
            if (request.SessionGeneration < 0 || request.SessionGeneration != generation()) return Error(request, "catalog.context_changed");
            if (reader is null) return Error(request, "catalog.unavailable");
            var result = await reader.ReadAsync(request.Name, request.Payload, cancellationToken).ConfigureAwait(false);
            return new(BridgeEnvelope.Response(request, result), Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>());
        }
        catch (CatalogReadException error) { return Error(request, error.Code); }
        catch (Exception error) when (error is BridgeProtocolException or ArgumentException or JsonException)
        {
            return Error(request, "catalog.invalid_request");
        }
        catch (ObjectDisposedException) { return Error(request, "catalog.unavailable"); }
    }

    /// <summary>
    /// A rate limit or an unavailable catalogue may pass, so those two are retryable.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Catalogue read refused.",
            code is "catalog.rate_limited" or "catalog.unavailable")), Array.Empty<BridgeEnvelope>());

    /// <summary>
    /// The reader belongs to the start, which disposes it.
    /// </summary>
    public void Dispose() { }
}
