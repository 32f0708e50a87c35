using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Interop;
using System.Windows.Threading;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.Desktop;

/// <summary>
/// The global menu hotkey on Windows: RegisterHotKey on a message-only window of its own STA
/// thread, routed by <see cref="MenuHotkeyRoutes"/>. A press goes to the host off this thread; the
/// menu window the front end then opens is brought to the front (the press lets this process do
/// so) and is watched while it shows, so in-game cards can step aside.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopMenuHotkeyRuntime : IMenuHotkeyRuntime, IDisposable
{
    private const int HotkeyMessage = 0x0312;
    private const uint NoRepeat = 0x4000;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] private static extern int GetMessageTime();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new();
    private readonly MenuHotkeyRoutes _routes;
    private Dispatcher? _dispatcher;
    private HwndSource? _window;
    private long _menuWindow;
    private volatile bool _disposed;

    /// <param name="pressed">The host's answer to a press of the registration it configured.</param>
    public DesktopMenuHotkeyRuntime(Func<MenuHotkeyRegistration, bool> pressed)
    {
        _routes = new((id, binding) => _window is { } window && RegisterHotKey(window.Handle, id, binding.Modifiers | NoRepeat, binding.VirtualKey),
            id => { if (_window is { } window) UnregisterHotKey(window.Handle, id); },
            registration => { ThreadPool.QueueUserWorkItem(_ => pressed(registration)); return true; });
        _thread = new(Run) { IsBackground = true, Name = "GarreRa.MenuHotkey" };
        _thread.SetApartmentState(ApartmentState.STA); _thread.Start(); _started.Wait(TimeSpan.FromSeconds(3));
    }

    /// <summary>Whether the menu window opened for the last press still shows.</summary>
    public bool MenuVisible => Interlocked.Read(ref _menuWindow) is not 0 and var window && IsWindowVisible((nint)window);

    /// <summary>The binding to show in the game startup hint while its chord is held, current until that changes.</summary>
    public MenuShortcutHintGrant? Grant()
    {
        var registration = _routes.Registered;
        return registration is null ? null : new(registration.Binding, () => !_disposed && ReferenceEquals(_routes.Registered, registration));
    }

    public async ValueTask<string> ConfigureMenuHotkeyAsync(MenuHotkeyRegistration registration, CancellationToken cancellationToken = default)
    {
        if (_disposed || _dispatcher is not { HasShutdownStarted: false } dispatcher) return "unavailable";
        return await dispatcher.InvokeAsync(() => _routes.Configure(registration), DispatcherPriority.Send, cancellationToken);
    }

    /// <summary>A phase "closed" or "hidden" lets the window go; any other phase takes it and brings it to the front.</summary>
    public ValueTask UpdateMenuWindowAsync(MenuHotkeyRegistration registration, long request, string phase, long window,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (phase is "closed" or "hidden" || window == 0) Interlocked.Exchange(ref _menuWindow, 0);
        else
        {
            Interlocked.Exchange(ref _menuWindow, window);
            SetForegroundWindow((nint)window);
        }
        return ValueTask.CompletedTask;
    }

    private void Run()
    {
        try
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // HWND_MESSAGE (-3) as parent: a window that only receives messages.
            _window = new HwndSource(new HwndSourceParameters("GarreRa.MenuHotkey") { ParentWindow = -3, WindowStyle = 0 });
            _window.AddHook((nint _, int message, nint wParam, nint _, ref bool handled) =>
            {
                if (message == HotkeyMessage) { handled = true; _routes.Hotkey((int)wParam, (uint)GetMessageTime()); }
                return 0;
            });
            // A chord another program held may come free later.
            var retry = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => _routes.Retry(), _dispatcher);
            _started.Set();
            if (!_disposed) Dispatcher.Run();
            retry.Stop();
        }
        finally
        {
            _window?.Dispose();
            _started.Set();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unregistered on its own thread, as RegisterHotKey requires.
        _dispatcher?.BeginInvoke(() => _routes.Configure(new(-1, "", false)), DispatcherPriority.Send);
        _dispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);
        if (!ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(2));
    }
}
