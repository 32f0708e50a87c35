using System.Numerics;

namespace GarreRa.Desktop;

/// <summary>One shape of a verdict module: its id, kind and material, and its outline in the module's local points.</summary>
internal sealed record VerdictShape(
    string Id,
    VerdictShapeKind Kind,
    VerdictShapeMaterial Material,
    IReadOnlyList<Vector2> Points);
