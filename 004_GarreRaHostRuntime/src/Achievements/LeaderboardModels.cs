/*
 * Defines the JSON-bound records for a fastest-time leaderboard and a local consent register. Each
 * top-level record has a Validate method that throws InvalidDataException on any broken rule.
 * Every property is JsonRequired, and LeaderboardEntry also rejects unknown JSON members. The
 * consent check reuses the leaderboard's timestamp rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Achievements;

// One row of the qualified board, ranked from 1.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LeaderboardEntry(
    [property: JsonRequired] int Rank,
    [property: JsonRequired] string Handle,
    [property: JsonRequired] long BestMs,
    [property: JsonRequired] DateOnly AchievedOn);

// The viewer's own placement: Rank is positive and present only when
// OptedIn and BestMs are both set; otherwise Rank is null.
public sealed record LeaderboardMe(
    [property: JsonRequired] int? Rank,
    [property: JsonRequired] long? BestMs,
    [property: JsonRequired] bool OptedIn);

// The leaderboard document, ordered fastest-first.
public sealed record TsgSwiftLeaderboard(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] DateTimeOffset ComputedAt,
    [property: JsonRequired] LeaderboardEntry[] Entries,
    [property: JsonRequired] LeaderboardMe Me)
{
    /// <summary>
    /// The timestamp must be after the Unix epoch and use a zero offset. It may be at most five
    /// minutes ahead of the local clock.
    /// </summary>
    internal static bool ValidTime(DateTimeOffset at) =>
        at > DateTimeOffset.UnixEpoch
        && at.Offset == TimeSpan.Zero
        && at <= DateTimeOffset.UtcNow.AddMinutes(5);

    /// <summary>
    /// The inclusive range 300000 to 5400000 ms is 5 to 90 minutes. A null matches no pattern, so
    /// it yields false.
    /// </summary>
    internal static bool ValidMs(long? ms) =>
        ms is >= 300000L and <= 5400000L;

    public void Validate()
    {
        // Me.BestMs may be null, but a Rank needs both OptedIn and a time. For example, Rank 3
        // with OptedIn false is rejected.
        if (SchemaVersion != 1
            || !ValidTime(ComputedAt)
            || Entries is null
            || Entries.Length > 100
            || Me is null
            || (Me.Rank is not null && Me.Rank <= 0)
            || (Me.BestMs is not null && !ValidMs(Me.BestMs))
            || (Me.Rank is not null && (!Me.OptedIn || Me.BestMs is null)))
        {
            throw new InvalidDataException("Invalid leaderboard.");
        }

        // The previous entry has already passed this loop, so Entries[index - 1] is non-null here.
        for (var index = 0; index < Entries.Length; index++)
        {
            var entry = Entries[index];
            // Rank must equal its position. Ties on BestMs must list the earlier AchievedOn first,
            // and equal dates pass.
            if (entry is null
                || entry.Rank != index + 1
                || !ValidMs(entry.BestMs)
                || entry.AchievedOn <= DateOnly.FromDateTime(DateTime.UnixEpoch)
                || entry.AchievedOn > DateOnly.FromDateTime(DateTime.UtcNow)
                || entry.Handle is not { Length: >= 1 and <= 60 }
                || entry.Handle.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                || (index > 0
                    && (Entries[index - 1].BestMs > entry.BestMs
                        || (Entries[index - 1].BestMs == entry.BestMs
                            && Entries[index - 1].AchievedOn > entry.AchievedOn))))
            {
                throw new InvalidDataException("Invalid leaderboard entry.");
            }
        }
    }
}

// The device-local leaderboard consent register: OptedIn is exactly
// State == "opted-in", and DecidedAt is present for every decision
// (undecided has DecidedAt null).
public sealed record LeaderboardConsent(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string State,
    [property: JsonRequired] bool OptedIn,
    [property: JsonRequired] DateTimeOffset? DecidedAt)
{
    public void Validate()
    {
        // The && binds tighter than ||, so DecidedAt's time is checked only when it is present.
        if (SchemaVersion != 1
            || State is not ("undecided" or "opted-in" or "withdrawn")
            || OptedIn != (State == "opted-in")
            || ((State == "undecided") != (DecidedAt is null))
            || DecidedAt is { } at
                && !TsgSwiftLeaderboard.ValidTime(at))
        {
            throw new InvalidDataException("Invalid leaderboard consent.");
        }
    }
}
