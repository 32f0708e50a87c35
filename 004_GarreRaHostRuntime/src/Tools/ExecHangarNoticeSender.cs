using GarreRa.Core.Tools;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.HostRuntime.Tools;

/// <summary>
/// The runtime's delivery edge: one batch of notices (one boundary) becomes one desktop card. The
/// answer is the delivery state the runtime keeps: "delivered" when the card was shown,
/// "suppressed" when the batch was no longer current, "failed" when the desktop did not show it,
/// and "unavailable" without a desktop (as off Windows). The card is placed and previewed as the
/// notification settings say.
/// </summary>
internal sealed class ExecHangarNoticeSender(IDesktopNotificationSink? desktop, Func<LocalNotificationSettings> settings)
{
    internal async ValueTask<string> DeliverAsync(ExecHangarDelivery delivery, CancellationToken token)
    {
        if (delivery.Notices.Count == 0 || !delivery.IsCurrent()) return "suppressed";
        if (desktop is null) return "unavailable";
        // At the boundary itself ("open"/"close") the card says the hangar has changed; before it,
        // what it waits for.
        var notice = delivery.Notices.OrderBy(static n => n.Due).Last();
        var atBoundary = notice.Kind is "open" or "close";
        var title = notice.Opening
            ? atBoundary ? "行政机库已开启" : "行政机库即将开启"
            : atBoundary ? "行政机库已关闭" : notice.Kind == "leave" ? "行政机库即将关闭，请离开" : "行政机库即将关闭";
        var body = notice.Boundary.ToLocalTime().ToString("HH:mm:ss");
        var content = new ExecHangarNotificationContent(notice.Opening, atBoundary, notice.Boundary, delivery.Config,
            delivery.MonitoringEndsAt, delivery.Mute, notice.Kind == "leave", delivery.Test);
        var local = settings();
        var card = new DesktopNotification(Guid.NewGuid(), true, 0, 0, local.Preview, local.Position, title, body, delivery.IsCurrent,
            false, null, null, false, content, null, delivery.Notices.Count, delivery.Test, null, null);
        return await desktop.TryPresentAsync(card, token).ConfigureAwait(false) ? "delivered"
            : delivery.IsCurrent() ? "failed" : "suppressed";
    }
}
