/*
 * Contract that plays one preview action in a live session at a given revision and may return no
 * receipt.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayLivePreviewPlayback
{
    ValueTask<OverlayPreviewPlaybackReceipt?> PlayLivePreviewAsync(
        string sessionId,
        long revision,
        OverlayAppearancePreviewPlayback action,
        CancellationToken cancellationToken = default);
}
