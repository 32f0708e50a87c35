namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The platform answered, but not in the shape its protocol promises (malformed, oversized or
/// missing fields).
/// </summary>
public sealed class FenlariaApiProtocolException(string message) : Exception(message);
