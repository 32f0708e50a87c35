namespace GarreRa.Core.Profiles;

/// <summary>
/// Editable content of a personal profile. The members after AvailabilityWindows are optional and
/// default to null when omitted.
/// </summary>
public sealed record PersonalProfileContentContract(
    bool ShowOnlineTime,
    string OnlineTimeStart,
    string OnlineTimeEnd,
    string ActivityRhythm,
    string Introduction,
    string[] SkilledRoles,
    string[] SupportCapabilities,
    string[] ParticipationInterests,
    string[] ShipWishlist,
    string[] FavoriteShipCodes,
    PersonalProfileModuleContract[] Modules,
    string? AvailabilityTimeZoneId,
    PersonalProfileAvailabilityWindowContract[]? AvailabilityWindows,
    string? PresenceIntent = null,
    PersonalProfileShowcaseContract[]? Showcases = null,
    string[]? AchievementShowcase = null,
    string[]? FavoriteShowcaseExtra = null,
    string? MainRole = null,
    Dictionary<string, string>? FavoriteShowcaseExtras = null);

/// <summary>
/// One weekly availability window; Days lists the weekdays it applies to.
/// </summary>
public sealed record PersonalProfileAvailabilityWindowContract(
    int[] Days,
    string StartTime,
    string EndTime);
