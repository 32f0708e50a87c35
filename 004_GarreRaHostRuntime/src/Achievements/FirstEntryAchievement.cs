/*
 * Defines the stored shapes for first-entry evidence and achievement snapshots, and the checks
 * that accept them. Observations keep only a SHA-256 hash of the normalized handle. A snapshot is
 * checked for size, key format, timestamp range, progress bounds and rank consistency.
 * MergeConfirmed combines a confirmed snapshot with a newer one and validates the result again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using GarreRa.Core.Achievements;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

public sealed record FirstEntryObservation(
    int SchemaVersion,
    string HandleHash,
    string Channel,
    string ServerState = "connected")
{
    /// <summary>
    /// Trims and invariant-lowercases the handle before hashing, so " Bob " and "bob" give the same
    /// 64-character lowercase hex string.
    /// </summary>
    public static string HashHandle(string handle) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(handle.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// Left out of JSON. Requires schema 1, exactly 64 lowercase hex characters (the HashHandle
    /// form), and a channel and server state that the policy accepts.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => SchemaVersion == 1 && HandleHash is { Length: 64 } &&
                           HandleHash.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f') &&
                           FirstEntryAchievementPolicy.CanUnlock(true, true, Channel, ServerState);
}

internal sealed record FirstEntryEvidence(
    BridgeAccountContext Owner,
    long Generation,
    FirstEntryObservation Observation);

public sealed record AchievementSnapshot(
    int SchemaVersion,
    Dictionary<string, DateTimeOffset> EarnedAt,
    Dictionary<string, int>? Progress = null)
{
    internal AchievementSnapshot MergeConfirmed(AchievementSnapshot next)
    {
        // Timestamps already confirmed here override those in next. Progress is null only if both
        // sides lack it; otherwise each key keeps the larger value, so 3 here and 5 in next gives
        // 5. The merged result may throw from Validate.
        var earned = new Dictionary<string, DateTimeOffset>(next.EarnedAt);
        foreach (var (id, at) in EarnedAt) earned[id] = at;
        Dictionary<string, int>? progress = Progress is null && next.Progress is null
            ? null
            : new Dictionary<string, int>(Progress ?? new Dictionary<string, int>());
        if (next.Progress is not null)
            foreach (var (key, value) in next.Progress)
                progress![key] = Math.Max(progress.GetValueOrDefault(key), value);
        var merged = new AchievementSnapshot(1, earned, progress);
        merged.Validate();
        return merged;
    }

    public void Validate()
    {
        // Keys must be 1 to 64 ASCII letters, digits or hyphens. Times must be after the Unix
        // epoch and at most five minutes ahead of now.
        if (SchemaVersion != 1 || EarnedAt is null || EarnedAt.Count > 256 ||
            EarnedAt.Any(static p => p.Key.Length is < 1 or > 64 ||
                                     p.Key.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-') ||
                                     p.Value <= DateTimeOffset.UnixEpoch || p.Value > DateTimeOffset.UtcNow.AddMinutes(5)))
            throw new InvalidDataException("Invalid achievement response.");
        if (Progress is not null)
        {
            // Allows at most four progress entries, each a hangar id or journey-stanton, with
            // values from 0 to 10000. journey-stanton is capped at 4 and hangar-paths at 6.
            if (Progress.Count > 4 ||
                Progress.Any(static p => !HangarAchievementPolicy.Ids.Contains(p.Key) &&
                                         p.Key != "journey-stanton" || p.Value is < 0 or > 10000) ||
                Progress is { } journey && journey.TryGetValue("journey-stanton", out var stantonPaths) &&
                stantonPaths > 4 || Progress is { } journeyPaths &&
                journeyPaths.TryGetValue("hangar-paths", out var paths) && paths > 6)
                throw new InvalidDataException("Invalid achievement progress.");
        }
        // Ranks for each hangar id must run without gaps from 1, so if id-1 is missing, an earned
        // id-2 throws. An earned rank also throws if the recorded progress for the id is below
        // that rank's threshold.
        foreach (var id in HangarAchievementPolicy.Ids)
        {
            var missingLower = false;
            for (var rank = 1; rank <= 5; rank++)
                if (!EarnedAt.ContainsKey($"{id}-{rank}")) missingLower = true;
                else if (missingLower || (Progress is not null && Progress.TryGetValue(id, out var value) &&
                                          value < HangarAchievementPolicy.Thresholds(id)[rank - 1]))
                    throw new InvalidDataException("Inconsistent achievement ranks.");
        }
    }
}
