namespace GarreRa.Core.Profiles;

/// <summary>
/// The signed-in member's own account profile as the platform keeps it: how the account presents
/// itself and the preferences it chose (a locale and a time zone id; null when none is chosen).
/// </summary>
public sealed record FenlariaSelfProfileContract(
    string Subject,
    string DisplayName,
    string? CallSign,
    string? Locale,
    string? TimeZone);
