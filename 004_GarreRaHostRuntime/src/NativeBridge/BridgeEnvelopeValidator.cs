using System.Text.Json;

namespace GarreRa.NativeBridge;

/// <summary>
/// Checks shared by every dispatcher before it reads a request's payload.
/// </summary>
public static class BridgeEnvelopeValidator
{
    public static void ValidateWireShape(BridgeEnvelope envelope)
    {
        if (envelope.MessageType is not ("request" or "response" or "event") || string.IsNullOrWhiteSpace(envelope.Name)
            || envelope.Payload.ValueKind != JsonValueKind.Object)
            throw new BridgeProtocolException("bridge.invalid_envelope", "The envelope is malformed.");
    }

    public static void RequireCurrentVersion(BridgeEnvelope envelope)
    {
        if (envelope.Version != BridgeProtocol.CurrentVersion)
            throw new BridgeProtocolException("bridge.invalid_envelope", $"Bridge protocol version {envelope.Version} is not supported.");
    }

    /// <summary>
    /// A request may come without an account (sign-in and device requests), but a context it does
    /// carry must name all three parts; each handler then matches it against the active account.
    /// </summary>
    public static void RequireAccountContext(string name, BridgeAccountContext? context)
    {
        if (context is { IsComplete: false })
            throw new BridgeProtocolException("bridge.account_context_required", $"{name} carries an incomplete account context.");
    }
}
