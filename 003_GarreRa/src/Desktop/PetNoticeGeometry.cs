/*
 * Turns a progress value and a box into a bar that descends through the box, plus outline bounds
 * padded by one unit on each side; unusable input gives null.
 */
namespace GarreRa.Desktop;

/// <summary>Geometry-only aftermath shell; it has no access to any runtime or host mutation surface.</summary>
internal static class PetNoticeGeometry
{
    /// <summary>
    /// Cloth stays 0 up to progress 0.1 and reaches 1 at progress 1. For example, progress 0.55
    /// with Y=0 and H=100 gives Cloth 0.5, BarY 50 and a bounds height of 59.
    /// </summary>
    internal static Shape? Resolve(PetDecorationLayout.Box rect, double progress) => progress <= 0 || !double.IsFinite(progress) || !float.IsFinite(rect.X + rect.Y + rect.W + rect.H) || rect.W <= 0 || rect.H <= 0
        ? null
        : new(progress, (float)Math.Clamp((progress - .1) / .9, 0, 1), rect.Y + 10 + (rect.H - 20) * (float)Math.Clamp((progress - .1) / .9, 0, 1), new(rect.X - 1, rect.Y - 1, rect.W + 2, Math.Max(12, (rect.Y + 10 + (rect.H - 20) * (float)Math.Clamp((progress - .1) / .9, 0, 1)) - rect.Y + 7) + 2));

    internal sealed record Shape(double Progress, float Cloth, float BarY, PetDecorationLayout.Box Bounds);
}
