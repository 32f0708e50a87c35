/*
 * Value record for a community notification; source kind defaults to Community, announcement off,
 * summary count zero.
 */
namespace GarreRa.HostRuntime.Notifications;

public sealed record CommunityNotificationContent(
    string Name,
    string Callsign,
    string Text,
    bool Management,
    OrganizationNotificationSourceKind SourceKind = OrganizationNotificationSourceKind.Community,
    bool Announcement = false,
    int AnnouncementSummaryCount = 0);
