using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Notifications.Wpf;

namespace GarreRa.Desktop;

/// <summary>
/// The desktop notification host: shows each accepted notice as a toast window in the corner the
/// notice names, on its own STA thread. Notices wait (up to
/// <see cref="DesktopCelebrationDeferral.MaximumPending"/>) while an achievement celebration runs
/// or the visible toasts are at their limit, and a toast closes once its notice is no longer
/// current or its time is up (not while the pointer rests on it).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopNotificationHost : IDesktopNotificationSink, IDisposable
{
    private readonly Func<string> _locale;
    private readonly Func<bool> _light, _reduce, _serial;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new();
    private readonly Queue<DesktopNotification> _pending = new();
    private readonly List<DesktopToastWindow> _visible = [];
    private Dispatcher? _dispatcher;
    private DispatcherTimer? _timer;
    private volatile bool _disposed;

    /// <param name="serial">True while only one toast may show at a time.</param>
    public DesktopNotificationHost(Func<string> locale, Func<bool> light, Func<bool> reduce, Func<bool> serial)
    {
        _locale = locale; _light = light; _reduce = reduce; _serial = serial;
        _thread = new(Run) { IsBackground = true, Name = "GarreRa.DesktopNotifications" };
        _thread.SetApartmentState(ApartmentState.STA); _thread.Start(); _started.Wait(TimeSpan.FromSeconds(3));
    }

    public async ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || _dispatcher is not { HasShutdownStarted: false } dispatcher || !notification.IsCurrent()) return false;
        try
        {
            return await dispatcher.InvokeAsync(() => Accept(notification), DispatcherPriority.Send, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The dispatcher shut down before the notice was taken.
            return false;
        }
    }

    /// <summary>
    /// The notice takes this host's language, theme and motion, then waits its turn. The game
    /// startup hint does not wait: the answer is whether it was placed over the game now, so a
    /// launch whose game window is not in front yet is tried again.
    /// </summary>
    private bool Accept(DesktopNotification notification)
    {
        if (_disposed) return false;
        var notice = notification with
        {
            Locale = _locale(),
            Appearance = _light() ? "light" : "dark",
            ReduceMotion = _reduce(),
        };
        if (notice.GameStartupHint is not null)
            return DesktopCelebrationDeferral.CanDrain(AchievementCelebrationActivity.Shared, _visible.Count, _serial()) && Show(notice, DateTimeOffset.UtcNow);
        if (!DesktopCelebrationDeferral.Enqueue(_pending, notice, DateTimeOffset.UtcNow)) return false;
        Drain();
        return true;
    }

    private void Drain()
    {
        var now = DateTimeOffset.UtcNow;
        DesktopCelebrationDeferral.Prune(_pending, now);
        while (!_disposed && _pending.Count > 0
            && DesktopCelebrationDeferral.CanDrain(AchievementCelebrationActivity.Shared, _visible.Count, _serial()))
            Show(_pending.Dequeue(), now);
    }

    /// <summary>Shows the notice; false when it expired or could not be shown (or placed).</summary>
    private bool Show(DesktopNotification notice, DateTimeOffset now)
    {
        if (!DesktopCelebrationDeferral.Current(notice, now)) { notice.ReportDiagnostic("expired"); return false; }
        DesktopToastWindow? toast = null;
        void Dismiss() => toast?.Close();
        void Open()
        {
            if (notice.Activated is { } activated && notice.IsCurrent()) ThreadPool.QueueUserWorkItem(_ => activated());
            Dismiss();
        }
        try
        {
            if (notice.GameStartupHint is not null)
            {
                var hint = new GameStartupHintCard(notice);
                toast = new DesktopToastWindow(notice, hint, clickThrough: true);
                toast.Show();
                if (!toast.PlaceOverGame(hint.VisibleWidth)) { toast.Close(); notice.ReportDiagnostic("failed"); return false; }
                hint.BeginPresentation(DesktopNotificationMotion.Enabled(notice.ReduceMotion), Dismiss);
            }
            else
            {
                toast = new DesktopToastWindow(notice, DesktopNotificationCard.Create(notice, Open, Dismiss), clickThrough: false);
                toast.MouseLeftButtonUp += (_, e) => { if (!e.Handled) { e.Handled = true; Open(); } };
                toast.Show();
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or ExternalException)
        {
            toast?.Close();
            notice.ReportDiagnostic("failed");
            return false;
        }
        _visible.Add(toast);
        toast.Closed += (_, _) => { _visible.Remove(toast); Place(); Drain(); };
        Place();
        if (notice.PlaySound) System.Media.SystemSounds.Asterisk.Play();
        notice.ReportDiagnostic("shown");
        return true;
    }

    /// <summary>Stacks the toasts of each corner in the order they came, each slot as high as the tallest.</summary>
    private void Place()
    {
        var work = SystemParameters.WorkArea;
        var area = new DesktopToastWorkArea((int)work.Left, (int)work.Top, (int)work.Width, (int)work.Height);
        foreach (var corner in _visible.Where(static toast => !toast.OverGame).GroupBy(static toast => toast.Corner))
        {
            var slot = (int)Math.Ceiling(corner.Max(static toast => toast.ActualHeight));
            var index = 0;
            foreach (var toast in corner)
            {
                var point = DesktopToastPlacement.Resolve(area, (int)Math.Ceiling(toast.ActualWidth), slot, corner.Key, index++);
                toast.Left = point.X; toast.Top = point.Y;
            }
        }
    }

    private void Tick()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var toast in _visible.ToArray())
        {
            // The pointer on a toast holds it past its time, but not past its cause.
            if (!toast.Notice.IsCurrent() || (!toast.IsMouseOver && toast.Notice.PresentUntil < now))
            {
                toast.Notice.ReportDiagnostic("expired");
                toast.Close();
            }
        }
        Drain();
    }

    private void Run()
    {
        try
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _timer = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Tick(), _dispatcher);
            // A celebration that ends lets the waiting notices through without waiting for the tick.
            AchievementCelebrationActivity.Shared.Changed += OnCelebration;
            _started.Set();
            if (!_disposed) Dispatcher.Run();
        }
        finally
        {
            AchievementCelebrationActivity.Shared.Changed -= OnCelebration;
            _timer?.Stop();
            foreach (var toast in _visible.ToArray()) toast.Close();
            _started.Set();
        }
    }

    private void OnCelebration(bool active)
    {
        if (!active && _dispatcher is { HasShutdownStarted: false } dispatcher) dispatcher.BeginInvoke(Drain);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _dispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);
        if (!ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(2));
    }
}

