/*
 * Builds redacted one-line diagnostic records for session probing: one for a game-id settings
 * snapshot and one for realtime ticket, connect and heartbeat steps. The Configure, Snapshot and
 * Realtime entry points exist only in builds defining GARRERA_SESSION_PROBE and pass their
 * formatted lines to FenlariaAuthDiagnostics.Write. Every field is mapped to a fixed label or a
 * bounded number, so hosts, error messages and status codes never reach the log verbatim.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using GarreRa.HostRuntime.Privacy;

namespace GarreRa.HostRuntime.Auth;

internal static class FenlariaSessionProbeDiagnostics
{
    internal const string Prefix = "[DEBUG-session-probe-20261011]";

    /// <summary>
    /// Calls and their argument evaluation are compiled out unless GARRERA_SESSION_PROBE is
    /// defined. The Format methods stay callable either way.
    /// </summary>
    [Conditional("GARRERA_SESSION_PROBE")]
    internal static void Configure(ClientWebSocket socket) =>
        socket.Options.CollectHttpResponseDetails = true;

    /// <summary>
    /// Writes the snapshot line under the "session-probe" source with the "snapshot" event.
    /// </summary>
    [Conditional("GARRERA_SESSION_PROBE")]
    internal static void Snapshot(
        SessionProbeSnapshot stage,
        GameIdSettingsSnapshot snapshot) =>
        FenlariaAuthDiagnostics.Write("session-probe", "session-probe", "snapshot",
            FormatSnapshot(stage, snapshot));

    [Conditional("GARRERA_SESSION_PROBE")]
    internal static void Realtime(
        SessionProbePhase phase,
        Uri endpoint,
        int status,
        int attempt,
        Exception error) =>
        FenlariaAuthDiagnostics.Write("session-probe", "session-probe", "realtime",
            FormatRealtime(phase, endpoint, status, attempt, error));

    /// <summary>
    /// Any stage other than AcceptedByHost is reported as "response-validated"; the four snapshot
    /// fields are written with invariant formatting.
    /// </summary>
    internal static string FormatSnapshot(
        SessionProbeSnapshot stage,
        GameIdSettingsSnapshot snapshot) =>
        FormattableString.Invariant(
            $"{Prefix} kind=game-id stage={(stage == SessionProbeSnapshot.AcceptedByHost ? "host-accepted" : "response-validated")} schema={snapshot.SchemaVersion} revision={snapshot.Revision} locations={snapshot.Locations} canConfigure={(snapshot.CanConfigure ? "true" : "false")}");

    internal static string FormatRealtime(
        SessionProbePhase phase,
        Uri endpoint,
        int status,
        int attempt,
        Exception error)
    {
        // Only the four listed hosts are written by name, compared case-insensitively; any other
        // host becomes "other".
        var host = endpoint.Host.ToLowerInvariant() switch
        {
            "realtime.service.example" => "realtime.service.example",
            "domestic.service.example" => "domestic.service.example",
            "session.service.example" => "session.service.example",
            "origin.service.example" => "origin.service.example",
            _ => "other"
        };
        // Every phase other than Ticket and Connect, including undefined values, is labelled
        // "heartbeat".
        var operation = phase switch
        {
            SessionProbePhase.Ticket => "ticket",
            SessionProbePhase.Connect => "connect",
            _ => "heartbeat"
        };
        // Arms are tried in order, so a TaskCanceledException matches OperationCanceledException
        // and becomes "cancelled"; a null error gives "none".
        var category = error switch
        {
            null => "none",
            WebSocketException => "websocket",
            HttpRequestException => "http",
            OperationCanceledException => "cancelled",
            TimeoutException => "timeout",
            JsonException => "json",
            InvalidOperationException => "invalid-operation",
            _ => "other"
        };
        // A zero status is filled from an HttpRequestException that carries a StatusCode, so a 404
        // failure with status 0 still logs status=404.
        if (status == 0 && error is HttpRequestException request
            && request.StatusCode is { } responseStatus)
            status = (int)responseStatus;
        // Values outside 100–599, such as 0 or -1, are written as "none".
        var safeStatus = status is >= 100 and <= 599
            ? status.ToString(CultureInfo.InvariantCulture)
            : "none";
        // Attempt is floored at 1, so attempt 0 or a negative value logs as attempt=1.
        return FormattableString.Invariant(
            $"{Prefix} kind=realtime phase={operation} host={host} status={safeStatus} attempt={Math.Max(1, attempt)} error={category}");
    }
}
