using System.Globalization;
using GarreRa.HostRuntime.Reminders;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Hands continuous-play reminders to the desktop as notification cards, placed and previewed as
/// the notification settings say. Opening a card raises <c>notificationSettings.activated</c>
/// with the card's id. Without a current binding nothing is queued.
/// </summary>
internal sealed class ContinuousPlayDesktopSink : IContinuousPlayReminderSink
{
    private readonly NotificationSettingsBridgeDispatcher _settings;
    private readonly IDesktopNotificationSink _desktop;
    private readonly Func<NativeAccountRuntimeBinding?> _binding;

    internal ContinuousPlayDesktopSink(NotificationSettingsBridgeDispatcher settings, IDesktopNotificationSink desktop,
        Func<NativeAccountRuntimeBinding?> binding)
    {
        _settings = settings;
        _desktop = desktop;
        _binding = binding;
    }

    public async ValueTask<bool> TryQueueAsync(ContinuousPlayNotice notice, CancellationToken cancellation)
    {
        if (_binding() is not { Generation: >= 0 and var generation } binding) return false;
        var settings = _settings.InspectLocalSetup(cancellation);
        var content = new ContinuousPlayNotificationContent(notice.Duration);
        var locale = CultureInfo.CurrentUICulture.Name;
        var card = new DesktopNotification(notice.Id, false, generation, 0, settings.Preview, settings.Position,
            content.Label(locale), content.Number + " " + content.Unit(locale), notice.IsCurrent, false,
            null, null, false, null, null, 0, false, content, null)
        {
            Activated = () => _settings.Activated(binding, generation,
                new { schemaVersion = 1, kind = "continuousPlay", notificationId = notice.Id.ToString("N") }),
        };
        return await _desktop.TryPresentAsync(card, cancellation).ConfigureAwait(false);
    }
}
