namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The platform refused a request as too frequent (HTTP 429); RetryAfter is the wait its
/// Retry-After header asked for, when it gave one.
/// </summary>
public sealed class FenlariaApiRateLimitException(TimeSpan? retryAfter) : Exception("The platform limited the request rate.")
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
