/*
 * Contract that tries to present an overlay reminder, reports the result as a boolean, and clears
 * the reminder.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayReminderSink
{
    ValueTask<bool> TryPresentAsync(
        InformationOverlayReminder reminder,
        CancellationToken cancellationToken);

    void ClearReminder();
}
