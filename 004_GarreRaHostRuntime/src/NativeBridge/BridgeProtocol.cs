/*
 * Holds the bridge's shared protocol pieces: the envelope version and JSON options, the error
 * record and exceptions that dispatchers turn into error responses, conversion of any payload to a
 * JSON element, and the interface that sends envelopes out.
 */
using System.Text.Json;

namespace GarreRa.NativeBridge;

public static class BridgeProtocol
{
    /// <summary>
    /// The envelope version this host speaks; a request of another version is refused.
    /// </summary>
    public const int CurrentVersion = 1;

    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Retryable is false unless set; the marketplace dispatcher sets it only for
/// marketplace.unavailable.
/// </summary>
public sealed record BridgeError(string Code, string Message, bool Retryable = false);

public class BridgeProtocolException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class BridgeStaleGenerationException(long requestGeneration, long hostGeneration)
    : Exception($"Request generation {requestGeneration} is not the host generation {hostGeneration}.")
{
    public long RequestGeneration { get; } = requestGeneration;
    public long HostGeneration { get; } = hostGeneration;
}

public static class BridgePayload
{
    public static JsonElement Empty { get; } = JsonSerializer.SerializeToElement(new { });

    /// <summary>
    /// A JsonElement is cloned so that it stays valid apart from its document; null becomes the
    /// empty object; anything else is serialized with web defaults.
    /// </summary>
    public static JsonElement From(object? value) => value switch
    {
        null => Empty,
        JsonElement element => element.Clone(),
        _ => JsonSerializer.SerializeToElement(value, value.GetType(), BridgeProtocol.JsonOptions),
    };
}

public static class BridgeRequestPolicy
{
    /// <summary>
    /// Matches exactly these four names, case-sensitively.
    /// </summary>
    public static bool IsActivityWait(string name) =>
        name is "social.wait" or "communities.wait" or "officialFleet.wait" or "officialFleet.waitRuntimeActivity";
}

public interface IBridgeConnection
{
    ValueTask SendAsync(BridgeEnvelope envelope, CancellationToken cancellationToken);
}
