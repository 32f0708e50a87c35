using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.NativeBridge;

/// <summary>
/// One message on the bridge: a request from the front end, the host's response to it, or an event.
/// Instances come from the static factories; a response copies the request's name, correlation and
/// generation.
/// </summary>
public sealed record BridgeEnvelope
{
    public int Version { get; init; } = BridgeProtocol.CurrentVersion;
    public string MessageType { get; init; } = "request";
    public string Name { get; init; } = "";
    public string? CorrelationId { get; init; }
    public long SessionGeneration { get; init; }
    public long Sequence { get; init; }
    public BridgeAccountContext? AccountContext { get; init; }
    /// <summary>
    /// Undefined when a request came without one.
    /// </summary>
    public JsonElement Payload { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BridgeError? Error { get; init; }

    public static BridgeEnvelope Request(string name, string correlationId, long sessionGeneration, object? payload) =>
        new() { Name = name, CorrelationId = correlationId, SessionGeneration = sessionGeneration, Payload = BridgePayload.From(payload) };

    /// <summary>
    /// A successful response that keeps the request's account context.
    /// </summary>
    public static BridgeEnvelope Response(BridgeEnvelope request, object? payload) =>
        Response(request, payload, null, true);

    /// <summary>
    /// A successful response carrying <paramref name="accountContext"/>; when that is null the
    /// request's context is kept only if <paramref name="keepRequestContext"/> is set.
    /// </summary>
    public static BridgeEnvelope Response(BridgeEnvelope request, object? payload,
        BridgeAccountContext? accountContext, bool keepRequestContext) =>
        Reply(request, "ok") with
        {
            Payload = BridgePayload.From(payload),
            AccountContext = accountContext ?? (keepRequestContext ? request.AccountContext : null),
        };

    public static BridgeEnvelope ErrorResponse(BridgeEnvelope request, BridgeError error) =>
        Reply(request, "error") with { Error = error };

    public static BridgeEnvelope CancelledResponse(BridgeEnvelope request) =>
        Reply(request, "cancelled") with { Error = new BridgeError("bridge.cancelled", "The request was cancelled.") };

    public static BridgeEnvelope Event(string name, long sessionGeneration, long sequence, object? payload) =>
        new() { MessageType = "event", Name = name, SessionGeneration = sessionGeneration, Sequence = sequence, Payload = BridgePayload.From(payload) };

    private static BridgeEnvelope Reply(BridgeEnvelope request, string status) => new()
    {
        MessageType = "response",
        Name = request.Name,
        CorrelationId = request.CorrelationId,
        SessionGeneration = request.SessionGeneration,
        AccountContext = request.AccountContext,
        Payload = BridgePayload.Empty,
        Status = status,
    };
}
