/*
 * Tracks the outcome of one announcement read as an ambient scope. Constructing an instance makes
 * it current for the async flow, and Dispose restores whichever scope was current before, so
 * nested scopes unwind in order. The static Sending and Response hooks update the current scope's
 * status without a reference to it, and do nothing when no scope is active. Fail takes a status
 * from the exception if none was recorded and maps the error to a short code.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class OfficialAnnouncementReadObservation : IDisposable
{
    private static readonly AsyncLocal<OfficialAnnouncementReadObservation?> Active = new();
    /// <summary>
    /// Captured by the field initializer before the constructor body replaces Active, which lets
    /// Dispose put the outer scope back.
    /// </summary>
    private readonly OfficialAnnouncementReadObservation? _previous = Active.Value;
    private readonly long _started = Stopwatch.GetTimestamp();

    internal string Code { get; private set; } = "ok";
    internal int? Status { get; private set; }
    internal long ElapsedMs => (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds;

    internal OfficialAnnouncementReadObservation() => Active.Value = this;

    internal static void Sending()
    {
        try
        {
            var current = Active.Value;
            // Clears any status from an earlier send in the same scope, so only the latest
            // response is reported.
            if (current is not null) current.Status = null;
        }
        catch
        {
        }
    }

    internal static void Response(HttpStatusCode status)
    {
        try
        {
            var current = Active.Value;
            if (current is null) return;
            current.Status = (int)status;
        }
        catch
        {
        }
    }

    internal void Fail(Exception error)
    {
        Status ??= error switch
        {
            HttpRequestException { StatusCode: { } status } => (int)status,
            AccountBridgeHostException { HttpStatus: { } status } => (int)status,
            _ => null,
        };
        // Order matters: cancellation and stale generation are checked first, then any recorded
        // status of 300 or more, and only then account codes. An AccountBridgeHostException with
        // code communities.notAllowed and HttpStatus 403 therefore becomes http-error. With
        // communities.dataInvalid, a status of 200 gives parse-failed and no status gives invalid.
        Code = error switch
        {
            OperationCanceledException or TimeoutException => "timeout",
            NativeBridge.BridgeStaleGenerationException => "stale-generation",
            _ when Status >= 300 => "http-error",
            AccountBridgeHostException { Code: "communities.notAllowed" } => "notAllowed",
            AccountBridgeHostException { Code: "communities.dataInvalid" } => Status is >= 200 and <= 299 ? "parse-failed" : "invalid",
            AccountBridgeHostException { Code: "communities.identityUnavailable" } => "identityUnavailable",
            AccountBridgeHostException { Code: "account.reauthorization_required" } => "reauthorization-required",
            AccountBridgeHostException { Code: "communities.refreshRequired" } => "reference-expired",
            AccountBridgeHostException { Code: "communities.announcementsChanged" } => "conflict",
            AccountBridgeHostException { Code: "communities.upgradeRequired" } => "upgrade-required",
            AccountBridgeHostException { Code: "communities.notFound" } => "not-found",
            AccountBridgeHostException { Code: "communities.unavailable" } => "unavailable",
            AccountBridgeHostException => "unclassified",
            JsonException or InvalidDataException or InvalidOperationException or
                KeyNotFoundException or FormatException or OverflowException => "parse-failed",
            HttpRequestException or IOException => "network",
            _ => "unclassified",
        };
    }

    public void Dispose() => Active.Value = _previous;
}
