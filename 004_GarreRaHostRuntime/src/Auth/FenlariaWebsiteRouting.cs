/*
 * Keeps a process-wide website root chosen from the active region route and builds chat links
 * against it.
 */
using System;
using System.Threading;

namespace GarreRa.HostRuntime.Auth;

/// <summary>Resolves accepted FENLARIA routes to the external website.</summary>
internal static class FenlariaWebsiteRouting
{
    internal static readonly Uri DomesticRoot = new("https://domestic.service.example/");
    internal static readonly Uri OverseasRoot = new("https://overseas.service.example/");

    /// <summary>
    /// Starts on the overseas root until SetActive runs; Volatile reads and writes publish changes
    /// across threads.
    /// </summary>
    private static Uri _currentRoot = OverseasRoot;
    internal static Uri CurrentRoot => Volatile.Read(ref _currentRoot);

    /// <summary>
    /// A null route or any API host other than the domestic one gives false.
    /// </summary>
    internal static bool IsDomestic(FenlariaRegionRoute? route) =>
        route?.ApiBaseUri.Host.Equals("domestic.service.example", StringComparison.OrdinalIgnoreCase) == true;

    internal static void SetActive(FenlariaRegionRoute route) =>
        Volatile.Write(ref _currentRoot, IsDomestic(route) ? DomesticRoot : OverseasRoot);

    internal static Uri Chat(long peer) => new(CurrentRoot,
        "message?userId=" + peer.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
