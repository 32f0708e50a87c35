/*
 * Maps a member's online flag and live-status text to a presence kind, and derives the offline
 * test and sort order from that one mapping so they stay consistent.
 */
namespace GarreRa.Core.Presence;

/// <summary>
/// Converts organisation-member observations into presence kinds. Offline wins
/// outright; an unknown live status counts as offline.
/// </summary>
public static class OrganizationMemberPresence
{
    /// <summary>
    /// Status is trimmed and lowercased first, so " InGame " matches; null or unlisted text yields
    /// Offline even when online is true.
    /// </summary>
    public static PlayerPresenceKind Resolve(string? liveStatus, bool online) =>
        !online ? PlayerPresenceKind.Offline : liveStatus?.Trim().ToLowerInvariant() switch
        {
            "ingame" => PlayerPresenceKind.InGame,
            "apponline" or "online" => PlayerPresenceKind.AppOnline,
            "away" => PlayerPresenceKind.Away,
            _ => PlayerPresenceKind.Offline,
        };

    public static bool IsOffline(string? liveStatus, bool online) =>
        Resolve(liveStatus, online) == PlayerPresenceKind.Offline;

    /// <summary>
    /// Lower sorts first: in-game 0, app-online and away share 1, offline 2.
    /// </summary>
    public static int SortRank(string? liveStatus, bool online) =>
        Resolve(liveStatus, online) switch
        {
            PlayerPresenceKind.InGame => 0,
            PlayerPresenceKind.AppOnline or PlayerPresenceKind.Away => 1,
            _ => 2,
        };
}
