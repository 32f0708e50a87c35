/*
 * Converts a rectangle in device-independent units to native pixels by multiplying each axis by
 * its DPI scale. The origin is floored and the extent rounded up, so the pixel rectangle covers
 * the whole source area. The second factory reuses that result but rounds the vertical edges and
 * trims one pixel of height.
 */
namespace GarreRa.Desktop;

/// <summary>Viewport in native composition pixels. It carries no transport or room data.</summary>
internal readonly record struct OverlayCompositionViewport(int Left, int Top, int Width, int Height, double DpiScaleX, double DpiScaleY)
{
    internal static OverlayCompositionViewport FromDips(double left, double top, double width, double height, double dpiScaleX, double dpiScaleY)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0
            || !double.IsFinite(dpiScaleX) || dpiScaleX <= 0 || !double.IsFinite(dpiScaleY) || dpiScaleY <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Composition viewport must be finite with positive extent and DPI.");
        // A checked context makes out-of-range double-to-int casts throw. For example, left 10.5
        // at scale 1.5 gives 15.75, which floors to 15.
        return checked(new OverlayCompositionViewport(
            (int)Math.Floor(left * dpiScaleX), (int)Math.Floor(top * dpiScaleY),
            (int)Math.Ceiling(Math.Max(1, width) * dpiScaleX), (int)Math.Ceiling(Math.Max(1, height) * dpiScaleY),
            dpiScaleX, dpiScaleY));
    }

    internal static OverlayCompositionViewport ShortOfFullScreen(double left, double top, double width, double height, double dpiScaleX, double dpiScaleY)
    {
        // Calling this first means invalid input throws before the rounding below.
        OverlayCompositionViewport full = FromDips(left, top, width, height, dpiScaleX, dpiScaleY);
        int bottom = checked((int)Math.Round(top * dpiScaleY));
        int end = checked((int)Math.Round((top + height) * dpiScaleY));
        // Left and Width stay as computed. For top 10, height 100 and scale 1.25, the edges round
        // to even (12.5 becomes 12, 137.5 becomes 138), so Height is 138 - 12 - 1 = 125. It never
        // drops below 1.
        return full with { Top = bottom, Height = Math.Max(1, end - bottom - 1) };
    }
}
