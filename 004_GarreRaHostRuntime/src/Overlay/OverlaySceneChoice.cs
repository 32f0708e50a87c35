/*
 * Pairs a revisioned scene mode and optional code with roster preferences, which start empty.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Overlay;

internal sealed record OverlaySceneChoice(long Revision = 0, string Mode = "auto", string? Code = null)
{
    public InformationOverlayRosterPreferences Roster { get; init; } = InformationOverlayRosterPreferences.Empty;
}
