/*
 * One catalog entry as an immutable record; JsonRequired makes System.Text.Json reject input that
 * lacks Unlocked.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

public sealed record FenlariaAchievementItem(
    string Id,
    string Name,
    string? Title,
    string? Description,
    string? Condition,
    string? ImageUrl,
    string? Rarity,
    string Type,
    [property: JsonRequired] bool Unlocked,
    DateTimeOffset? UnlockedAtUtc,
    decimal? CurrentValue,
    decimal? TargetValue,
    int DisplayOrder);
