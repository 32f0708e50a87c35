/*
 * Shapes a preview window so control areas inside the preview viewport become holes where the
 * window is not drawn and does not take input. Apply switches to physical-pixel DPI context, then
 * builds a whole-window region and subtracts one rectangle per area before handing it to the
 * window; Hide installs an empty region instead. Failures throw, and every GDI region created here
 * is either given to the window or deleted.
 */
using System.Runtime.InteropServices;
using GarreRa.HostRuntime.Overlay;
namespace GarreRa.Desktop;
internal static class OverlayPreviewControlRegion
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// The RGN_DIFF mode for CombineRgn: keep the first region minus the second.
    /// </summary>
    private const int Difference = 4;
    /// <summary>
    /// Larger area lists are rejected with a FormatException.
    /// </summary>
    private const int MaximumAreaCount = 16;
    [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect bounds);
    [DllImport("gdi32.dll", EntryPoint = "CreateRectRgn", SetLastError = true)]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll", EntryPoint = "CombineRgn", SetLastError = true)]
    private static extern int CombineRgn(nint destination, nint first, nint second, int mode);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowRgn", SetLastError = true)]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext", SetLastError = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint context);
    /// <summary>
    /// A null viewport produces an empty window region, so the whole window disappears.
    /// </summary>
    internal static void Hide(nint hwnd) => Apply(hwnd, null, []);
    internal static void Apply(
        nint hwnd,
        OverlayPreviewClientViewport? viewport,
        IReadOnlyList<OverlayPreviewControlArea> areas)
    {
        // Per-monitor-aware-v2 context makes GetWindowRect match the physical-pixel viewport from
        // the resolver.
        var context = SetThreadDpiAwarenessContext(new nint(-4));
        if (context == 0) throw new InvalidOperationException("Preview physical coordinates unavailable.");
        try { ApplyPhysical(hwnd, viewport, areas); } finally { SetThreadDpiAwarenessContext(context); }
    }
    private static void ApplyPhysical(
        nint hwnd,
        OverlayPreviewClientViewport? viewport,
        IReadOnlyList<OverlayPreviewControlArea> areas)
    {
        if (!GetWindowRect(hwnd, out var windowBounds)) throw new InvalidOperationException("Preview window unavailable.");
        // The region is relative to the window's own top-left corner, so it starts at zero and
        // spans the window's size.
        var region = viewport is null
            ? CreateRectRgn(0, 0, 0, 0)
            : CreateRectRgn(0, 0, windowBounds.Right - windowBounds.Left, windowBounds.Bottom - windowBounds.Top);
        if (region == 0) throw new InvalidOperationException("Preview region unavailable.");
        try
        {
            if (viewport is not null)
            {
                var value = viewport.Value;
                // Validation happens only after the region exists, so a throw here still reaches
                // the finally that deletes it.
                if (!value.IsValid || areas.Count > MaximumAreaCount
                    || areas.Any(a => !a.IsValid))
                    throw new FormatException("Invalid control areas.");
                foreach (var area in areas)
                {
                    // Area values scale the viewport and are shifted into window-relative pixels,
                    // with floor and ceiling widening the hole over partial pixels. E.g. viewport
                    // (100, 50, 800×600), window at (90, 20), area (0.25, 0.5, 0.25, 0.25) gives
                    // left 210, top 330, right 410 and bottom 480.
                    var left = (int)Math.Floor(value.X + area.X * value.Width - windowBounds.Left);
                    var top = (int)Math.Floor(value.Y + area.Y * value.Height - windowBounds.Top);
                    var right = (int)Math.Ceiling(value.X + (area.X + area.Width) * value.Width - windowBounds.Left);
                    var bottom = (int)Math.Ceiling(value.Y + (area.Y + area.Height) * value.Height - windowBounds.Top);
                    var hole = CreateRectRgn(left, top, right, bottom);
                    if (hole == 0) throw new InvalidOperationException("Preview region unavailable.");
                    try
                    {
                        if (CombineRgn(region, region, hole, Difference) == 0)
                            throw new InvalidOperationException("Preview region unavailable.");
                    }
                    finally { DeleteObject(hole); }
                }
            }
            // Once SetWindowRgn succeeds the system owns the region, so the handle is zeroed to
            // keep the finally from deleting it.
            if (SetWindowRgn(hwnd, region, redraw: true) == 0) throw new InvalidOperationException("Preview region unavailable.");
            region = 0;
        }
        finally { if (region != 0) DeleteObject(region); }
    }
}
