/*
 * Finds the screen rectangle of a registered live-preview window's client area in physical pixels.
 * It reads the registration through the supplied delegate, checks the handle against Win32 window
 * state and the owning process, then measures the client area under a temporary DPI context. It
 * reads the registration again at the end and returns null unless it is unchanged, so a result
 * never mixes two registrations.
 */
using System.Runtime.InteropServices;
using GarreRa.HostRuntime.Overlay;
namespace GarreRa.Desktop;
internal sealed class OverlayPreviewClientViewportResolver
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
    /// <summary>
    /// Called twice per Resolve, so it must be cheap and return the current registration each time.
    /// </summary>
    private readonly Func<(nint Hwnd, int ProcessId, bool IsLivePreview)> _registered;
    public OverlayPreviewClientViewportResolver(Func<(nint Hwnd, int ProcessId, bool IsLivePreview)> registered) =>
        _registered = registered;
    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(nint hwnd, ref NativePoint point);
    [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext", SetLastError = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint context);
    internal OverlayPreviewClientViewport? Resolve()
    {
        var registered = _registered();
        // GetAncestor with 2 asks for the root window; requiring it to equal the handle means only
        // a visible, non-minimized top-level window qualifies.
        if (!registered.IsLivePreview || registered.Hwnd == 0 || registered.ProcessId <= 0
            || !IsWindow(registered.Hwnd) || !IsWindowVisible(registered.Hwnd) || IsIconic(registered.Hwnd)
            || GetAncestor(registered.Hwnd, 2u) != registered.Hwnd) return null;
        GetWindowThreadProcessId(registered.Hwnd, out var pid);
        // Guards against the handle having been reused by another process's window.
        if ((uint)registered.ProcessId != pid) return null;
        // Switches this thread to per-monitor-aware-v2 DPI context so the rect and point come back
        // in physical pixels; a zero result means the switch failed.
        var context = SetThreadDpiAwarenessContext(new nint(-4));
        if (context == 0) return null;
        try
        {
            if (!GetClientRect(registered.Hwnd, out var rect)) return null;
            var point = new NativePoint();
            // Converting the client origin (0, 0) yields the client area's top-left in screen
            // coordinates.
            if (!ClientToScreen(registered.Hwnd, ref point)) return null;
            // The client rect's Left and Top are zero, so the differences are its width and
            // height.
            var value = new OverlayPreviewClientViewport(point.X, point.Y, rect.Right - rect.Left, rect.Bottom - rect.Top);
            return value.IsValid && _registered() == registered ? value : null;
        }
        finally { SetThreadDpiAwarenessContext(context); }
    }
}
