/*
 * Immutable records pair account, achievement and personal-profile display data with the UTC time
 * each was cached; on the account, the avatar data and its own cache time are optional.
 */
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Profiles;
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

internal sealed record OfflineAccountDisplay(
    string DisplayName,
    DateTimeOffset CachedAtUtc,
    string? AvatarImageData = null,
    DateTimeOffset? AvatarCachedAtUtc = null);

internal sealed record OfflineAchievementDisplay(
    AchievementSnapshot Collection,
    DateTimeOffset CachedAtUtc);

internal sealed record OfflinePersonalProfileDisplay(
    JsonElement Payload,
    DateTimeOffset CachedAtUtc);

/// <summary>
/// Remote is nullable, so a local profile snapshot can be held without any remote profile.
/// </summary>
internal sealed record OfflineProfileData(
    LocalProfileSnapshot Local,
    OfflinePersonalProfileDisplay? Remote);
