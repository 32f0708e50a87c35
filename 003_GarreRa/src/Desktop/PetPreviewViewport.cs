/*
 * Converts a window's physical screen position into logical units by dividing it by the scale
 * factor, while the logical size passes through as it is. A self-check covers several scales,
 * including origins on negative virtual-screen coordinates, and confirms that non-positive or
 * non-finite scales are rejected.
 */
using System;

namespace GarreRa.Desktop;

/// <summary>
/// Takes physical placement and returns the logical bounds; the logical size
/// is passed through unchanged.
/// </summary>
internal static class PetPreviewViewport
{
    private const double Tolerance = 0.001;

    internal readonly record struct Bounds(double X, double Y, double Width, double Height);

    internal static Bounds Resolve(
        double physicalX,
        double physicalY,
        double logicalWidth,
        double logicalHeight,
        double dpi)
    {
        // Any non-finite value, any non-positive size, or any non-positive dpi is rejected. All of
        // these report dpi as the parameter name.
        if (!double.IsFinite(physicalX)
            || !double.IsFinite(physicalY)
            || !double.IsFinite(logicalWidth)
            || !double.IsFinite(logicalHeight)
            || !double.IsFinite(dpi)
            || logicalWidth <= 0
            || logicalHeight <= 0
            || dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi));
        }

        return new Bounds(
            physicalX / dpi,
            physicalY / dpi,
            logicalWidth,
            logicalHeight);
    }

    internal static void AssertContract()
    {
        // At scale 1.25, origin (-4800, -1200) resolves to (-3840, -960). Multiplying back must
        // restore the origin within Tolerance.
        double[] scales = [1, 1.25, 1.5, 2];
        (double X, double Y)[] origins =
        [
            (-4800, -1200),
            (1920, 80)
        ];
        foreach (var scale in scales)
        {
            foreach (var origin in origins)
            {
                var b = Resolve(origin.X, origin.Y, 1008, 672, scale);
                // The width and height checks confirm that the size was not divided by the scale,
                // which would shrink the preview at every scale above 1.
                if (Math.Abs(b.X * scale - origin.X) > Tolerance
                    || Math.Abs(b.Y * scale - origin.Y) > Tolerance
                    || Math.Abs(b.Width * scale - 1008 * scale) > Tolerance
                    || Math.Abs(b.Height * scale - 672 * scale) > Tolerance)
                {
                    throw new InvalidOperationException($"Preview viewport applies DPI twice or misplaces screen origin: scale={scale}, bounds={b}");
                }
            }
        }
        // Zero, negative, NaN and infinite scales must all throw.
        foreach (var invalid in new[] { 0.0, -1, double.NaN, double.PositiveInfinity })
        {
            try
            {
                _ = Resolve(0, 0, 1008, 672, invalid);
                // This exception is not the caught type, so it escapes AssertContract whenever
                // Resolve accepts an invalid scale.
                throw new InvalidOperationException("Invalid DPI accepted");
            }
            catch (ArgumentOutOfRangeException) { }
        }
    }
}
