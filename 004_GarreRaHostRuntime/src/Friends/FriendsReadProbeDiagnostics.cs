/*
 * Turns one friends-read observation into a single diagnostic line and writes it under the
 * "friends-probe" labels. Record and DispatchFailure exist only in builds defining
 * GARRERA_SESSION_PROBE. Format is always compiled, has no side effects, and reduces the phase,
 * the exception type and any account error code to fixed tokens. No exception message or unknown
 * code text ever reaches the output. DispatchFailure hands its exception on through Record.
 */
using System.Diagnostics;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Friends;

internal static class FriendsReadProbeDiagnostics
{
    internal const string Prefix = "[DEBUG-friends-read-20261011]";

    /// <summary>
    /// Calls to this method, including their argument evaluation, are compiled out unless
    /// GARRERA_SESSION_PROBE is defined where the call is made.
    /// </summary>
    [Conditional("GARRERA_SESSION_PROBE")]
    internal static void Record(
        FriendsProbePhase phase,
        int status = 0,
        Exception? error = null)
    {
        FenlariaAuthDiagnostics.Write(
            "friends-probe",
            "friends-probe",
            "observation",
            Format(phase, status, error));
    }

    [Conditional("GARRERA_SESSION_PROBE")]
    internal static void DispatchFailure(string requestName, Exception error)
    {
        var phase = requestName == "friends.read"
            ? FriendsProbePhase.HostBoundary
            : FriendsProbePhase.HostBoundary;
        // Status is left at 0 here, so a status can appear only when the error is an
        // HttpRequestException carrying a StatusCode.
        Record(phase, error: error);
    }

    internal static string Format(
        FriendsProbePhase phase,
        int status,
        Exception? error)
    {
        var phaseText = phase switch
        {
            FriendsProbePhase.RelayHttp => "relay-http",
            FriendsProbePhase.RelayProjection => "relay-projection",
            FriendsProbePhase.DirectoryInitial => "directory-initial",
            FriendsProbePhase.FenlariaIdentity => "fenlaria-identity",
            FriendsProbePhase.RelationshipRecheck => "relationship-recheck",
            FriendsProbePhase.DirectoryProjection => "directory-projection",
            _ => "host-boundary"
        };
        // An account code is copied only when it matches one of the listed values, so any other
        // code string becomes "other". Transport failures and cancellation are all reported as
        // friends.read_unavailable.
        var code = error switch
        {
            null => "none",
            AccountBridgeHostException account => account.Code switch
            {
                "friends.read_unavailable" => "friends.read_unavailable",
                "friends.identity_unavailable" => "friends.identity_unavailable",
                "friends.read_transient" => "friends.read_transient",
                "friends.forbidden" => "friends.forbidden",
                "friends.data_invalid" => "friends.data_invalid",
                "friends.invalid_request" => "friends.invalid_request",
                "account.reauthorization_required" =>
                    "account.reauthorization_required",
                _ => "other"
            },
            BridgeProtocolException => "bridge-error",
            HttpRequestException or IOException or OperationCanceledException =>
                "friends.read_unavailable",
            _ => "other"
        };
        // The first matching arm wins, so a TaskCanceledException, which derives from
        // OperationCanceledException, is reported as "cancelled".
        var errorKind = error switch
        {
            null => "none",
            AccountBridgeHostException => "account",
            BridgeProtocolException => "bridge",
            OperationCanceledException => "cancelled",
            HttpRequestException => "http",
            IOException => "io",
            System.Text.Json.JsonException => "json",
            InvalidOperationException => "invalid-operation",
            _ => "other"
        };
        // A status passed by the caller takes precedence. With status 0 and an
        // HttpRequestException whose StatusCode is 503, status becomes 503.
        if (status == 0 && error is HttpRequestException { StatusCode: { } httpStatus })
        {
            status = (int)httpStatus;
        }

        // Only values from 100 to 599 print, in invariant digits. For example, 0 or 42 becomes
        // "none".
        var statusText = status is >= 100 and <= 599
            ? status.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "none";

        // Example output: prefix, then "phase=relay-http status=503 code=friends.read_unavailable
        // error=http outcome=failed".
        return $"{Prefix} phase={phaseText} status={statusText} " +
               $"code={code} error={errorKind} " +
               $"outcome={(error is null ? "completed" : "failed")}";
    }
}
