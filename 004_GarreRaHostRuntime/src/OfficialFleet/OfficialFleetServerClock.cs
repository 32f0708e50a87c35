/*
 * Corrects the local wall clock by an offset learned from server responses when offset estimation
 * is enabled, and otherwise passes local time straight through. Observe takes a RequestTime from
 * Start, captured before a request, vets the response, and reads server time from a JSON
 * serverTime or the HTTP Date header. It turns the round trip into an offset with an uncertainty.
 * A first reading only becomes a candidate, a second agreeing reading from the same authority
 * within two minutes sets the offset, and later close readings smooth it. GetUtcNow, TimeFailure
 * and Observe share this state under one lock, and any failed check clears it and reports a
 * diagnostic code.
 */
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using System.Net;
using System.Text.Json;

namespace GarreRa.HostRuntime.OfficialFleet;
internal sealed class OfficialFleetServerClock : TimeProvider
{
    internal static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(10);
    private TimeProvider _local;
    private bool _offsetEstimation;
    private readonly object _gate;
    private TimeSpan? _offset;
    private (TimeSpan Midpoint, TimeSpan Uncertainty, string Authority)? _candidate;
    private RequestTime? _anchor;
    private long _acceptedAt;
    private RequestTime? _lastServerAnchor;
    public OfficialFleetServerClock(TimeProvider local, bool enableOffsetEstimation = false)
    { _local = local; _offsetEstimation = enableOffsetEstimation; _gate = new(); DiagnosticCode = "uninitialized"; }
    internal readonly record struct RequestTime(DateTimeOffset Utc, long Tick);
    /// <summary>
    /// Exactly 10 seconds ahead is not yet future; only more than the tolerance counts.
    /// </summary>
    internal static bool IsFuture(DateTimeOffset observed, DateTimeOffset now)
        => observed - now > Tolerance;
    /// <summary>
    /// A deadline passed by 9 seconds is still valid; at 10 seconds it is expired.
    /// </summary>
    internal static bool IsExpired(DateTimeOffset until, DateTimeOffset now)
        => now - until >= Tolerance;
    internal string DiagnosticCode { get; private set; }
    internal RequestTime Start() => new(_local.GetUtcNow(), _local.GetTimestamp());
    public override long GetTimestamp() => _local.GetTimestamp();
    public override long TimestampFrequency => _local.TimestampFrequency;
    public override DateTimeOffset GetUtcNow()
    {
        if (!_offsetEstimation) return _local.GetUtcNow();
        lock (_gate)
        {
            var now = Start();
            if (_anchor is { } a)
            {
                // Compares wall-clock advance with monotonic elapsed time since the anchor, so a
                // local clock jump of over 250 ms discards an offset learned against the old
                // clock.
                var drift = now.Utc - a.Utc - _local.GetElapsedTime(a.Tick, now.Tick);
                if (Math.Abs(drift.TotalMilliseconds) > 250) Reset("identity-clock-changed");
            }
            // An accepted offset lapses two minutes of monotonic time after acceptance, after
            // which uncorrected local time is returned.
            if (_offset.HasValue && _local.GetElapsedTime(_acceptedAt, now.Tick) > TimeSpan.FromMinutes(2))
                Reset("identity-time-stale");
            return now.Utc + (_offset ?? TimeSpan.Zero);
        }
    }
    internal AccountBridgeHostException TimeFailure()
    {
        if (!_offsetEstimation) return new("official_fleet.identity_clock_skew");
        lock (_gate)
        {
            var now = Start();
            // Skew is reported only when no offset is held, the last calibrated anchor is at most
            // two minutes old, and that anchor projected forward differs from local UTC by more
            // than the tolerance; otherwise time is reported invalid.
            var estimated = !_offset.HasValue && _lastServerAnchor is { } s && _local
                .GetElapsedTime(s.Tick, now.Tick) <= TimeSpan.FromMinutes(2) &&
                (now.Utc - (s.Utc + _local.GetElapsedTime(s.Tick, now.Tick))).Duration() > Tolerance;
            return new(estimated ? "official_fleet.identity_clock_skew" : "official_fleet.identity_time_invalid");
        }
    }
    internal static AccountBridgeHostException ErrorFor(TimeProvider clock)
        => clock is OfficialFleetServerClock c ? c.TimeFailure() : new("official_fleet.identity_clock_skew");
    internal void Observe(RequestTime start, HttpResponseMessage response, JsonElement root, Uri expected)
    {
        if (!_offsetEstimation) return;
        lock (_gate)
        {
        var end = Start();
        var roundTrip = _local.GetElapsedTime(start.Tick, end.Tick);
        // Accepts only an absolute https or loopback URL, status 200, no positive Age, a request
        // URI that is absent or equal to expected, a JSON object without duplicate names, and any
        // code equal to integer 0.
        var trustedResponse =
            expected.IsAbsoluteUri && (expected.Scheme == "https" || expected.IsLoopback) &&
            response.StatusCode == HttpStatusCode.OK &&
            !(response.Headers.Age is { Ticks: > 0 }) &&
            (response.RequestMessage?.RequestUri is not { } requestUri || requestUri == expected) &&
            root.ValueKind == JsonValueKind.Object &&
            root.EnumerateObject().Select(p => p.Name)
                .Distinct(StringComparer.Ordinal).Count() == root.EnumerateObject().Count() &&
            (!root.TryGetProperty("code", out var code) ||
             code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var value) && value == 0);
        if (!trustedResponse) { Reset("identity-time-untrusted"); return; }
        // The same jump check as GetUtcNow, applied across the request itself.
        var drift = end.Utc - start.Utc - roundTrip;
        if (Math.Abs(drift.TotalMilliseconds) > 250) { Reset("identity-clock-changed"); return; }
        var rttSlack = TimeSpan.Zero;
        DateTimeOffset serverTime;
        if (root.TryGetProperty("serverTime", out var direct) ||
            (root.TryGetProperty("page", out var page) && page.ValueKind == JsonValueKind.Object &&
             page.TryGetProperty("serverTime", out direct)))
        {
            if (direct.ValueKind != JsonValueKind.String || !direct.TryGetDateTimeOffset(out serverTime) ||
                serverTime.Offset != TimeSpan.Zero) { Reset("identity-time-untrusted"); return; }
        }
        else if (response.Headers.Date is { } date)
        {
            // HTTP Date has one-second granularity; use the middle of the second.
            serverTime = date.AddMilliseconds(500);
            rttSlack = TimeSpan.FromMilliseconds(500);
        }
        else { Reset("identity-time-missing"); return; }
        // A 600 ms round trip via the Date header gives 300 + 500 = 800 ms and passes, while 1.2 s
        // gives 1.1 s and is rejected.
        var uncertainty = roundTrip / 2 + rttSlack;
        if (roundTrip < TimeSpan.Zero || uncertainty > TimeSpan.FromSeconds(1)) { Reset("identity-time-rtt"); return; }
        // Measured against the local midpoint: start .000, end .400, server 12:00:03.200 gives
        // midpoint .200 and an offset of +3 s.
        var observed = serverTime - (start.Utc + (end.Utc - start.Utc) / 2);
        if (observed.Duration() > TimeSpan.FromMinutes(2)) { Reset("identity-time-untrusted"); return; }
        var authority = expected.GetLeftPart(UriPartial.Authority);
        var threshold = uncertainty + TimeSpan.FromMilliseconds(100);
        // Existing 3.0 s, observed 3.2 s ±0.1 (threshold 0.2): the blend of 3.05 is clamped up to
        // 3.1.
        if (_offset is { } existing && (existing - observed).Duration() <= threshold)
            _offset = TimeSpan.FromTicks(Math.Clamp((existing * 0.75 + observed * 0.25).Ticks,
                (observed - uncertainty).Ticks, (observed + uncertainty).Ticks));
        else if (_candidate is { } p && p.Authority == authority && _anchor is { } a &&
                 _local.GetElapsedTime(a.Tick, end.Tick) <= TimeSpan.FromMinutes(2) &&
                 (p.Midpoint - observed).Duration() <= p.Uncertainty + threshold)
        {
            // Intersects both intervals: a candidate at 3.0±0.3 and a reading at 3.4±0.2 give
            // [3.2, 3.3], so the offset is 3.25.
            var low = Max(p.Midpoint - p.Uncertainty, observed - uncertainty);
            var high = Min(p.Midpoint + p.Uncertainty, observed + uncertainty);
            // Disjoint intervals make the newer reading the candidate, while the anchor keeps its
            // earlier time.
            if (low > high) { _candidate = (observed, uncertainty, authority); Report("identity-time-pending"); return; }
            _offset = low + (high - low) / 2;
        }
        else
        {
            // Starts over with this reading as the only candidate, and the anchor opens its
            // two-minute window.
            _offset = null;
            _candidate = (observed, uncertainty, authority);
            _anchor = end;
            Report("identity-time-pending");
            return;
        }
        _candidate = null;
        _anchor = end;
        _acceptedAt = end.Tick;
        // Kept for TimeFailure, because Reset does not clear it.
        _lastServerAnchor = new(end.Utc + _offset.Value, end.Tick);
        Report("identity-time-calibrated");
        }
    }
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    private void Reset(string code)
    { _offset = null; _candidate = null; _anchor = null; Report(code); }
    private void Report(string code)
    {
        // Repeated identical outcomes are logged only once.
        if (DiagnosticCode == code) return;
        DiagnosticCode = code;
        FenlariaAuthDiagnostics.Write("identity-clock", "identity-clock", code, "");
    }
}
