/*
 * Holds a resolved region route: API and resource base addresses, where it came from, when it was
 * resolved, and optional WebSocket and confirmation data.
 */
using System;

namespace GarreRa.HostRuntime.Auth;

internal sealed record FenlariaRegionRoute(
    Uri ApiBaseUri,
    Uri ResourceBaseUri,
    string Source,
    DateTimeOffset ResolvedAt,
    Uri? WebSocketBaseUri = null,
    bool? IsCN = null,
    DateTimeOffset? ConfirmedAt = null)
{
    /// <summary>
    /// With no WebSocket base set, the resource base is used instead, and the chosen address is
    /// then normalized.
    /// </summary>
    internal Uri EffectiveWebSocketBaseUri =>
        FenlariaEnvironmentSettings.NormalizeWebSocketBase(WebSocketBaseUri ?? ResourceBaseUri);
}
