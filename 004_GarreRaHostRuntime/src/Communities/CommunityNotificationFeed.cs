/*
 * Carries received community and official-fleet notification sources with membership confirmation
 * flags, and checks the source set against fixed limits.
 */
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.HostRuntime.Communities;

internal sealed record CommunityNotificationFeed(
    DateTimeOffset ReceivedAt,
    CommunityNotificationSource[] Sources,
    bool CommunitiesConfirmed = true,
    bool OfficialMembershipConfirmed = false,
    string? OfficialMembershipSource = null)
{
    /// <summary>
    /// True when there are at most 65 sources (at most 64 community and one official fleet), keys
    /// are unique by ordinal comparison, every kind is a defined enum value, each source has at
    /// most 10000 tasks, and any official fleet source has no join time, no management and no
    /// tasks.
    /// </summary>
    internal bool IsBounded =>
        Sources.Length <= 65 &&
        Sources.Count(row => row.SourceKind == OrganizationNotificationSourceKind.Community) <= 64 &&
        Sources.Count(row => row.SourceKind == OrganizationNotificationSourceKind.OfficialFleet) <= 1 &&
        Sources.Select(row => row.SourceKey).Distinct(StringComparer.Ordinal).Count() == Sources.Length &&
        Sources.All(row =>
            Enum.IsDefined(row.SourceKind) &&
            row.Tasks.Length <= 10000 &&
            (row.SourceKind != OrganizationNotificationSourceKind.OfficialFleet ||
             (row.JoinedAt is null && !row.ManagementAvailable && row.Tasks.Length == 0)));
}
