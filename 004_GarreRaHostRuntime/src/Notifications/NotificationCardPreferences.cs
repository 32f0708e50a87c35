namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Device-wide card preferences in <c>notification-cards.v1.json</c>: three switches and nothing
/// that names a source. The default (1, true, true, false) is the state nobody has switched off.
/// </summary>
internal sealed record NotificationCardPreferences(
    int SchemaVersion,
    bool SocialCardsEnabled,
    bool OrganizationCardsEnabled,
    bool ShowDuringQuiet);
