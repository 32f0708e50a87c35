/*
 * Accumulates counts and timings for one chat author read and reports them once, on disposal,
 * through the optional record callback as an OfficialChatAuthorReadDiagnostic. Callers feed it the
 * response status, the requested count, the raw identities payload and each visible entry's
 * timing, and Fail overwrites the outcome code. Every method swallows its own exceptions. Counts
 * are never reset, so repeated Raw or Visible calls add up within one instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class OfficialChatAuthorReadObservation(
    string kind, Action<OfficialChatAuthorReadDiagnostic>? record) : IDisposable
{
    private readonly long _started = Stopwatch.GetTimestamp();
    private string _code = "ok";
    private int? _status;
    private int _requested, _visible, _hidden, _unavailable, _invalidVisible;
    private long? _arrivalAgeMs, _remainingMs;
    private bool _avatarData, _versionMatches;

    internal void Response(HttpStatusCode status)
    {
        try { _status = (int)status; }
        catch { }
    }

    internal void Requested(int count)
    {
        try { _requested = count; }
        catch { }
    }

    internal void ParseFailed()
    {
        try { _code = "parse-failed"; }
        catch { }
    }

    internal void Raw(JsonElement root, string? expectedVersion = null)
    {
        try
        {
            // Only the first 100 entries of an identities array are counted. Entries that are not
            // objects or lack a string state are skipped, and unrecognised states add nothing.
            if (!root.TryGetProperty("identities", out var entries) ||
                entries.ValueKind != JsonValueKind.Array) return;
            foreach (var entry in entries.EnumerateArray().Take(100))
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty("state", out var stateValue) ||
                    stateValue.ValueKind != JsonValueKind.String) continue;
                switch (stateValue.GetString())
                {
                    case "visible":
                        _visible++;
                        // Becomes true once any visible entry carries non-empty avatar data. The
                        // version match works the same way: it becomes true when any visible
                        // entry's identityVersion equals expectedVersion, and stays false when
                        // none is given.
                        _avatarData |= entry.TryGetProperty(
                            "avatarImageData", out var avatar) &&
                            avatar.ValueKind == JsonValueKind.String &&
                            avatar.GetString() is { Length: > 0 };
                        _versionMatches |= expectedVersion is not null &&
                            entry.TryGetProperty("identityVersion", out var version) &&
                            version.ValueKind == JsonValueKind.String &&
                            version.GetString() == expectedVersion;
                        continue;
                    case "hidden": _hidden++; continue;
                    case "unavailable": _unavailable++; break;
                }
            }
        }
        catch { }
    }

    internal void Visible(
        DateTimeOffset observed, DateTimeOffset until, DateTimeOffset now,
        bool current)
    {
        try
        {
            if (!current) _invalidVisible++;
            var age = (long)(now - observed).TotalMilliseconds;
            var remaining = (long)(until - now).TotalMilliseconds;
            // Keeps the worst case across calls: the largest arrival age and the smallest
            // remaining time. An entry observed 2 s ago with 10 s left, then one aged 0.5 s with 4
            // s left, yields 2000 and 4000.
            _arrivalAgeMs = _arrivalAgeMs is { } oldAge ? Math.Max(oldAge, age) : age;
            _remainingMs = _remainingMs is { } oldRemaining ? Math.Min(oldRemaining, remaining) : remaining;
        }
        catch { }
    }

    internal void Fail(Exception error, bool disabled = false)
    {
        try
        {
            // A status already recorded by Response takes precedence over one carried by the
            // exception.
            _status ??= error switch
            {
                AccountBridgeHostException accountFailure => accountFailure.HttpStatus is { } status ? (int)status : null,
                HttpRequestException { StatusCode: { } status } => (int)status,
                _ => null
            };
            // disabled overrides every other code. Cancellation is checked before the status, and
            // any HttpRequestException or IOException counts as http-error even without a status.
            _code = disabled ? "disabled" : error switch
            {
                OperationCanceledException => "cancelled",
                _ when _status is >= 300 => "http-error",
                HttpRequestException or IOException => "http-error",
                AccountBridgeHostException { Code: "communities.unavailable" } => "http-error",
                AccountBridgeHostException { Code: "communities.dataInvalid" } or JsonException or
                    InvalidOperationException or KeyNotFoundException or FormatException or
                    OverflowException => "parse-failed",
                _ => "unclassified"
            };
        }
        catch { }
    }

    public void Dispose()
    {
        try
        {
            // Elapsed time runs from construction to disposal. With no callback nothing is
            // reported.
            record?.Invoke(new(
                kind, _code, _status,
                (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds,
                _requested, _visible, _hidden, _unavailable, _invalidVisible,
                _arrivalAgeMs, _remainingMs, _avatarData, _versionMatches));
        }
        catch { }
    }
}
