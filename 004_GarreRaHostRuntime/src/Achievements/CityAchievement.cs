/*
 * Records for city achievements: an observation that checks its own fields, the same observation
 * tied to an account and generation, and a receipt whose Validate checks the earned-at snapshot
 * and then the newly earned list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

public sealed record CityObservation(
    int SchemaVersion,
    string HandleHash,
    string City,
    string Evidence)
{
    /// <summary>
    /// Kept out of the JSON because it is computed from the fields; it needs a 64-character
    /// lowercase hex hash and one of two evidence sources.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => SchemaVersion is 1 &&
        HandleHash is { Length: 64 } &&
        HandleHash.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')) &&
        GarreRa.Core.Achievements.JourneyAchievementPolicy.IsToken(City) &&
        Evidence is "RequestLocationInventory" or "PLAYER_LOCATION";
}

internal sealed record CityArrivalEvidence(
    BridgeAccountContext Owner,
    long Generation,
    CityObservation Observation);

public sealed record CityAchievementReceipt(
    int SchemaVersion,
    Dictionary<string, DateTimeOffset> EarnedAt,
    string[] NewlyEarned,
    Dictionary<string, int>? Progress = null)
{
    public AchievementSnapshot Snapshot => new(SchemaVersion, EarnedAt, Progress);

    public void Validate()
    {
        Snapshot.Validate();
        // The newly earned list may hold at most five IDs, with no duplicates, and each must be
        // known and present in EarnedAt; ["a","a"] fails because it has one distinct entry against
        // a length of two.
        if (NewlyEarned is null || NewlyEarned.Length > 5 ||
            NewlyEarned.Distinct().Count() != NewlyEarned.Length ||
            NewlyEarned.Any(id => !GarreRa.Core.Achievements.JourneyAchievementPolicy.IsKnown(id) ||
                !EarnedAt.ContainsKey(id)))
        {
            throw new InvalidDataException("Invalid city receipt.");
        }
    }
}
