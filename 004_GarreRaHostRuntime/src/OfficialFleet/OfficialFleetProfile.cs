/*
 * Immutable record of a fleet profile's optional descriptions and labels, member count, language
 * and tag arrays, and image URLs, with logo and background defaulting to null.
 */
namespace GarreRa.HostRuntime.OfficialFleet;

internal sealed record OfficialFleetProfile(
	string? BannerUrl,
	int? MemberCount,
	string? RsiDescription,
	string? FenlariaSupplementalDescription,
	string? PrimaryFocusLabel,
	string? SecondaryFocusLabel,
	string[] LanguageLabels,
	string? OrganizationModelLabel,
	string? CommitmentLabel,
	string? RoleplayLabel,
	string? ArchetypeLabel,
	string[] Tags,
	string? LogoUrl = null,
	string? BackgroundUrl = null);
