/*
 * A compile-time constant flag that is set to true.
 */
namespace GarreRa.HostRuntime.Overlay;

internal static class OverlaySourcePresetBuild
{
    internal const bool Enabled = true;
}
