/*
 * Splits peer modules into rail-capable modules and obstacle boxes. Each other peer becomes a box
 * grown by one unit on every side. The transient boxes follow the peer boxes.
 */
namespace GarreRa.Desktop;

/// <summary>Projects one prefiltered idle scene into coalescing requests.</summary>
internal static class PetSupportScene
{
    /// <summary>One guarded publication.</summary>
    internal sealed record Projection(IReadOnlyList<PetShellGeometry.Module> Rails,IReadOnlyList<PetDecorationLayout.Box> Transient);
    internal static Projection Resolve(IReadOnlyList<PetShellGeometry.Module> peers,IReadOnlyList<PetDecorationLayout.Box> transient)=>new(
        peers.Where(PetConnectedBeam.SupportsRail).ToArray(),
        peers.Where(p=>!PetConnectedBeam.SupportsRail(p)).Select(p=>new PetDecorationLayout.Box(p.X-1,p.Y-1,p.Width+2,p.Height+2)).Concat(transient).ToArray());
}
