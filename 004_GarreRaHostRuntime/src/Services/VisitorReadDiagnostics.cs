/*
 * Records per-visit profile-read markers in a capped log file when the environment flag is "1".
 * Begin opens an async-flow-local observation with its own sequence number, Select tags it with a
 * route, and Write appends one formatted line per phase; disposing the returned scope restores the
 * outer observation. Codes are mapped to fixed labels, and log write errors are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace GarreRa.HostRuntime.Services;

/// <summary>Redacted per-visit profile path markers enabled only by a non-secret flag.</summary>
internal static class VisitorReadDiagnostics
{
    internal const string EnvironmentKey = "GARRERA_VISITOR_READ_DIAGNOSTICS";
    /// <summary>
    /// AsyncLocal keeps each asynchronous flow's observation separate, so concurrent visits don't
    /// share a route or sequence.
    /// </summary>
    private static readonly AsyncLocal<Observation?> Current = new();
    private static readonly object Gate = new();
    private static long _sequence;

    internal enum Route { Unresolved, LegacyMember, FenlariaMember, MarketTrader }
    internal enum Phase { Enter, RouteSelected, Sending, Response, Failed, Completed }

    /// <summary>
    /// The flag is read on every call and only the exact value "1" enables logging; the sequence
    /// advances only when enabled. Dispose the result to restore the previous observation,
    /// including in nested use.
    /// </summary>
    internal static IDisposable Begin()
    {
        var previous = Current.Value;
        var enabled = Environment.GetEnvironmentVariable(EnvironmentKey) == "1";
        Current.Value = enabled
            ? new Observation(Interlocked.Increment(ref _sequence))
            : null;
        Write(Phase.Enter);
        return new Scope(previous);
    }

    internal static void Select(Route route)
    {
        var observation = Current.Value;
        // With logging disabled the route is dropped, and the following Write does nothing.
        if (observation != null) observation.Route = route;
        Write(Phase.RouteSelected);
    }

    internal static void Write(Phase phase, int status = 0, string? code = null)
    {
        var observation = Current.Value;
        // Returns with no file access when no observation is active.
        if (observation == null) return;
        try
        {
            var line = Format(observation.Sequence, observation.Route, phase, status, code);
            Append(Path.Combine(HostDataRoot.CurrentRoot, "visitor-read-diagnostics.log"), line);
        }
        catch { }
    }

    /// <summary>
    /// Undefined enum values log as Unresolved or Failed, statuses outside 100–599 as 0, and a
    /// negative sequence as 0.
    /// </summary>
    internal static string Format(long sequence, Route route, Phase phase, int status, string? code) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{DateTimeOffset.UtcNow:O} sample={Math.Max(0L, sequence)} route={(Enum.IsDefined(route) ? route : Route.Unresolved)} phase={(Enum.IsDefined(phase) ? phase : Phase.Failed)} http={(status is >= 100 and <= 599 ? status : 0)} code={SafeCode(code)}");

    /// <summary>
    /// Unlisted codes become "other", so a raw server code never reaches the log.
    /// </summary>
    private static string SafeCode(string? code) => code switch
    {
        "communities.refreshRequired" => "stale_reference",
        "profile.visitor_not_visible" => "visitor_denied",
        "profile.visitor_rate_limited" => "visitor_rate_limited",
        "profile.visitor_identity_unavailable" => "identity_unavailable",
        "profile.visitor_unavailable" => "visitor_unavailable",
        "users.invalid_request" => "invalid_request",
        "transport" => "transport",
        "cancelled" => "cancelled",
        null => "none",
        _ => "other"
    };

    /// <summary>
    /// The lock serializes appends within the process. A file of up to 128 KiB keeps its last 255
    /// lines plus the new one, giving at most 256 records; a larger file is replaced by the new
    /// line alone.
    /// </summary>
    internal static void Append(string path, string line)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            const int maximumBytes = 128 * 1024;
            const int maximumRecords = 256;
            var lines = File.Exists(path) && new FileInfo(path).Length <= maximumBytes
                ? File.ReadAllLines(path).TakeLast(maximumRecords - 1)
                : Enumerable.Empty<string>();
            File.WriteAllLines(path, lines.Append(line));
        }
    }

    internal static readonly HttpRequestOptionsKey<bool> VisitorRequest =
        new("GarreRa.VisitorDiagnosticRequest");

    private sealed class Observation
    {
        public Observation(long sequence) => Sequence = sequence;
        internal long Sequence { get; }
        internal Route Route { get; set; }
    }

    private sealed class Scope : IDisposable
    {
        private readonly Observation? _previous;
        public Scope(Observation? previous) => _previous = previous;
        /// <summary>
        /// Restores the observation that was current when the scope began.
        /// </summary>
        public void Dispose() => Current.Value = _previous;
    }
}
