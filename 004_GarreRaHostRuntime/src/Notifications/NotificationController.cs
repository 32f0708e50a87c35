/*
 * Two immutable records describe community notifications: a lightweight candidate, and a fuller
 * notice that adds owner, source and callback delegates.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Announcement summary count defaults to zero when omitted.
/// </summary>
internal sealed record CommunityNotificationCandidate(
    string SourceKey,
    NotificationEventKind Kind,
    DateTimeOffset OccurredAt,
    int AnnouncementSummaryCount = 0);

/// <summary>
/// Only IsCurrent is required among the delegates; Revalidate and ReauthorizeActivation default to
/// null, as does OccurredAt.
/// </summary>
internal sealed record CommunityNotificationNotice(
    BridgeAccountContext Owner,
    CommunityNotificationSource Source,
    NotificationEventKind Kind,
    Func<bool> IsCurrent,
    DateTimeOffset? OccurredAt = null,
    Func<CancellationToken, Task<bool>>? Revalidate = null,
    int AnnouncementSummaryCount = 0,
    Func<CancellationToken, Task<bool>>? ReauthorizeActivation = null);
