/*
 * Shows achievement celebration cards on a dedicated background STA thread that runs its own WPF
 * dispatcher, fed by Submit and Clear from any thread. Actions posted before that dispatcher
 * exists wait in a queue under _postGate and are flushed in order once Run starts. A
 * DispatcherTimer drives Tick, which re-checks at most every 250 ms whether the desktop and user
 * attention allow presentation, advances the shared playback, and switches between 16 ms and 250
 * ms intervals depending on whether a card is active. For each card, the playback asks
 * CreateSurface for a hidden, non-activating topmost window, which Surface keeps placed on one
 * screen's work area. Dispose retires the runtime, shuts the dispatcher down through a posted
 * action and waits up to two seconds for the thread.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarreRa.Desktop;
using GarreRa.HostRuntime.Achievements;
using Forms = System.Windows.Forms;
using Wpf = System.Windows.Media;
using WinInterop = System.Windows.Interop;

namespace GarreRa.OverlayRuntime.Windows;

[SupportedOSPlatform("windows")]
public sealed class NativeAchievementCelebrationRuntime : IAchievementCelebrationSink, IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct LastInputInfo { internal uint Size; internal uint Time; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { internal int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);

    private readonly Thread _thread; private readonly ManualResetEventSlim _started = new();
    /// <summary>
    /// _startupActions holds work posted while _dispatcher is still null; Run drains it under the
    /// same lock.
    /// </summary>
    private readonly object _postGate = new(); private readonly Queue<Action> _startupActions = new();
    private readonly AchievementCelebrationPlayback _playback; private readonly Func<string> _locale;
    private readonly Func<bool> _light,_reduce; private readonly Func<Func<bool>,bool> _play; private readonly Action _stop;
    private Dispatcher? _dispatcher; private DispatcherTimer? _timer; private long _lastTick,_desktopProbe;
    /// <summary>
    /// Written only on the dispatcher thread by Tick and CreateSurface, and read by the playback
    /// through the gate lambda below.
    /// </summary>
    private bool _desktopAllowed;
    private volatile bool _disposed;

    public NativeAchievementCelebrationRuntime(Func<string> locale,Func<bool> light,Func<bool> reduce,
        Func<Func<bool>,bool> play,Action stop)
    {
        _locale=locale;_light=light;_reduce=reduce;_play=play;_stop=stop;
        // The play callback is wrapped so it also reports false once the runtime is disposed, the
        // notice is no longer current, or the desktop can no longer present.
        _playback=new(CreateSurface,()=>_desktopAllowed,current=>_play(()=>!_disposed&&current()
            &&DesktopNotificationEnvironment.CanPresentAchievement()),_stop,AchievementCelebrationActivity.Shared);
        _thread=new(Run){IsBackground=true,Name="GarreRa.AchievementCelebration"};
        // The wait gives up after three seconds, but nothing is lost on timeout because Post
        // queues actions until the dispatcher exists.
        _thread.SetApartmentState(ApartmentState.STA);_thread.Start();_started.Wait(TimeSpan.FromSeconds(3));
    }
    /// <summary>
    /// After disposal, a current notice that already carries a receipt throws so the caller learns
    /// it will not be shown, and anything else is dropped silently. While live, a receipt is
    /// accepted at most once, and currency is checked again on the dispatcher because the notice
    /// can expire while queued.
    /// </summary>
    public void Submit(AchievementCelebration notice)
    {
        if (_disposed)
        {
            if (notice.Receipt is not null && notice.IsCurrent()) throw new InvalidOperationException("Celebration sink has retired.");
            return;
        }
        if (!notice.CanPresent || !notice.IsCurrent()) return;
        if (!notice.TryAcceptReceipt()) return;
        Post(() => { if (!_disposed && notice.IsCurrent()) _playback.SubmitAccepted(notice); });
    }
    /// <summary>
    /// Holding _postGate keeps an enqueue from slipping in between Run publishing _dispatcher and
    /// flushing the backlog. Once shutdown has started, actions are dropped, and a failed
    /// BeginInvoke is ignored.
    /// </summary>
    private void Post(Action action) { lock(_postGate){ var current=_dispatcher; if(current is null) _startupActions.Enqueue(action);
        else if(current.HasShutdownStarted) return; else try{current.BeginInvoke(action,DispatcherPriority.Send);}catch(InvalidOperationException){} } }
    /// <summary>
    /// Runs on the dispatcher thread, so it is ordered after Submits posted before it.
    /// </summary>
    public void Clear() => Post(_playback.Clear);
    private void Run()
    {
        // Changes the DPI awareness of this thread, which hosts every celebration window, and
        // restores the previous context in finally when one was returned.
        var previous=SetThreadDpiAwarenessContext((nint)(-4));
        try
        {
            lock(_postGate){_dispatcher=Dispatcher.CurrentDispatcher;while(_startupActions.TryDequeue(out var action))_dispatcher.BeginInvoke(action,DispatcherPriority.Send);}
            // If Dispose ran during startup, the message loop never starts, so flushed actions
            // never execute, but finally still disposes the playback and releases the constructor.
            if(_disposed)return;
            _lastTick=System.Diagnostics.Stopwatch.GetTimestamp();
            // This DispatcherTimer overload starts the timer at once, bound to this thread's
            // dispatcher.
            _timer=new(TimeSpan.FromMilliseconds(250),DispatcherPriority.Background,(_,_)=>Tick(),_dispatcher);
            _started.Set(); Dispatcher.Run();
        } finally { _timer?.Stop(); _playback.Dispose();
            lock(_postGate) _startupActions.Clear(); _started.Set(); if(previous!=nint.Zero)SetThreadDpiAwarenessContext(previous); }
    }
    private void Tick()
    {
        var now=System.Diagnostics.Stopwatch.GetTimestamp();
        // Elapsed time is measured from tick to tick, so at the 16 ms cadence Advance receives
        // roughly 16 per call even if a tick is late.
        double elapsed=System.Diagnostics.Stopwatch.GetElapsedTime(_lastTick,now).TotalMilliseconds;_lastTick=now;
        // The first tick always probes (_desktopProbe is 0). After that, probes run once 250 ms
        // have passed, which is about every sixteenth tick while a card animates.
        if(_desktopProbe==0 || System.Diagnostics.Stopwatch.GetElapsedTime(_desktopProbe,now).TotalMilliseconds>=250)
        { _desktopAllowed=DesktopNotificationEnvironment.CanPresentAchievement()
            &&AchievementCelebrationAttention.Present(IdleMilliseconds());_desktopProbe=now;
        }
        _playback.Advance(elapsed);
        // Set after Advance so the cadence follows whether anything is still active after this
        // step.
        if(_timer is not null)_timer.Interval=TimeSpan.FromMilliseconds(_playback.HasActive?16:250);
    }
    /// <summary>
    /// Returns null when the notice is stale or when building the window throws. Resetting
    /// _lastTick keeps the time spent creating the window out of the next Advance.
    /// </summary>
    private IAchievementCelebrationSurface? CreateSurface(AchievementCelebration notice)
    {
        if(!notice.IsCurrent())return null;
        // Motion is reduced when the caller asks for it or when the system has client-area
        // animation turned off.
        var card=new AchievementCelebrationCard(_locale(),_light(),_reduce()||!SystemParameters.ClientAreaAnimation,
            notice.AchievementId,notice.Rank,notice.DisplayName,notice.LocalImagePath,
            notice.ContractRecord,notice.SummaryCount,notice.RarityTier,notice.RarityBasisPoints);
        try
        {
            var surface=CreateHiddenSurface(card);
            _desktopAllowed=DesktopNotificationEnvironment.CanPresentAchievement()
                &&AchievementCelebrationAttention.Present(IdleMilliseconds());
            _lastTick=System.Diagnostics.Stopwatch.GetTimestamp();return surface;
        }catch{return null;}
    }
    /// <summary>
    /// Builds a window sized to the card, with a Viewbox that only shrinks it and anchors it
    /// bottom-right. The window starts at a far negative position and is not shown; targetScreen
    /// optionally names the monitor by device name.
    /// </summary>
    internal static Surface CreateHiddenSurface(AchievementCelebrationCard card,
        string? targetScreen=null)
    {
        var window=new Window
        {
            Width=card.Width,Height=card.Height,Content=new Viewbox
            {Child=card,Stretch=Wpf.Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,
                HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom},
            WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,ShowActivated=false,
            Topmost=true,AllowsTransparency=true,Background=Wpf.Brushes.Transparent,
            Left=-32000,Top=-32000,Title="GarreRa achievement",IsHitTestVisible=false
        };
        // The handler runs when the HWND is created, which happens inside the Surface
        // constructor's EnsureHandle, and ORs the three extended styles into the existing ones.
        window.SourceInitialized+=(_,_)=>{var hwnd=new WinInterop.WindowInteropHelper(window).Handle;
            const int GwlExStyle=-20;const nint NoActivate=0x08000000;const nint Transparent=0x20;const nint ToolWindow=0x80;
            SetWindowLongPtr(hwnd,GwlExStyle,new(GetWindowLongPtr(hwnd,GwlExStyle).ToInt64()|NoActivate|Transparent|ToolWindow));};
        // If construction or the first placement throws, the window is closed before rethrowing,
        // so no hidden window leaks.
        try{var surface=new Surface(window,card,targetScreen);surface.UpdatePosition();return surface;}
        catch{window.Close();throw;}
    }
    /// <summary>
    /// Returns null when GetLastInputInfo fails. The unsigned subtraction survives TickCount wrap:
    /// with now 5 and info.Time uint.MaxValue-4, the result is 10.
    /// </summary>
    private static uint? IdleMilliseconds() { var info=new LastInputInfo{Size=(uint)Marshal.SizeOf<LastInputInfo>()};
        if(!GetLastInputInfo(ref info))return null; return (uint)Environment.TickCount - info.Time; }
    /// <summary>
    /// Wraps one celebration window and remembers its screen by device name, along with the last
    /// work area and DPI, so it can skip redundant placement.
    /// </summary>
    internal sealed class Surface : IAchievementCelebrationSurface
    {
        private readonly Window window;private readonly AchievementCelebrationCard card;private readonly nint _hwnd;
        internal nint Handle => _hwnd;
        private string? _screen;private Rectangle _lastArea;private uint _lastDpi;private long _positionProbe;
        internal double PointerOpacity => window.Opacity;
        private AchievementCelebrationPlacement _placement;
        internal Surface(Window window,AchievementCelebrationCard card,string? targetScreen)
        {
            this.window=window;this.card=card;
            // Creating the handle here fires the SourceInitialized style hook.
            _hwnd=new WinInterop.WindowInteropHelper(window).EnsureHandle();
            // Uses the named screen if it is attached, otherwise the screen holding the foreground
            // window.
            var screen=(targetScreen is null?null:Forms.Screen.AllScreens.FirstOrDefault(s=>s.DeviceName==targetScreen))??
                Forms.Screen.FromHandle(GetForegroundWindow());
            _screen=screen.DeviceName;
            // Moves the hidden window onto the chosen monitor at 1×1 before UpdatePosition reads
            // its DPI. Failure throws a Win32Exception built from the last error.
            if(!SetWindowPos(_hwnd,nint.Zero,screen.WorkingArea.Left,screen.WorkingArea.Top,1,1,0x0014))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        public double LifetimeMilliseconds => card.LifetimeMilliseconds;public double EntryMilliseconds => card.EntryMilliseconds;public bool IsVisible => window.IsVisible;
        /// <summary>
        /// Clearing _positionProbe makes UpdatePosition bypass its throttle. The desktop is
        /// re-checked after placing, and the method throws rather than showing on a desktop that
        /// has changed.
        /// </summary>
        public void Show(){ _positionProbe=0; UpdatePosition();
            if(!DesktopNotificationEnvironment.CanPresentAchievement())
                throw new InvalidOperationException("Achievement desktop changed before show.");
            window.Show();UpdatePointerOpacity();}
        public void Hide() => window.Hide();
        public void Advance(double elapsed,int remaining) { card.Advance(elapsed,remaining); UpdatePointerOpacity(); }
        private void UpdatePointerOpacity()
        {
            System.Drawing.Point? point = GetCursorPos(out NativePoint native)
                ? new System.Drawing.Point(native.X,native.Y) : null;
            ApplyPointerPosition(point);
        }
        internal void ApplyPointerPosition(System.Drawing.Point? point)
        {
            // Opacity is 0.5 while the cursor is inside the card's area and 1 otherwise, including
            // when GetCursorPos fails. Assigning only on change avoids needless WPF property
            // updates.
            double wanted=point is not null && _placement.ContainsCard(point.Value)?.5:1;
            if(window.Opacity!=wanted)window.Opacity=wanted;
        }
        public void UpdatePosition()
        {
            var now=System.Diagnostics.Stopwatch.GetTimestamp();
            // Throttled to once per 250 ms.
            if(_positionProbe!=0&&System.Diagnostics.Stopwatch.GetElapsedTime(_positionProbe,now).TotalMilliseconds<250)return;
            _positionProbe=now;
            // If the remembered monitor has disappeared, falls back to the foreground window's
            // screen and remembers that instead.
            var screen=(_screen is null?null:Forms.Screen.AllScreens.FirstOrDefault(s=>s.DeviceName==_screen))??
                Forms.Screen.FromHandle(GetForegroundWindow());
            _screen=screen.DeviceName;
            var area=screen.WorkingArea;uint dpi=GetDpiForWindow(Handle);
            if(area==_lastArea&&dpi==_lastDpi)return;
            var placement=AchievementCelebrationPlacement.ForWorkArea(area,dpi);
            var bounds=placement.Bounds;
            if(!SetWindowPos(Handle,-1,bounds.X,bounds.Y,bounds.Width,bounds.Height,0x0010))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // State is committed only after SetWindowPos succeeds, so a failed placement is tried
            // again on the next unthrottled call.
            card.PrepareGlass(placement.Scale);_placement=placement;_lastArea=area;_lastDpi=dpi;
        }
        public void Dispose() => window.Close();
    }
    /// <summary>
    /// Idempotent. The playback is disposed on the dispatcher thread, and the join is skipped when
    /// called from that thread so it never waits on itself.
    /// </summary>
    public void Dispose()
    {
        if(_disposed)return;_disposed=true;
        Post(()=>{_playback.Dispose();_dispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);});
        if(!ReferenceEquals(Thread.CurrentThread,_thread))_thread.Join(TimeSpan.FromSeconds(2));
    }
}
