using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// Checks shared by the device settings dispatchers. Shape failures throw
/// <see cref="BridgeProtocolException"/>; payload failures throw <see cref="FormatException"/>.
/// </summary>
internal static class LocalSettingsRequest
{
    /// <summary>
    /// Device settings belong to this device, not to an account, so a request carrying an account
    /// context is refused.
    /// </summary>
    internal static void Validate(BridgeEnvelope request)
    {
        BridgeEnvelopeValidator.ValidateWireShape(request);
        BridgeEnvelopeValidator.RequireCurrentVersion(request);
        if (request.MessageType != "request" || request.AccountContext is not null)
            throw new BridgeProtocolException("bridge.invalid_envelope", "A device settings request must be a request without an account.");
    }

    /// <summary>
    /// The payload must be an object holding <c>schemaVersion</c> 1, every required name and at
    /// least <paramref name="minimumOptional"/> of the optional names; any other name, and any
    /// name given twice, is rejected. Names compare ordinally.
    /// </summary>
    internal static void Fields(JsonElement payload, string[] required, string[] optional, int minimumOptional = 0)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = payload.EnumerateObject().Select(static p => p.Name).ToArray();
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || !payload.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number
            || !schema.TryGetInt32(out var version) || version != 1
            || required.Any(name => !names.Contains(name, StringComparer.Ordinal))
            || names.Any(name => name != "schemaVersion" && !required.Contains(name, StringComparer.Ordinal) && !optional.Contains(name, StringComparer.Ordinal))
            || names.Count(name => optional.Contains(name, StringComparer.Ordinal)) < minimumOptional)
            throw Invalid();
    }

    internal static bool Boolean(JsonElement payload, string name, bool current) =>
        !payload.TryGetProperty(name, out var value) ? current
        : value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean()
        : throw Invalid();

    internal static string Text(JsonElement payload, string name, string current) =>
        !payload.TryGetProperty(name, out var value) ? current
        : value.ValueKind == JsonValueKind.String ? value.GetString()!
        : throw Invalid();

    internal static long Integer(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number : throw Invalid();

    internal static FormatException Invalid() => new("The settings request is malformed.");
}
