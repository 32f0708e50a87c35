/*
 * Records pairing a server timestamp with announcement entries, each carrying an id, a publication
 * flag and a time.
 */
namespace GarreRa.HostRuntime.Communities;

internal sealed record CommunityNotificationAnnouncements(
    DateTimeOffset ServerTime,
    CommunityNotificationAnnouncement[] Entries);

internal sealed record CommunityNotificationAnnouncement(
    string Id,
    bool Published,
    DateTimeOffset PublishedAt);
