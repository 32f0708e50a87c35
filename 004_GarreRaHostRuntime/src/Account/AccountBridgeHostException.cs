using System.Net;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Keeps sanitized account bridge failures distinct from networking faults.
/// </summary>
internal sealed class AccountBridgeHostException(
    string code,
    bool retryable = false,
    HttpStatusCode? status = null,
    string? membershipUpdatedAt = null) : Exception(code)
{
    /// <summary>
    /// The code also becomes the exception message, so Message and Code always match.
    /// </summary>
    internal string Code { get; } = code;

    internal bool Retryable { get; } = retryable;

    internal HttpStatusCode? HttpStatus { get; } = status;

    internal string? MembershipUpdatedAt { get; } = membershipUpdatedAt;
}
