namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The overlay entitlements a platform session carries, each valid within its own window. It fails
/// closed: an entitlement counts only inside its window, and no snapshot means none.
/// </summary>
public sealed record FenlariaOverlayEntitlementSnapshot(IReadOnlyList<FenlariaOverlayEntitlement> Entitlements)
{
    public IReadOnlyList<string> ResolveActive(DateTimeOffset now) =>
        [.. Entitlements.Where(e => e.StartsAt <= now && now < e.ExpiresAt).Select(e => e.Id).Distinct(StringComparer.Ordinal)];
}

public sealed record FenlariaOverlayEntitlement(string Id, DateTimeOffset StartsAt, DateTimeOffset ExpiresAt);
