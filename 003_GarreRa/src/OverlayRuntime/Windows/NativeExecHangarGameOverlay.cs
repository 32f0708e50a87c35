/*
 * Shows a small click-through status card over the client area of the foreground game window,
 * using its own STA thread and WPF dispatcher. Present and Clear each bump _epoch under _gate
 * before posting, and a posted action runs only if its epoch is still the latest, so an older call
 * never overrides a newer one. Sync runs after each accepted Present and on a 250 ms timer. It
 * hides the window unless a frame is current, the menu is hidden, the desktop allows presentation
 * and the foreground window is a non-minimized StarCitizen.exe window. Otherwise it advances the
 * frame clock by the time since receipt and positions the card through
 * ExecHangarGameOverlayPlacement.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarreRa.Desktop;
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Tools;
using Wpf = System.Windows.Media;
using WinInterop = System.Windows.Interop;

namespace GarreRa.OverlayRuntime.Windows;

[SupportedOSPlatform("windows")]
public sealed class NativeExecHangarGameOverlay : IExecHangarGameOverlaySink, IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct RectI { public int Left,Top,Right,Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct PointI { public int X,Y; }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd,out RectI rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd,ref PointI point);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd,int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd,int index,nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);

    private readonly Thread _thread;
    private readonly Func<bool> _menuVisible;
    private readonly Func<string> _locale;
    private readonly ManualResetEventSlim _started = new();
    private readonly object _gate = new();
    private Dispatcher? _dispatcher;
    private Window? _window;
    private ExecHangarGameOverlayCard? _card;
    private DispatcherTimer? _timer;
    private ExecHangarGameOverlayFrame? _frame;
    private Func<bool>? _current;
    private long _epoch;
    private long _received;
    private volatile bool _disposed;
    /// <summary>
    /// _ready is true only between a successful startup and the end of Run, so Available is false
    /// both before startup and after a failure.
    /// </summary>
    private volatile bool _ready;

    public NativeExecHangarGameOverlay(Func<bool> menuVisible,Func<string> locale)
    {
        _menuVisible=menuVisible;
        _locale=locale;
        _thread=new(Run){IsBackground=true,Name="GarreRa.ExecHangarGameOverlay"};
        // Unlike the celebration runtime, Post drops actions while no dispatcher exists, so
        // Present is refused until _ready is set.
        _thread.SetApartmentState(ApartmentState.STA);_thread.Start();_started.Wait(TimeSpan.FromSeconds(3));
    }

    public bool Available => _ready && !_disposed;

    public void Present(ExecHangarGameOverlayFrame frame,Func<bool> isCurrent)
    {
        long epoch;
        lock(_gate)
        {
            if(!Available||!isCurrent())return;
            // The epoch is taken inside the lock, so it matches the order in which calls are
            // posted.
            epoch=Interlocked.Increment(ref _epoch);
            Post(() =>
            {
                if(_disposed||epoch!=Volatile.Read(ref _epoch)||!isCurrent())return;
                _frame=frame;
                _current=isCurrent;
                // Records when the frame arrived. Sync adds the age since then to the frame's
                // clock.
                _received=System.Diagnostics.Stopwatch.GetTimestamp();
                Sync();
            });
        }
    }

    public void Clear()
    {
        long epoch;
        lock(_gate)
        {
            epoch=Interlocked.Increment(ref _epoch);
            // Clear also bumps the epoch, so any Present still queued before it is discarded.
            Post(() => {if(epoch!=Volatile.Read(ref _epoch))return;_frame=null;_current=null;_window?.Hide();});
        }
    }

    private void Post(Action action)
    {
        var dispatcher=_dispatcher;
        if(dispatcher is null||dispatcher.HasShutdownStarted)return;
        try{dispatcher.BeginInvoke(action,DispatcherPriority.Send);}catch(InvalidOperationException){}
    }

    private void Run()
    {
        var previous=SetThreadDpiAwarenessContext((nint)(-4));
        try
        {
            _dispatcher=Dispatcher.CurrentDispatcher;_card=new();
            // The window has a fixed initial size, and the Viewbox fills it so the card stretches
            // to whatever bounds SetWindowPos later applies.
            _window=new(){Width=140,Height=52,Content=new Viewbox{Child=_card,Stretch=Wpf.Stretch.Fill},
                WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,ShowActivated=false,
                AllowsTransparency=true,Background=Wpf.Brushes.Transparent,Topmost=true,IsHitTestVisible=false,
                Left=-32000,Top=-32000,Title="GarreRa Executive Hangar"};
            // Adds the same three extended-style bits named in the celebration runtime. The hook
            // answers two specific messages itself with fixed results and leaves every other
            // message unhandled.
            _window.SourceInitialized+=(_,_)=>{var hwnd=new WinInterop.WindowInteropHelper(_window).Handle;
                const int ex=-20;SetWindowLongPtr(hwnd,ex,new(GetWindowLongPtr(hwnd,ex).ToInt64()
                    |0x08000000|0x80|0x20));
                WinInterop.HwndSource.FromHwnd(hwnd)?.AddHook((nint _,int msg,nint w,nint _,ref bool handled)=>
                {
                    if(msg==0x0084){handled=true;return new(-1);}
                    if(msg==0x21){handled=true;return new(3);}
                    return nint.Zero;
                });};
            // Forces the HWND, and so the hook, to exist before the timer starts and _ready is
            // raised.
            new WinInterop.WindowInteropHelper(_window).EnsureHandle();
            _timer=new(TimeSpan.FromMilliseconds(250),DispatcherPriority.Background,(_,_)=>Sync(),_dispatcher);
            _ready=true;_started.Set();
            // If disposal arrived during startup, the message loop is skipped and finally closes
            // the window.
            if(!_disposed)Dispatcher.Run();
        }
        catch{_ready=false;}
        finally{_ready=false;_timer?.Stop();_window?.Close();_started.Set();
            if(previous!=nint.Zero)SetThreadDpiAwarenessContext(previous);}
    }

    private void Sync()
    {
        try
        {
            // Any single failing condition hides the window, which the timer then keeps hidden
            // until all conditions hold again.
            if(_disposed||_frame is not {} frame||_current?.Invoke()!=true||_menuVisible()
                ||!DesktopNotificationEnvironment.CanPresentAchievement()
                ||!TryGame(out nint game,out Rectangle client)){_window?.Hide();return;}
            var age=System.Diagnostics.Stopwatch.GetElapsedTime(_received);
            // A frame received 2 s ago with clock t is shown at t+2 s. If its Boundary is t+1 s,
            // the window hides instead.
            var current=frame with{Now=frame.Now+age};
            if(age>TimeSpan.FromSeconds(6)||current.Now>=frame.Boundary){_window!.Hide();return;}
            _card!.Update(current,_locale());
            // Placement uses the card's width after Update, so it reflects the newly rendered
            // content.
            var target=ExecHangarGameOverlayPlacement.ForGame(client,GetDpiForWindow(game),frame.Position,_card.Width);
            if(!SetWindowPos(new WinInterop.WindowInteropHelper(_window!).Handle,-1,target.X,target.Y,
                target.Width,target.Height,0x0010)){_window!.Hide();return;}
            if(!_window!.IsVisible)_window.Show();
        }catch{_window?.Hide();}
    }

    /// <summary>
    /// Reports the client rectangle in screen coordinates. The foreground window is checked again
    /// after the slower steps, and the method returns false if focus moved during the check.
    /// </summary>
    private static bool TryGame(out nint game,out Rectangle client)
    {
        game=GetForegroundWindow();client=default;
        if(game==nint.Zero||IsIconic(game))return false;
        GetWindowThreadProcessId(game,out var pid);
        if(!StringComparer.OrdinalIgnoreCase.Equals(ProcessSnapshotNames.FindForeground(pid),
            "StarCitizen.exe"))return false;
        if(GetForegroundWindow()!=game||!GetClientRect(game,out var rect))return false;
        var origin=new PointI();
        if(!ClientToScreen(game,ref origin))return false;
        client=new(origin.X,origin.Y,rect.Right-rect.Left,rect.Bottom-rect.Top);
        return client.Width>0&&client.Height>0&&GetForegroundWindow()==game;
    }

    public void Dispose()
    {
        // Disposal and the epoch bump happen under _gate, so no Present can slip in afterwards,
        // and pending ones are discarded.
        lock(_gate){if(_disposed)return;_disposed=true;Interlocked.Increment(ref _epoch);}
        Post(() => {_frame=null;_window?.Hide();_dispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);});
        // The join is skipped when Dispose runs on the overlay thread, which would otherwise wait
        // on itself.
        if(!ReferenceEquals(Thread.CurrentThread,_thread))_thread.Join(TimeSpan.FromSeconds(2));
    }
}
