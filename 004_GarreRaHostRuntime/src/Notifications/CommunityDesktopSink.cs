namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Hands community notices to the desktop as notification cards, placed and previewed as the
/// notification settings say. A notice shows only while organization cards are switched on and
/// the source's policy allows its kind at its time (its mode, type rules and quiet hours), and an
/// announcement only after the notice has been confirmed again.
/// </summary>
internal sealed class CommunityDesktopSink(NotificationSettingsBridgeDispatcher settings, NotificationCardPreferencesStore cards,
    IDesktopNotificationSink desktop, Func<long> generation, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    internal async ValueTask PresentAsync(CommunityNotificationNotice notice, CancellationToken token)
    {
        var local = settings.InspectLocalSetup(token);
        if (!cards.Load().OrganizationCardsEnabled
            || !NotificationOrganizationPolicy.AllowsCard(settings.Policies.Read(notice.Owner).Rule(notice.Source.PolicyKey), notice.Kind,
                notice.OccurredAt, _time.GetUtcNow(), NotificationOrganizationPolicy.LocalZone(_time))
            || notice.Revalidate is { } confirm && !await confirm(token).ConfigureAwait(false))
            return;
        var management = notice.Kind is NotificationEventKind.JoinRequest or NotificationEventKind.OrganizationManagement;
        var announcement = notice.Kind == NotificationEventKind.OrganizationAnnouncement;
        var text = announcement
            ? notice.AnnouncementSummaryCount > 1 ? notice.AnnouncementSummaryCount + " new announcements" : "New announcement"
            : management ? "New request to join" : "New message";
        var content = new CommunityNotificationContent(notice.Source.Name, "", text, management, notice.Source.SourceKind, announcement,
            notice.AnnouncementSummaryCount);
        await desktop.TryPresentAsync(new DesktopNotification(Guid.NewGuid(), true, generation(), 0, local.Preview, local.Position,
            notice.Source.Name, text, notice.IsCurrent, false, content, null, management, null, null, notice.AnnouncementSummaryCount, false,
            null, null), token).ConfigureAwait(false);
    }
}
