/*
 * Request records for publishing, editing and withdrawing fleet announcements, plus one response
 * with a timeline, a status and an optional error. Every request carries a ClientRequestId.
 */
namespace GarreRa.Core.FleetAnnouncements;

public sealed record FleetAnnouncementPublishRequestContract(
    string FleetCode,
    string Title,
    string Content,
    string ClientRequestId);

public sealed record FleetAnnouncementEditRequestContract(
    string FleetCode,
    string AnnouncementId,
    int ExpectedRevision,
    string Title,
    string Content,
    string ClientRequestId);

public sealed record FleetAnnouncementWithdrawRequestContract(
    string FleetCode,
    string AnnouncementId,
    int ExpectedRevision,
    string ClientRequestId);

/// <summary>
/// Error defaults to null, so a response can be built from only a timeline and a status.
/// </summary>
public sealed record FleetAnnouncementMutationResponseContract(
    FleetAnnouncementTimelineContract Timeline,
    string Status,
    string? Error = null);
