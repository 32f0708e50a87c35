namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The native overlay reader of a host that draws no overlay (the overlay windows are part of the
/// Windows desktop part): it reports an overlay that is unavailable, with no hotkey and no preview.
/// </summary>
internal sealed class UnavailableNativeOverlayReader : INativeOverlayObservationReader
{
    private readonly string _runtimeId = Guid.NewGuid().ToString("N");

    public ValueTask<NativeOverlayObservation> ReadNativeOverlayObservationAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return ValueTask.FromResult(new NativeOverlayObservation(_runtimeId, 0, "unavailable", false, false,
            new NativeOverlayHotkeyObservation("unavailable", null!, 0, 0, null!),
            new NativeOverlayPreviewObservation(null!, null, false, false)));
    }
}
