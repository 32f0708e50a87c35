/*
 * Maps friends-read failures to AccountBridgeHostException codes: an HTTP status goes to a code,
 * and a transport exception goes to a status or to a transient failure. Only
 * "friends.read_transient" is flagged retryable.
 */
using System.Net;
using System.Net.Http;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Friends;

internal static class FriendsReadFailures
{
    internal static AccountBridgeHostException FromStatus(HttpStatusCode status)
    {
        // Example: 503 falls in 500–599 and becomes transient and retryable, 404 becomes
        // "friends.read_unavailable", and 401 becomes "friends.identity_unavailable".
        return (int)status switch
        {
            401 => new AccountBridgeHostException("friends.identity_unavailable"),
            403 => new AccountBridgeHostException("friends.forbidden"),
            408 or 429 or >= 500 and < 600 => new AccountBridgeHostException(
                "friends.read_transient",
                retryable: true),
            _ => new AccountBridgeHostException("friends.read_unavailable")
        };
    }

    internal static AccountBridgeHostException FromTransport(
        Exception error,
        CancellationToken token)
    {
        // A cancelled token throws here, so cancellation is not reported as a friends failure.
        token.ThrowIfCancellationRequested();
        // An HttpRequestException with a status goes to FromStatus. One without a status, a
        // refresh-unavailable error and any other exception become transient.
        return error is FenlariaRefreshTemporarilyUnavailableException ||
            error is HttpRequestException { StatusCode: null }
                ? new AccountBridgeHostException("friends.read_transient", retryable: true)
                : error is HttpRequestException { StatusCode: { } status }
                    ? FromStatus(status)
                    : new AccountBridgeHostException("friends.read_transient", retryable: true);
    }
}
