using GarreRa.HostRuntime.Notifications;

namespace GarreRa.HostRuntime.Communities;

/// <summary>
/// One organization the notification feed reports for the signed-in account: a community (or the
/// official fleet), its notification policy key, its announcement identity and page, its pending
/// management tasks and the time of its latest chat message from someone else.
/// ManagementConfirmed says the feed vouched for ManagementAvailable and Tasks.
/// </summary>
internal sealed record CommunityNotificationSource(
    string SourceKey,
    OrganizationNotificationSourceKind SourceKind,
    string Name,
    string PolicyKey,
    string? AnnouncementIdentity,
    DateTimeOffset? JoinedAt,
    bool ManagementAvailable,
    bool ManagementConfirmed,
    CommunityNotificationTask[] Tasks,
    CommunityNotificationAnnouncements? Announcements,
    string? AnnouncementSource,
    DateTimeOffset? LatestChatAt);

/// <summary>
/// One pending management task, such as an admission to decide, by its stable key.
/// </summary>
internal sealed record CommunityNotificationTask(string Key);
