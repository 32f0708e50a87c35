/*
 * Drives the game overlay by calling TickAsync about once a second from construction until
 * Dispose. The next wait starts only after the previous tick has finished.
 */
namespace GarreRa.HostRuntime.Tools;

public sealed class ExecHangarGameOverlayDriver : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _work;
    public ExecHangarGameOverlayDriver(ExecHangarGameOverlay overlay) => _work = Run(overlay);
    private async Task Run(ExecHangarGameOverlay overlay)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_stop.Token)) await overlay.TickAsync(_stop.Token);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }
    public void Dispose()
    {
        _stop.Cancel();
        // The token source is disposed only after the loop has finished, so the loop never uses a
        // disposed source; Dispose itself does not wait.
        _work.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }
}
