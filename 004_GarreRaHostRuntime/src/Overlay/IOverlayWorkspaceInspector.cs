/*
 * Contract that inspects the overlay workspace and returns a read result.
 */
namespace GarreRa.HostRuntime.Overlay;

internal interface IOverlayWorkspaceInspector
{
    OverlayWorkspaceReadResult Inspect();
}
