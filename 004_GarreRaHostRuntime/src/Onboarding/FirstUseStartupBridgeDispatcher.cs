/*
 * Answers the one startup read request from the browser bridge with a three-field eligibility
 * summary from the reader. DispatchAsync checks envelope shape, protocol version and session
 * generation, then requires a payload of exactly one member, schemaVersion equal to 1. Generation
 * and disposal are checked before and after the read, so a session change during it yields
 * context_changed rather than stale data.
 */
using GarreRa.NativeBridge;
using System.Text.Json;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Exposes only the safe startup eligibility summary ahead of account
/// status. Browser-originated requests may not invoke mode side
/// effects, update commits, raw Setup locators, or raw phase/reason
/// storage. A generation change or failed read reports an uncommitted,
/// non-cached discard state rather than guessing.
/// </summary>
public sealed class FirstUseStartupBridgeDispatcher : IBridgeRequestDispatcher
{
    /// <summary>Advertised only after authenticated subscription proof.</summary>
    public const string Capability = "onboarding.startup.v1";

    /// <summary>Protected-envelope request name.</summary>
    public const string ReadRequest = "onboarding.startup.read";

    private readonly FirstUseStartupReader _reader;
    private readonly Func<long> _generation;
    /// <summary>
    /// Set by Dispose; once true, every later dispatch reports context_changed without reading.
    /// </summary>
    private bool _disposed;

    internal FirstUseStartupBridgeDispatcher(
        FirstUseStartupReader reader,
        Func<long> generation)
    {
        _reader = reader;
        _generation = generation;
    }

    /// <summary>Subscription-owned; ordered there rather than here.</summary>
    public event Action<BridgeEnvelope>? EventReady
    {
        add { }
        remove { }
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken token = default)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            // A negative generation is refused outright, even when the generation delegate returns
            // the same negative value.
            if (_disposed ||
                request.SessionGeneration < 0 ||
                request.SessionGeneration != _generation())
                return ValueTask.FromResult(Error(
                    request, "firstUse.context_changed"));
            // For example, {"schemaVersion":1} passes, while {"schemaVersion":1,"x":0} fails the
            // member count and {"schemaVersion":1.5} fails TryGetInt32.
            if (request.MessageType != "request" ||
                request.AccountContext is not null ||
                request.Name != ReadRequest ||
                request.Payload.ValueKind != JsonValueKind.Object ||
                request.Payload.EnumerateObject().Count() != 1 ||
                !request.Payload.TryGetProperty(
                    "schemaVersion", out var schema) ||
                schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out var version) ||
                version != 1)
                return ValueTask.FromResult(Error(
                    request, "firstUse.invalid_request"));

            var observation = _reader.Read();
            // The session may have moved on while the reader ran, so a result from a superseded
            // generation is dropped.
            token.ThrowIfCancellationRequested();
            if (_disposed ||
                request.SessionGeneration != _generation())
                return ValueTask.FromResult(Error(
                    request, "firstUse.context_changed"));
            return ValueTask.FromResult(new BridgeDispatchBatch(
                BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    eligibility = observation.Eligibility,
                    reason = observation.Reason,
                    hasProgress = observation.HasProgress
                }), []));
        }
        catch (OperationCanceledException)
        {
            // AccountContext is cleared so the cancelled reply echoes no account context, as Error
            // does.
            return ValueTask.FromResult(new BridgeDispatchBatch(
                BridgeEnvelope.CancelledResponse(
                    request with { AccountContext = null }), []));
        }
        catch
        {
            // Any other exception, from the validators or the reader, becomes invalid_request, and
            // its detail is not returned.
            return ValueTask.FromResult(Error(
                request, "firstUse.invalid_request"));
        }
    }

    /// <summary>
    /// Both error codes share one fixed message, so the code alone tells context_changed from
    /// invalid_request.
    /// </summary>
    private static BridgeDispatchBatch Error(
        BridgeEnvelope request,
        string code) =>
        new(BridgeEnvelope.ErrorResponse(
            request with { AccountContext = null },
            new BridgeError(
                code, "Setup display could not be checked.")), []);

    public void Dispose()
    {
        _disposed = true;
    }
}
