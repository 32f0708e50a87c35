namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// A rally call shown as a banner on the overlay until it is cleared by its id or stops being
/// current.
/// </summary>
public sealed record RallyBannerNotice(Guid Id, string Title, string Body, DateTimeOffset? ExpiresAt, Func<bool> IsCurrent);
