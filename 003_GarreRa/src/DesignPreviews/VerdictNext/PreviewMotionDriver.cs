/*
 * Runs the VerdictModule motion preview: a single CompositionTarget.Rendering handler feeds
 * Stopwatch deltas into a LightingClock, and Refresh adds or removes that handler whenever load
 * state, visibility, owner minimizing, sweep settings, pause or the system animation setting
 * change. The clock advances on every frame, but MotionSeconds is published and a repaint
 * requested at most about 60 times a second. Status text is derived from the same state and is
 * reported through StatusChanged only when it differs from the last reported text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>
/// Owns the controlled CompositionTarget.Rendering subscription. There is no
/// DispatcherTimer and never more than one subscription.
/// </summary>
internal sealed class PreviewMotionDriver
{
    private readonly VerdictModule _module;
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly LightingClock _clock = new();
    private double _last, _lastDraw;
    private bool _subscribed, _hadLight;
    private string _lastStatus = "";

    public event Action<string>? StatusChanged;

    public string Status
    {
        get
        {
            // The checks run in precedence order, so reduced motion outranks a disabled or paused
            // sweep, and the clock position matters only when none of them applies.
            if (_module.ReducedMotion)
                return "系统已关闭动画：掠光停用";
            if (!_module.SweepEnabled || _module.SweepStrength <= 0)
                return "掠光已关闭";
            if (_module.MotionPaused)
                return "掠光已暂停";
            if (LightingTimeline.Sample(_clock.Seconds, 0).Active)
                return "播放中 · 左上折角掠光";
            if (LightingTimeline.Sample(_clock.Seconds, 1).Active)
                return "播放中 · 右下折角掠光";
            return "短暂停歇 · 即将继续";
        }
    }

    private void NotifyStatus()
    {
        string value = Status;
        if (value == _lastStatus)
            return;
        _lastStatus = value;
        StatusChanged?.Invoke(value);
    }

    public PreviewMotionDriver(VerdictModule module)
    {
        _module = module;
        module.Loaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged +=
                SystemMotionChanged;
            Refresh();
        };
        module.Unloaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -=
                SystemMotionChanged;
            Stop();
        };
        module.IsVisibleChanged += (_, _) => Refresh();
    }

    private void SystemMotionChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            // Invoke runs Refresh synchronously on the module's dispatcher thread, where the
            // module's properties are read and written.
            _module.Dispatcher.Invoke(Refresh);
        }
    }

    /// <summary>Loaded, visible, not minimized, enabled and not reduced motion.</summary>
    internal static bool ShouldRun(
        bool loaded,
        bool visible,
        bool minimized,
        bool enabled,
        bool paused,
        bool reduced,
        double strength)
    {
        return loaded && visible && !minimized && enabled && !paused &&
            !reduced && strength > 0;
    }

    public void Refresh()
    {
        _module.ReducedMotion = !SystemParameters.ClientAreaAnimation;
        // Minimized is taken from the Owner of the hosting window; with no window or no owner the
        // test is false.
        var window = Window.GetWindow(_module)?.Owner;
        bool run = ShouldRun(
            _module.IsLoaded,
            _module.IsVisible,
            window?.WindowState == WindowState.Minimized,
            _module.SweepEnabled,
            _module.MotionPaused,
            _module.ReducedMotion,
            _module.SweepStrength);
        if (run && !_subscribed)
        {
            // Resetting _last here makes the first frame's delta start now, rather than span the
            // whole stopped interval.
            _last = _watch.Elapsed.TotalSeconds;
            CompositionTarget.Rendering += RenderFrame;
            _subscribed = true;
        }
        else if (!run)
            Stop();
        _module.InvalidateVisual();
        NotifyStatus();
    }

    private void Stop()
    {
        // The flag lets Stop be called repeatedly without touching the event.
        if (_subscribed)
            CompositionTarget.Rendering -= RenderFrame;
        _subscribed = false;
    }

    public void Restart()
    {
        _clock.Restart();
        _module.MotionSeconds = 0;
        Refresh();
    }

    private void RenderFrame(object? sender, EventArgs e)
    {
        double now = _watch.Elapsed.TotalSeconds;
        // Advance clamps each delta to 0.1 s, so a long stall between frames moves the clock by at
        // most that amount.
        _clock.Advance(now - _last, true);
        _last = now;
        // Protect secondary monitors: cap preview drawing to 60 Hz.
        if (now - _lastDraw < 1.0 / 60)
            return;

        _module.MotionSeconds = _clock.Seconds;
        bool light =
            LightingTimeline.Sample(_clock.Seconds, 0).Active ||
            LightingTimeline.Sample(_clock.Seconds, 1).Active;
        // Repaints while a sweep is lit and once more on the first unlit frame after it, which
        // clears the last sweep; quiet gaps request no repaint.
        if (light || _hadLight)
            _module.InvalidateVisual();
        _hadLight = light;
        _lastDraw = now;
        NotifyStatus();
    }
}
