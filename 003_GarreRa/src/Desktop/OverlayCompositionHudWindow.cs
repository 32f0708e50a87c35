using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using Wpf = System.Windows.Media;

namespace GarreRa.Desktop;

/// <summary>
/// The in-game information overlay's window: borderless, transparent, topmost and click-through
/// over the primary screen, never activated, so input stays with the game beneath. It lives on
/// the overlay runtime's STA thread; the visor is drawn into it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class OverlayCompositionHudWindow : Window, IDisposable
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    internal OverlayCompositionHudWindow()
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        AllowsTransparency = true; Background = Wpf.Brushes.Transparent; Topmost = true; IsHitTestVisible = false;
        Title = "GarreRa Information Overlay";
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TRANSPARENT: no focus, no task switcher
            // entry, and mouse input passes through to the game.
            const int exStyle = -20;
            SetWindowLongPtr(hwnd, exStyle, new(GetWindowLongPtr(hwnd, exStyle).ToInt64() | 0x08000000 | 0x80 | 0x20));
        };
        RefreshWithDpi();
    }

    /// <summary>Covers the primary screen again, in device-independent units for the current DPI.</summary>
    internal void RefreshWithDpi()
    {
        Left = 0; Top = 0; Width = SystemParameters.PrimaryScreenWidth; Height = SystemParameters.PrimaryScreenHeight;
    }

    internal void SetVisible(bool visible)
    {
        if (visible) { RefreshWithDpi(); Show(); }
        else Hide();
    }

    public void Dispose() => Close();
}
