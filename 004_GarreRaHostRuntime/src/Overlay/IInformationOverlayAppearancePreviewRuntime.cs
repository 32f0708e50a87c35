/*
 * Contract for live appearance previews: it lists previewable appearance ids, opens a preview and
 * returns a session id string, and closes that session by id.
 */
using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayAppearancePreviewRuntime
{
    IReadOnlyList<string> GetLivePreviewAppearanceIds();
    ValueTask<string> OpenAppearancePreviewAsync(
        string appearanceId, OverlayAppearanceOptions options,
        bool reduceMotion = false, CancellationToken cancellationToken = default);
    ValueTask CloseAppearancePreviewAsync(string sessionId, CancellationToken cancellationToken = default);
}
