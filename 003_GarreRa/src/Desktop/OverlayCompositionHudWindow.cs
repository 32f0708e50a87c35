using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Wpf = System.Windows.Media;

namespace GarreRa.Desktop;

/// <summary>
/// The in-game information overlay's window: borderless, transparent, topmost and click-through
/// over the primary screen, never activated, so input stays with the game beneath. It lives on
/// the overlay runtime's STA thread. While it shows, the visor's scene is drawn into it through
/// <see cref="OverlayVisorSurface"/> on each WPF frame in which the scene changed or still moves.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class OverlayCompositionHudWindow : Window, IDisposable
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    private readonly Image _image = new() { Stretch = Wpf.Stretch.Fill };
    private OverlayVisorSurface? _surface;
    private bool _surfaceFailed;
    private readonly OverlayVisorSelfRingWatch _ringWatch = new(DesktopRuntimeDiagnostics.WriteDiagnosticLog);
    private OverlayVisorScene? _scene;
    private int _selfRows;
    private OverlayVisorVitals _local;
    private bool _dirty;

    internal OverlayCompositionHudWindow()
    {
        Content = _image;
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
        // Frames are drawn only while the window shows.
        Wpf.CompositionTarget.Rendering -= OnRendering;
        if (visible) { RefreshWithDpi(); Show(); _dirty = true; Wpf.CompositionTarget.Rendering += OnRendering; }
        else Hide();
    }

    /// <summary>The scene the next frame draws, with how many of its rows are the own one and the own health reading.</summary>
    internal void Present(OverlayVisorScene scene, int selfRows, OverlayVisorVitals local)
    {
        (_selfRows, _local) = (selfRows, local);
        if (scene == _scene) return;
        _scene = scene; _dirty = true;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_scene is not { } scene || _surfaceFailed) return;
        var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        if (!_dirty && _surface?.Animating(now) != true) return;
        _dirty = false;
        var dpi = Wpf.VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        if (width <= 0 || height <= 0) return;
        try
        {
            _surface ??= new OverlayVisorSurface();
            _surface.Render(scene, width, height, dpi.PixelsPerInchX, now);
            if (!ReferenceEquals(_image.Source, _surface.Bitmap)) _image.Source = _surface.Bitmap;
            _ringWatch.Observe(now, scene.ShowTeam, scene.Members, _selfRows, _local, _surface.Counts);
        }
        catch (Exception ex)
        {
            // Without a Direct2D device the window stays empty; the failure is logged once.
            _surfaceFailed = true;
            DesktopRuntimeDiagnostics.WriteDiagnosticLog("overlay visor: drawing failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        Wpf.CompositionTarget.Rendering -= OnRendering;
        Close();
        _surface?.Dispose();
    }
}
