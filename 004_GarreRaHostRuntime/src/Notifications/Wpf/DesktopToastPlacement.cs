/*
 * Computes where a desktop toast goes inside a work area, anchored at the chosen corner with an
 * inset and stacked away from it by index.
 */
namespace GarreRa.HostRuntime.Notifications.Wpf;

internal readonly record struct DesktopToastWorkArea(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;

    public int Bottom => Top + Height;
}

internal readonly record struct DesktopToastPoint(int X, int Y);

internal static class DesktopToastPlacement
{
    public static DesktopToastPoint Resolve(
        DesktopToastWorkArea workArea,
        int toastWidth,
        int toastHeight,
        DesktopNotificationPosition position,
        int stackIndex,
        int gap = 8,
        int inset = 12)
    {
        // A negative stack index is treated as 0.
        var safeStack = Math.Max(0, stackIndex);
        var left = position is DesktopNotificationPosition.TopLeft or DesktopNotificationPosition.BottomLeft;
        var top = position is DesktopNotificationPosition.TopLeft or DesktopNotificationPosition.TopRight;
        // For example, a work area with Left 0 and Width 1920 and a 360-wide toast on a right
        // corner gives x = 1920 - 12 - 360 = 1548.
        var x = left ? workArea.Left + inset : workArea.Right - inset - toastWidth;
        var baseY = top ? workArea.Top + inset : workArea.Bottom - inset - toastHeight;
        var step = toastHeight + gap;
        // Top corners stack downward and bottom corners upward. For example, a 100-high toast with
        // gap 8 at index 2 sits 216 pixels from its base.
        var y = top ? baseY + safeStack * step : baseY - safeStack * step;
        return new DesktopToastPoint(x, y);
    }
}
