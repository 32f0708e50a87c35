namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The unread direct messages the overlay's badge shows, for the account generation they were
/// counted under; a count of zero hides the badge.
/// </summary>
public sealed record InformationOverlayDirectUnread(long Generation, int Count);
