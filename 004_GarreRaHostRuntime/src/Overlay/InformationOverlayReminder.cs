namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// A reminder shown on the overlay, with the same label, title and body as its desktop card.
/// IsCurrent is asked again while it shows, so a reminder whose cause has gone is dropped.
/// </summary>
public sealed record InformationOverlayReminder(Guid Id, string Label, string Title, string Body, Func<bool> IsCurrent);
