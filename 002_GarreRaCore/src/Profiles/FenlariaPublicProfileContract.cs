namespace GarreRa.Core.Profiles;

/// <summary>Public header of a profile owner.</summary>
public sealed record FenlariaPublicProfileContract(
    string Subject,
    string? DisplayName,
    string? AvatarUrl);
