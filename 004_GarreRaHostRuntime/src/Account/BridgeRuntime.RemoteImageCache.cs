/*
 * Record for one stored image body with its storage and freshness times, max-age, no-cache and
 * must-revalidate flags, optional ETag and validator target.
 */
namespace GarreRa.HostRuntime.Account;

internal sealed record RemoteImageDiskValue(
    string Key,
    byte[] Body,
    DateTimeOffset StoredAtUtc,
    DateTimeOffset FreshUntilUtc,
    int MaxAgeSeconds,
    bool NoCache,
    bool MustRevalidate,
    string? ETag,
    string ValidatorTarget
);