/// <summary>
/// One toast: a topmost, borderless window that never takes focus and stays out of the taskbar
/// and Alt+Tab. A click-through toast also lets the pointer pass to the window beneath.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DesktopToastWindow : Window
{
    [StructLayout(LayoutKind.Sequential)] private struct RectI { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct PointI { public int X, Y; }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out RectI rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref PointI point);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    internal DesktopToastWindow(DesktopNotification notice, FrameworkElement card, bool clickThrough)
    {
        Notice = notice;
        Corner = notice.Position switch
        {
            "topLeft" => DesktopNotificationPosition.TopLeft,
            "bottomLeft" => DesktopNotificationPosition.BottomLeft,
            "topRight" => DesktopNotificationPosition.TopRight,
            _ => DesktopNotificationPosition.BottomRight,
        };
        Content = card;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent;
        Left = -32000; Top = -32000; Title = "GarreRa notification";
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            const int GwlExStyle = -20; const long NoActivate = 0x08000000, ToolWindow = 0x80, Transparent = 0x20;
            SetWindowLongPtr(hwnd, GwlExStyle, new(GetWindowLongPtr(hwnd, GwlExStyle).ToInt64() | NoActivate | ToolWindow
                | (clickThrough ? Transparent : 0)));
        };
    }

    internal DesktopNotification Notice { get; }
    internal DesktopNotificationPosition Corner { get; }
    internal bool OverGame { get; private set; }

    /// <summary>
    /// Places the startup hint over the foreground game window's client area, in its pixels;
    /// false when the game is not in front.
    /// </summary>
    internal bool PlaceOverGame(double visibleWidth)
    {
        var game = OverlayRuntime.Windows.HealthReading.HudGameWindow.ForegroundGameWindow();
        var origin = new PointI();
        if (game == 0 || !GetClientRect(game, out var rect) || !ClientToScreen(game, ref origin)) return false;
        var client = new System.Drawing.Rectangle(origin.X, origin.Y, rect.Right - rect.Left, rect.Bottom - rect.Top);
        if (client.Width <= 0 || client.Height <= 0) return false;
        var target = GameStartupHintCard.Placement(client, GetDpiForWindow(game), visibleWidth);
        SizeToContent = SizeToContent.Manual;
        OverGame = true;
        // After -1 (topmost), flag 0x0010 moves and sizes the window without activating it.
        return SetWindowPos(new WindowInteropHelper(this).Handle, -1, target.X, target.Y, target.Width, target.Height, 0x0010);
    }
}
