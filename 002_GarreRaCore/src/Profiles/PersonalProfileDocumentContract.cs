namespace GarreRa.Core.Profiles;

/// <summary>
/// A whole personal profile as the platform returns it. The public achievements and their count
/// are present only in a visitor's view; a negative count means the count is unknown.
/// </summary>
public sealed record PersonalProfileDocumentContract(
    bool IsPublic,
    string Visibility,
    long Revision,
    int AvatarStyle,
    string? WallpaperId,
    PersonalProfilePagePresentationContract? Presentation,
    PersonalProfileIdentityContract Identity,
    PersonalProfileContentContract Content,
    PersonalProfileFleetAffiliationContract? FleetAffiliation,
    string FleetAffiliationStatus,
    PersonalProfileHangarContract? Hangar,
    PersonalProfileGameplayStatisticsUpdateRequestContract? GameplayStatistics,
    bool IsGameplayStatisticsPublic,
    PersonalProfilePublicAchievementContract[]? PublicAchievements = null,
    int? AchievementCount = null);

/// <summary>
/// The ships a profile shows: each ship code with its name and how many are held.
/// </summary>
public sealed record PersonalProfileHangarContract(PersonalProfileHangarShipContract[] Ships);

public sealed record PersonalProfileHangarShipContract(string Code, string? Name, int Count);
