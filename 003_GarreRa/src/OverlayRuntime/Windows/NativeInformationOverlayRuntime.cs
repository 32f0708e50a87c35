using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Interop;
using System.Windows.Threading;
using GarreRa.Core.Overlay;
using GarreRa.Desktop;
using GarreRa.HostRuntime.HealthReading;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Presence;
using GarreRa.OverlayRuntime.Windows.HealthReading;

namespace GarreRa.OverlayRuntime.Windows;

/// <summary>
/// The in-game information overlay on Windows: it owns the overlay window
/// (<see cref="OverlayCompositionHudWindow"/>) and the overlay's toggle hotkey on its own STA
/// thread, applies the workspace the host gives it (Sync, Open, Close, Retry), reports its state
/// (to the host's state subscribers and the native overlay observation), counts the seconds it is
/// open for the usage heartbeat, and takes the own health reading for the visor's ring. It opens,
/// closes and focuses the game as the workspace's settings ask when the game starts, comes to the
/// foreground or leaves it. While the GaldaLia pet shows in the open window, its session runs and
/// its usage progress counts.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NativeInformationOverlayRuntime : IInformationOverlayRuntime, IInformationOverlayRuntimeStateSource,
    IInformationOverlayUsageMeter, INativeOverlayObservationReader
{
    private const int HotkeyMessage = 0x0312;
    /// <summary>The first id of the range the overlay's hotkeys use.</summary>
    private const int HotkeyId = 23360;
    private const uint NoRepeat = 0x4000;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);

    private readonly string _runtimeId = Guid.NewGuid().ToString("N");
    private readonly OverlayUsageClock _usage = new();
    private readonly PetUsageProgress _petUsage;
    private readonly PetRuntimeSession _pet = new();
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new();
    private Dispatcher? _dispatcher;
    private HwndSource? _messages;
    private OverlayCompositionHudWindow? _window;
    private InformationOverlayRuntimeWorkspace? _workspace;
    private volatile InformationOverlayRuntimeSnapshot _state = new(0, "closed", false, nameof(OverlaySkin.Default), false);
    private volatile NativeOverlayHotkeyObservation _hotkey = new("unavailable", null!, 0, 0, null!);
    private string? _registered;
    /// <summary>Whether the game ran and its window was in the foreground at the last look; null before the first.</summary>
    private (bool Running, bool Foreground)? _game;
    private volatile bool _disposed;

    public event Action<InformationOverlayRuntimeSnapshot>? StateChanged;

    /// <param name="productRoot">The data root the pet's usage progress is kept under; null keeps it in memory only.</param>
    public NativeInformationOverlayRuntime(string? productRoot = null)
    {
        _petUsage = new(productRoot);
        _thread = new(Run) { IsBackground = true, Name = "GarreRa.InformationOverlay" };
        _thread.SetApartmentState(ApartmentState.STA); _thread.Start(); _started.Wait(TimeSpan.FromSeconds(3));
    }

    /// <summary>The own health as last read from the game's HUD, for the visor's ring.</summary>
    internal (OverlayVisorVitals Vitals, float Fill) LocalVitals { get; private set; }

    internal void ReportLocalVitals(SelfHealthVisorKind kind, float fill) =>
        LocalVitals = (kind switch
        {
            SelfHealthVisorKind.Alive => OverlayVisorVitals.Alive,
            SelfHealthVisorKind.Downed => OverlayVisorVitals.Downed,
            SelfHealthVisorKind.Dead => OverlayVisorVitals.Ended,
            _ => OverlayVisorVitals.None,
        }, fill);

    public bool IsOverlayOpen => _usage.IsOpen;

    public long TakeOpenSeconds()
    {
        _usage.Sample(_state.IsVisible, Stopwatch.GetTimestamp());
        return _usage.TakeSeconds();
    }

    public async ValueTask<InformationOverlayRuntimeSnapshot> ExecuteAsync(InformationOverlayRuntimeCommand command,
        InformationOverlayRuntimeWorkspace workspace, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (_disposed || _dispatcher is not { HasShutdownStarted: false } dispatcher)
            return _state with { WindowState = "unavailable", IsVisible = false };
        return await dispatcher.InvokeAsync(() => Apply(command, workspace), DispatcherPriority.Send, cancellationToken);
    }

    public ValueTask<NativeOverlayObservation> ReadNativeOverlayObservationAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var state = _state;
        var window = _disposed ? "unavailable" : state.WindowState;
        return ValueTask.FromResult(new NativeOverlayObservation(_runtimeId, state.AppliedRevision, window,
            state.IsVisible && !_disposed, false, _hotkey, new NativeOverlayPreviewObservation(null!, null, false, false)));
    }

    /// <summary>
    /// Applies the workspace (its revision, skin and hotkey), then the command: Open shows the window
    /// unless the workspace is invalid (then "failed"), Close hides it, Retry opens a failed overlay
    /// again, Sync keeps the window as it is. An overlay that opens hands the foreground to the game's
    /// window when the settings ask it.
    /// </summary>
    private InformationOverlayRuntimeSnapshot Apply(InformationOverlayRuntimeCommand command, InformationOverlayRuntimeWorkspace workspace)
    {
        _workspace = workspace;
        ConfigureHotkey(workspace, command == InformationOverlayRuntimeCommand.Retry);
        var skin = workspace.Settings.Skin;
        var fallback = !Enum.IsDefined(skin);
        var state = command switch
        {
            InformationOverlayRuntimeCommand.Open => workspace.HasInvalidConfiguration ? "failed" : "open",
            InformationOverlayRuntimeCommand.Close => "closed",
            InformationOverlayRuntimeCommand.Retry when _state.WindowState == "failed" => workspace.HasInvalidConfiguration ? "failed" : "open",
            _ => _state.WindowState,
        };
        var opened = state == "open" && !_state.IsVisible;
        Show(state == "open");
        if (opened && workspace.Settings.AutoFocusGameWindowOnOpen && HudGameWindow.ReadableGameWindow(true) is var game && game != 0)
            SetForegroundWindow(game);
        OverlayVisorRefreshCounts.Sync();
        Present();
        return Publish(new(workspace.Revision, state, state == "open", (fallback ? OverlaySkin.Default : skin).ToString(), fallback));
    }

    private void Show(bool visible)
    {
        _usage.Sample(visible, Stopwatch.GetTimestamp());
        _window?.SetVisible(visible);
    }

    /// <summary>
    /// Hands the window the visor's scene for the workspace, the roster the host read for it and
    /// the own health, with how many of the roster's rows are the own member's.
    /// </summary>
    private void Present()
    {
        if (_workspace is not { } workspace || _window is not { } window) return;
        var (scene, self) = OverlayVisorSceneBuilder.Roster(workspace);
        var own = self is null ? 0 : scene.Players.Count(p => string.Equals(p.Name, self, StringComparison.OrdinalIgnoreCase));
        window.Present(OverlayVisorSceneBuilder.Build(workspace, scene, self, LocalVitals), own, LocalVitals.Vitals);
    }

    /// <summary>
    /// Counts the pet's usage and runs its session while it is eligible (the GaldaLia skin in the
    /// open, shown window), suspending the session when it stops being so.
    /// </summary>
    private void SamplePet()
    {
        var now = Environment.TickCount64;
        var shown = _window?.IsVisible == true;
        _petUsage.Sample(now, _state, shown);
        if (PetUsageCounter.IsEligible(_state, shown)) _pet.Start(now);
        else if (_pet.Active) _pet.Suspend(now);
    }

    private InformationOverlayRuntimeSnapshot Publish(InformationOverlayRuntimeSnapshot state)
    {
        _state = state;
        // A failing subscriber does not stop the overlay.
        try { StateChanged?.Invoke(state); } catch (Exception) { }
        return state;
    }

    /// <summary>
    /// Registers the workspace's toggle hotkey on the message window, replacing the one before; an
    /// unchanged binding is registered again only on Retry. The registered hotkey is the only
    /// channel here (there is no raw in-game channel), so a registered chord reports "desktopOnly".
    /// </summary>
    private void ConfigureHotkey(InformationOverlayRuntimeWorkspace workspace, bool retry)
    {
        var binding = workspace.HotkeyEnabled ? workspace.HotkeyBinding : null;
        var previous = _hotkey;
        if (binding == _registered && previous.State != "unavailable" && !retry) return;
        if (_messages is { } window) UnregisterHotKey(window.Handle, HotkeyId);
        _registered = binding;
        var plan = OverlayHotkeyBindingPolicy.Build(binding, workspace.HotkeyEnabled, null, false);
        string state;
        if (plan.InformationState == OverlayHotkeyBindingState.Disabled) state = "disabled";
        else if (plan.InformationHotkey is not { } chord) state = "invalid";
        else
        {
            var registered = _messages is { } messages && RegisterHotKey(messages.Handle, HotkeyId, chord.Modifiers | NoRepeat, chord.VirtualKey);
            // 1409 is ERROR_HOTKEY_ALREADY_REGISTERED: another program holds the chord.
            state = InformationHotkeyChannel.State(true, registered, false, !registered && Marshal.GetLastWin32Error() == 1409);
        }
        _hotkey = previous with { State = state, Binding = workspace.HotkeyEnabled ? binding! : null!, ConfigurationRevision = previous.ConfigurationRevision + 1 };
    }

    /// <summary>
    /// Opens or closes the overlay as <see cref="Follow"/> asks, from the game process the desktop
    /// watches and whether the game's window is in the foreground; the first look only sets the baseline.
    /// </summary>
    private void FollowGame()
    {
        var now = (SharedGameProcesses.IsRunning(), HudGameWindow.IsGameForeground());
        var before = _game ?? now;
        _game = now;
        if (_workspace is { } workspace && Follow(workspace.Settings, before, now) is { } command &&
            command == InformationOverlayRuntimeCommand.Open != _state.IsVisible)
            Apply(command, workspace);
    }

    /// <summary>
    /// What a change of the game asks of the overlay: open when the game starts
    /// (AutoOpenOverlayOnGameStart) or its window comes to the foreground
    /// (AutoOpenOverlayOnGameForeground), close when its window leaves the foreground
    /// (AutoCloseOverlayOnGameBackground); null when the settings ask nothing.
    /// </summary>
    internal static InformationOverlayRuntimeCommand? Follow(OverlayDisplaySettings settings,
        (bool Running, bool Foreground) before, (bool Running, bool Foreground) now) =>
        settings.AutoOpenOverlayOnGameStart && now.Running && !before.Running ||
        settings.AutoOpenOverlayOnGameForeground && now.Foreground && !before.Foreground ? InformationOverlayRuntimeCommand.Open
        : settings.AutoCloseOverlayOnGameBackground && before.Foreground && !now.Foreground ? InformationOverlayRuntimeCommand.Close
        : null;

    /// <summary>A press of the toggle hotkey opens a closed overlay and closes an open one.</summary>
    private void Toggle()
    {
        if (_workspace is not { } workspace) return;
        var state = Apply(_state.IsVisible ? InformationOverlayRuntimeCommand.Close : InformationOverlayRuntimeCommand.Open, workspace);
        var hotkey = _hotkey;
        _hotkey = hotkey with { AcceptedInputCount = hotkey.AcceptedInputCount + 1, LastOutcome = state.WindowState };
    }

    private void Run()
    {
        try
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // HWND_MESSAGE (-3) as parent: a window that only receives the hotkey's messages.
            _messages = new HwndSource(new HwndSourceParameters("GarreRa.InformationOverlay") { ParentWindow = -3, WindowStyle = 0 });
            _messages.AddHook((nint _, int message, nint wParam, nint _, ref bool handled) =>
            {
                if (message == HotkeyMessage && (int)wParam == HotkeyId) { handled = true; Toggle(); }
                return 0;
            });
            _window = new OverlayCompositionHudWindow();
            // Open time is counted from samples at least every second (the clock drops longer gaps).
            // The visor's scene follows the own health reading, and the window the game, at the same pace.
            var usage = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, _) => { FollowGame(); _usage.Sample(_state.IsVisible, Stopwatch.GetTimestamp()); OverlayVisorRefreshCounts.Timer(); Present(); SamplePet(); }, _dispatcher);
            _started.Set();
            if (!_disposed) Dispatcher.Run();
            usage.Stop();
        }
        finally
        {
            if (_messages is { } messages) UnregisterHotKey(messages.Handle, HotkeyId);
            _window?.Dispose();
            _messages?.Dispose();
            _petUsage.Dispose();
            _started.Set();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _dispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);
        if (!ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(2));
    }
}
