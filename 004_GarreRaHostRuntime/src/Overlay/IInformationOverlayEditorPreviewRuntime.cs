/*
 * Contract that builds editor preview content from an overlay runtime workspace, asynchronously
 * and with cancellation.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayEditorPreviewRuntime
{
    ValueTask<InformationOverlayEditorContent> ReadEditorContentAsync(
        InformationOverlayRuntimeWorkspace workspace,
        CancellationToken cancellationToken = default);
}
