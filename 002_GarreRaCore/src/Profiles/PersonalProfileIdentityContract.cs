/*
 * Two sealed positional records carry a profile's identity and fleet affiliation, and trailing
 * optional values default to null.
 */
namespace GarreRa.Core.Profiles;

public sealed record PersonalProfileIdentityContract(
    string Callsign,
    string GameId,
    string? AvatarAssetId = null);

/// <summary>
/// Only FleetName is non-nullable, and FleetCode through PositionColor must still be passed, even
/// as null.
/// </summary>
public sealed record PersonalProfileFleetAffiliationContract(
    string FleetName,
    string? FleetCode,
    string? FleetLogoAssetId,
    string? PositionTitle,
    string? PositionColor,
    string? LogoImageData = null,
    string? Kind = null,
    string? LogoUrl = null);
