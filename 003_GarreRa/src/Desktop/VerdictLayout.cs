using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace GarreRa.Desktop;

internal readonly record struct VerdictRect(float Left, float Top, float Right, float Bottom)
{
    /// <summary>
    /// Width and Height clamp to zero, so a rectangle whose Right is left of Left (or Bottom above
    /// Top) measures as zero-sized instead of negative.
    /// </summary>
    public float Width => Math.Max(0f, Right - Left);
    public float Height => Math.Max(0f, Bottom - Top);
    public bool IsEmpty => Width <= 0f || Height <= 0f;

    public bool HasAreaOverlap(VerdictRect other)
    {
        // Strict less-than means rectangles that only share an edge, e.g. one ending at Right 10
        // and another starting at Left 10, do not count as overlapping.
        return Math.Max(Left, other.Left) < Math.Min(Right, other.Right) &&
               Math.Max(Top, other.Top) < Math.Min(Bottom, other.Bottom);
    }

    public bool Contains(Vector2 point, float tolerance = 0f)
    {
        // Edges are inclusive, and a positive tolerance widens the hit area by that amount on
        // every side.
        return point.X >= Left - tolerance &&
               point.X <= Right + tolerance &&
               point.Y >= Top - tolerance &&
               point.Y <= Bottom + tolerance;
    }

    public VerdictRect Translate(Vector2 offset)
    {
        return new VerdictRect(Left + offset.X, Top + offset.Y, Right + offset.X, Bottom + offset.Y);
    }
}

internal readonly record struct VerdictSharedMetrics(
    float Scale,
    float DpiScale,
    float StandardCut,
    float ModuleGap)
{
    public static VerdictSharedMetrics ForPanel(float width, float dpiScale = 1f)
    {
        return new VerdictSharedMetrics(
            Scale: Math.Clamp(width / 340f, 0.8f, 1.35f),
            DpiScale: dpiScale,
            StandardCut: 14f,
            ModuleGap: 6f);
    }
}

internal readonly record struct VerdictModuleBuildContext(
    float Scale,
    float DpiScale,
    VerdictDecorationDensity Density,
    VerdictPanelJoin Join,
    VerdictPanelKind PanelKind,
    float Cut,
    bool Structured,
    bool ShowSignature)
{
    public bool Compact => Density == VerdictDecorationDensity.Compact;
}

internal readonly record struct VerdictPortId(string Value)
{
    public override string ToString() => Value;
}

internal sealed record VerdictModulePort(
    VerdictPortId Id,
    Vector2 Position,
    Vector2 Normal,
    float Span);

internal sealed record VerdictModuleInstance(
    string Id,
    Vector2 Origin,
    VerdictRect Bounds,
    IReadOnlyList<VerdictShape> Shapes,
    IReadOnlyList<VerdictModulePort> Ports,
    IReadOnlyList<VerdictRect> ExclusionZones)
{
    /// <summary>
    /// Local points are offset by Origin only, with no scaling or rotation.
    /// </summary>
    public Vector2 ToWorld(Vector2 localPoint) => Origin + localPoint;

    public VerdictModulePort FindPort(VerdictPortId id)
    {
        // Returns null when no port matches; ids compare by their string Value.
        return Ports.FirstOrDefault(port => port.Id == id);
    }
}
