/*
 * Contract that tries to queue a continuous-play reminder notice and returns a boolean.
 */
namespace GarreRa.HostRuntime.Reminders;

public interface IContinuousPlayReminderSink
{
    ValueTask<bool> TryQueueAsync(
        ContinuousPlayNotice notice,
        CancellationToken cancellation);
}
