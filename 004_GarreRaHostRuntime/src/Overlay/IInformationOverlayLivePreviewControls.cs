/*
 * Contract that submits the control areas to protect for a live preview session at a given
 * revision and client viewport, returning a long that may be null.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayLivePreviewControls
{
    ValueTask<long?> ProtectLivePreviewControlsAsync(
        string sessionId,
        long revision,
        OverlayPreviewClientViewport viewport,
        IReadOnlyList<OverlayPreviewControlArea> areas,
        CancellationToken cancellationToken = default);
}
