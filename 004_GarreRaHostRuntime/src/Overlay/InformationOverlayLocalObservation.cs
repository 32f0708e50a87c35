/*
 * Carries an observation state string, an optional handle and a game-log session snapshot;
 * Unavailable is one shared "unavailable" value with no handle and an empty session.
 */
namespace GarreRa.HostRuntime.Overlay;

public sealed record InformationOverlayLocalObservation(
    string State,
    string? Handle,
    GarreRa.HostRuntime.Presence.GameLogSessionSnapshot Session)
{
    public static InformationOverlayLocalObservation Unavailable { get; } = new(
        "unavailable",
        null,
        GarreRa.HostRuntime.Presence.GameLogSessionSnapshot.Empty);
}
