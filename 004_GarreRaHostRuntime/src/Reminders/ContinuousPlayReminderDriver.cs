/*
 * Calls the reminder runtime's TickAsync at once and then every five seconds from a timer,
 * starting each tick without awaiting it; cancellation thrown after Dispose is swallowed.
 */
namespace GarreRa.HostRuntime.Reminders;

/// <summary>Host-owned five-second wall-clock schedule for continuous-play reminders.</summary>
public sealed class ContinuousPlayReminderDriver : IDisposable
{
    private readonly ITimer _timer;
    private readonly CancellationTokenSource _stop = new();

    public ContinuousPlayReminderDriver(ContinuousPlayReminderRuntime runtime, TimeProvider? time = null) =>
        _timer = (time ?? TimeProvider.System).CreateTimer(
            _ => _ = Tick(runtime),
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(5));

    private async Task Tick(ContinuousPlayReminderRuntime runtime)
    {
        try { await runtime.TickAsync(_stop.Token); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _timer.Dispose();
        // The timer is disposed first to stop further callbacks, then ticks still running see the
        // stop token cancelled.
        _stop.Cancel();
    }
}
