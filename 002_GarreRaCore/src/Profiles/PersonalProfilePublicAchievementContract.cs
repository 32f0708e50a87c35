using System;

namespace GarreRa.Core.Profiles;

/// <summary>
/// Publicly safe achievement entry.  It exposes only the achievement identity and time;
/// implementation events and evidence never appear in this contract.
/// </summary>
public sealed record PersonalProfilePublicAchievementContract
{
    /// <summary>
    /// Only the identity and earning time are carried here.
    /// </summary>
    public PersonalProfilePublicAchievementContract(
        string Id,
        DateTimeOffset EarnedAt)
    {
        this.Id = Id;
        this.EarnedAt = EarnedAt;
    }

    public string Id { get; init; }
    /// <summary>
    /// DateTimeOffset keeps the offset, so the earned time stays unambiguous across time zones.
    /// </summary>
    public DateTimeOffset EarnedAt { get; init; }
}
