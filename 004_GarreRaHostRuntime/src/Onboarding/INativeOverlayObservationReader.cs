/*
 * Contract for reading a native overlay observation asynchronously, with optional cancellation.
 */
namespace GarreRa.HostRuntime.Onboarding;

public interface INativeOverlayObservationReader
{
    ValueTask<NativeOverlayObservation> ReadNativeOverlayObservationAsync(
        CancellationToken token = default);
}
