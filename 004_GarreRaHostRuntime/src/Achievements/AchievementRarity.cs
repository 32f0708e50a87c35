/*
 * Holds achievement rarity data read from JSON: a percentage and a tier label per achievement key.
 * ForCelebration looks up both values for one achievement, and Validate throws
 * InvalidDataException when the data breaks its shape rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

public sealed record AchievementRarity(
    int SchemaVersion,
    int WindowDays,
    int ActiveAccounts,
    DateTimeOffset ComputedAt,
    Dictionary<string, int> Percentages,
    [property: JsonRequired] Dictionary<string, string> Tiers)
{
    internal (string Tier, int? Percent) ForCelebration(string id, int rank)
    {
        // Ranked achievements use keys like "abc-3" for rank 3; a rank of zero or below uses the
        // bare id.
        var key = rank > 0 ? FormattableString.Invariant($"{id}-{rank}") : id;
        // Either value comes back null when the key is absent.
        return (Tiers.GetValueOrDefault(key), Percentages.TryGetValue(key, out var p) ? (int?)p : null);
    }

    public void Validate()
    {
        // Keys must be 1 to 64 ASCII letters, digits or hyphens, and values must be 0 to 10000.
        // Every tier key must also be in Percentages, and fewer than 50 accounts allows no
        // percentages.
        if (SchemaVersion != 1 || WindowDays != 30 || ActiveAccounts < 0 ||
            ComputedAt <= DateTimeOffset.UnixEpoch || ComputedAt.Offset != TimeSpan.Zero ||
            ComputedAt > DateTimeOffset.UtcNow.AddMinutes(5) || Percentages == null ||
            Percentages.Count > 256 || (ActiveAccounts < 50 && Percentages.Count != 0) ||
            Percentages.Any(p => p.Key.Length is < 1 or > 64 ||
                p.Key.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-') ||
                p.Value is < 0 or > 10000) || Tiers == null || Tiers.Count > 256 ||
            Tiers.Any(t => !Percentages.ContainsKey(t.Key) ||
                t.Value is not ("rare" or "veryRare")))
            throw new InvalidDataException("Invalid achievement rarity.");
    }
}
