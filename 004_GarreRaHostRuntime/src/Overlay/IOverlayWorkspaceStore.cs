/*
 * Contract that loads the overlay workspace and applies mutations, with an optional isCurrent
 * predicate.
 */
namespace GarreRa.HostRuntime.Overlay;

internal interface IOverlayWorkspaceStore
{
    OverlayWorkspaceReadResult Load();
    OverlayWorkspaceReadResult Apply(
        OverlayWorkspaceMutation mutation,
        Func<bool>? isCurrent = null);
}
