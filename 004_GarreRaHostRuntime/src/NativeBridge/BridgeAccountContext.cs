using System.Text.Json.Serialization;

namespace GarreRa.NativeBridge;

/// <summary>
/// The account a request speaks for: the environment (production, development, local), the
/// sign-in authority and the subject within it.
/// </summary>
public sealed record BridgeAccountContext(string Environment, string Authority, string Subject)
{
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Environment) && !string.IsNullOrWhiteSpace(Authority) && !string.IsNullOrWhiteSpace(Subject);
}

/// <summary>
/// The text form of a context sent to the relay in the <c>GarreRa-Account</c> header.
/// </summary>
public static class BridgeAccountContextCodec
{
    public static string Format(BridgeAccountContext context) =>
        string.Join(';', Uri.EscapeDataString(context.Environment), Uri.EscapeDataString(context.Authority), Uri.EscapeDataString(context.Subject));
}
