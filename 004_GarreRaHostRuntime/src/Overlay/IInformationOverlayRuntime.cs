/*
 * Lists the commands the information overlay runtime accepts; each ExecuteAsync call applies one
 * command to a workspace and returns a runtime snapshot.
 */
namespace GarreRa.HostRuntime.Overlay;

public enum InformationOverlayRuntimeCommand
{
    Sync,
    Open,
    Close,
    Retry
}

public interface IInformationOverlayRuntime : IDisposable
{
    ValueTask<InformationOverlayRuntimeSnapshot> ExecuteAsync(
        InformationOverlayRuntimeCommand command,
        InformationOverlayRuntimeWorkspace workspace,
        CancellationToken cancellationToken = default);
}
