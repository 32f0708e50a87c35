/*
 * Holds a source binding tied to one owner key and generation.
 */
namespace GarreRa.HostRuntime.Overlay;
public sealed record OverlayTemporarySource(
    string OwnerKey,
    long Generation,
    GarreRa.Core.Overlay.OverlaySourceBinding Choice)
{
    /// <summary>
    /// Returns the binding only when both owner key and generation match, otherwise null.
    /// </summary>
    public GarreRa.Core.Overlay.OverlaySourceBinding ForScope(string ownerKey, long generation)
        => OwnerKey == ownerKey && Generation == generation ? Choice : null;
}
