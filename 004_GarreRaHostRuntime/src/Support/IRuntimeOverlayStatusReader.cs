/*
 * Contract that reads the runtime overlay status asynchronously, with optional cancellation.
 */
namespace GarreRa.HostRuntime.Support;

public interface IRuntimeOverlayStatusReader
{
    ValueTask<RuntimeOverlayStatus> ReadStatusAsync(
        CancellationToken cancellationToken = default);
}
