namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// A saved read of one overlay source: the party room or the community it came from.
/// </summary>
public sealed record InformationOverlaySourceSnapshot(
    InformationOverlayRoomSnapshot? Room,
    InformationOverlayCommunityContent? Community);

/// <summary>A party room as the overlay names it.</summary>
public sealed record InformationOverlayRoomSnapshot(string Code, string Title);
