/*
 * Maps exceptions from a profile read to sanitized codes. A 401 requires reauthorization and a 403
 * is forbidden. Timeouts, throttling, server errors, HTTP errors without a status, I/O,
 * cancellation and a temporarily unavailable refresh become retryable transient failures.
 * Protocol, JSON, data and regex-timeout errors mark invalid data, and any other exception gives
 * null. Directory turns the same result into one directory code that is retryable only for
 * transient failures.
 */
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Converts one failed identity-owned profile GET into a stable resource failure.
/// </summary>
internal static class AccountProfileReadFailures
{
    internal static AccountBridgeHostException? Classify(Exception error)
    {
        const string reauthorize = "account.reauthorization_required";
        const string unavailable = "profile.read_unavailable";
        const string invalid = "profile.data_invalid";
        const string forbidden = "profile.read_forbidden";
        return error switch
        {
            FenlariaRefreshTemporarilyUnavailableException => Transient(),
            HttpRequestException { StatusCode: { } status } => status switch
            {
                HttpStatusCode.Unauthorized => new AccountBridgeHostException(reauthorize),
                HttpStatusCode.Forbidden => new AccountBridgeHostException(forbidden),
                HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                or >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599 => Transient(),
                _ => new AccountBridgeHostException(unavailable),
            },
            HttpRequestException => Transient(),
            FenlariaApiProtocolException or JsonException or InvalidDataException or RegexMatchTimeoutException => new(invalid),
            IOException or OperationCanceledException or TimeoutException => Transient(),
            _ => null,
        };
    }

    private static AccountBridgeHostException Transient() => new("profile.read_transient", true);

    internal static AccountBridgeHostException? Directory(Exception error)
    {
        var failure = Classify(error);
        // An error that Classify does not recognize gives null here too.
        return failure is null
            ? null
            : new("profile.directory_unavailable", failure.Code == "profile.read_transient" && failure.Retryable);
    }
}
