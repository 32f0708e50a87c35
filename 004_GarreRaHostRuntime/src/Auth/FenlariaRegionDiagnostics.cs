/*
 * Formats a region route as one space-separated key=value line and passes it to a caller-supplied
 * sink, or to the auth diagnostics channel when none is given.
 */
using System;

namespace GarreRa.HostRuntime.Auth;

internal static class FenlariaRegionDiagnostics
{
    internal static void WriteRoute(
        FenlariaRegionRoute route,
        Action<string>? sink = null)
    {
        var detail =
            $"source={route.Source} " +
            $"apiHost={route.ApiBaseUri.Host} " +
            $"resourceHost={route.ResourceBaseUri.Host} " +
            $"wsHost={route.EffectiveWebSocketBaseUri.Host}";
        // isCN is appended only for these three sources; a null IsCN prints "unknown", true prints
        // "true".
        if (route.Source is "region-api" or "cache" or "fallback-preflight")
            detail += $" isCN={route.IsCN?.ToString().ToLowerInvariant() ?? "unknown"}";

        Write(detail, sink);
    }

    internal static void Write(
        string detail,
        Action<string>? sink = null)
    {
        // A given sink replaces the default channel entirely, so nothing then reaches
        // FenlariaAuthDiagnostics.
        if (sink is not null)
        {
            sink(detail);
            return;
        }

        FenlariaAuthDiagnostics.Write(
            "region-routing",
            "region-routing",
            "observation",
            detail);
    }
}
