using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// An event of the local game session for the overlay's event notifications, such as a death and
/// respawn or a play reminder; Type is the notification type the overlay filters on. IsCurrent is
/// asked again before it shows.
/// </summary>
public sealed record LocalGameOverlayNotice(
    Guid Id,
    OverlayEventNotificationTypes Type,
    string Title,
    string Detail,
    DateTimeOffset OccurredAt,
    Func<bool> IsCurrent);
