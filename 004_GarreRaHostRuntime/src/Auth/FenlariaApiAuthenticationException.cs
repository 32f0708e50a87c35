namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The platform or the relay refused the bearer (401/403): the access token must be refreshed,
/// or the account authorized again.
/// </summary>
public sealed class FenlariaApiAuthenticationException(string message) : HttpRequestException(message);
