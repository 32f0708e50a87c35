/*
 * Contract that tries to present a local game notice on the overlay and returns a boolean result.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface ILocalGameOverlayEventSink
{
    ValueTask<bool> TryPresentLocalGameEventAsync(
        LocalGameOverlayNotice notice,
        CancellationToken cancellation);
}
