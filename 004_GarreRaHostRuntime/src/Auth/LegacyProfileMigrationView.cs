using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// Preview or status of importing an older account's profile. State is "previewed" while a preview
/// waits for confirmation (until ExpiresAt), "completed" once the remote import is done, or a
/// status such as "selectionAlreadyCompleted", "localPreviewRequired" or "localApplyRequired".
/// Version 1 choices carry SelectedContent; version 2 choices carry the full Presentation.
/// </summary>
public sealed record LegacyProfileMigrationView(
    string State,
    string? PreviewId = null,
    string? SourceGameId = null,
    long SourceRevision = 0,
    long TargetRevision = 0,
    DateTimeOffset? ExpiresAt = null,
    bool Conflict = false,
    LegacyProfileMigrationSummary? Source = null,
    LegacyProfileMigrationSummary? Target = null,
    long? CompletedRevision = null,
    LegacyProfileImportChoices? Choices = null,
    string? AvatarPreview = null,
    LegacyProfileSelectedContent? SelectedContent = null,
    LegacyProfilePresentation? Presentation = null);

/// <summary>A short summary of the source or target profile shown in the preview.</summary>
public sealed record LegacyProfileMigrationSummary(
    string? CallSign,
    string? Introduction,
    int Modules,
    int Favorites,
    long? PlayTimeSeconds);

/// <summary>The whole display content of the older profile, imported by version 2 choices.</summary>
public sealed record LegacyProfilePresentation(
    string CallSign,
    int AvatarStyle,
    string? WallpaperId,
    PersonalProfileContentContract Content);
