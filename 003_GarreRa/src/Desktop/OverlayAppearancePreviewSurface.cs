/*
 * Runs the production overlay HUD window as a standalone preview that shows sample content instead
 * of live data. The constructor builds the HUD with an empty roster and a fixed example chat
 * channel, then Refresh pushes the frame's settings, viewport, DPI and the local barrage buffer
 * into it. Update takes only newer frame revisions, and Play and PublishExample inject sample
 * notices, events and barrage lines. Each queued event carries a lease whose callback lets the HUD
 * drop it once the lease is invalidated. Two 40 ms DispatcherTimers script a multi-event sequence
 * and watch the startup transition, each with a hard time cap, and entry points must run on the
 * creating dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GarreRa.Core.Overlay;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.Desktop;

/// <summary>Self-contained official-preview renderer that exactly reuses the production overlay surface.</summary>
internal sealed class OverlayAppearancePreviewSurface : IDisposable
{
    private const string Channel = "appearance-center-example";
    /// <summary>
    /// Captured at construction, so the instance must be created on the UI thread that will later
    /// call it; VerifyAlive and Dispose check access against this dispatcher.
    /// </summary>
    private readonly Dispatcher _owner = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Barrage buffer, held to eight entries by PublishExample and copied into the HUD on every
    /// Refresh.
    /// </summary>
    private readonly List<OverlayChatMessage> _messages = new();
    /// <summary>
    /// One lease per queued example event; setting Current to false makes that event's visibility
    /// callback return false.
    /// </summary>
    private readonly List<ExampleLease> _events = new();
    private readonly OverlayCompositionHudWindow _hud;
    private readonly OverlaySceneContext _scene;
    private OverlayAppearancePreviewFrame _frame;
    private Rect _bounds;
    private double _dpi;
    /// <summary>
    /// Shared by event numbers and chat message ids, so both draw from one increasing counter.
    /// </summary>
    private long _sequence;
    private bool _disposed;
    /// <summary>
    /// Id of the live notice shown by Play, kept so a repeated Notice, NoticeDismiss or Clear can
    /// remove it first.
    /// </summary>
    private Guid? _notice;
    private DispatcherTimer? _exampleSequence;
    /// <summary>
    /// Step index for AdvanceExampleSequence; it drives the expected visible count and the action
    /// taken at each step.
    /// </summary>
    private int _examplePhase;
    /// <summary>
    /// Stopwatch timestamp ending the settle wait; zero means no wait is pending.
    /// </summary>
    private long _exampleWaitUntil;
    private long _exampleDeadline;
    private DispatcherTimer? _previewTransition;
    private long _previewTransitionEnd;
    private long _previewTransitionLimit;
    internal OverlayCompositionHudWindow Hud => _hud;
    internal long AppliedRevision => _frame.Revision;
    internal bool Released => _disposed;

    internal OverlayAppearancePreviewSurface(
        OverlayAppearancePreviewFrame frame,
        Rect bounds,
        double dpi,
        bool protectControlsOnCreate = false)
    {
        // Validated before any field is set, so a bad viewport throws before a HUD window is
        // created.
        ValidateViewport(bounds, dpi);
        _frame = frame ?? throw new ArgumentNullException(nameof(frame));
        _bounds = bounds;
        _dpi = dpi;
        _scene = OverlaySceneContext.Local(frame.Settings.ScenePreference) with
        {
            ChatChannelId = Channel,
            ChatChannelTitle = "Preview examples",
        };
        _hud = new OverlayCompositionHudWindow(
            new OverlayAuthorizedRoster(Array.Empty<PlayerRow>()),
            Array.Empty<OverlayChatMessage>(),
            frame.DesktopLayout(),
            frame.Settings,
            new OverlayRosterSelectionSettings(null, null, false, OverlayRosterOverflowMode.Summary, 0, 10),
            frame.Language,
            false,
            EmptyCommand(),
            PlayerPresenceKind.Offline,
            "",
            bounds,
            OverlayStartupTransitionContext.ForLanguage(frame.Language),
            _scene,
            dpi,
            null);
        // Quiet examples are prepared before the first Refresh and before Show, so the window is
        // set up for preview content from its first frame.
        _hud.PrepareQuietPreviewExamples();
        Refresh(frame, bounds, dpi);
        if (protectControlsOnCreate)
        {
            _hud.PreparePreviewControlProtection();
        }
        // A constructor that throws hands no instance back to the caller, so the HUD is disposed
        // here to avoid leaving the window behind.
        try
        {
            _hud.Show();
        }
        catch
        {
            _hud.Dispose();
            throw;
        }
    }

    internal bool Update(OverlayAppearancePreviewFrame frame, Rect bounds, double dpi)
    {
        VerifyAlive();
        ArgumentNullException.ThrowIfNull(frame);
        // Stale or repeated revisions are ignored without touching state: with revision 5 applied,
        // a frame at 5 returns false and a frame at 6 is applied.
        if (frame.Revision <= _frame.Revision)
        {
            return false;
        }
        ValidateViewport(bounds, dpi);
        // Events from a running sequence are withdrawn because the sequence was built for the old
        // settings; single events queued outside a sequence are left alone.
        if (_exampleSequence is not null)
        {
            StopExampleSequence();
            InvalidatePreviewEvents();
        }
        StopPreviewTransition();
        // Fields are assigned only after Refresh succeeds, so if it throws AppliedRevision keeps
        // the old value and the same frame can be retried.
        Refresh(frame, bounds, dpi);
        _frame = frame;
        _bounds = bounds;
        _dpi = dpi;
        return true;
    }

    internal void PublishExample(OverlayAppearancePreviewExample example)
    {
        VerifyAlive();
        if (!Enum.IsDefined(example))
        {
            throw new ArgumentOutOfRangeException(nameof(example));
        }
        // Any language tag starting with "zh", compared ordinally, selects the Chinese texts; all
        // others get English.
        var chinese = _frame.Language.StartsWith("zh", StringComparison.Ordinal);
        switch (example)
        {
            case OverlayAppearancePreviewExample.Notice:
                _hud.QueueCommunicationEvent(
                    chinese ? "召集与提醒 · 预览示例" : "Rally & reminder · preview example",
                    chinese ? "这是一条示例提醒，不是实际舰队消息。" : "Example reminder, not a real fleet message.");
                break;
            case OverlayAppearancePreviewExample.Event:
                // Odd ids are urgent and even ids are not, so repeated examples alternate, e.g.
                // event 1 urgent and event 2 normal.
                var eventId = ++_sequence;
                _hud.QueueGameEventNotification(
                    OverlayEventNotificationTypes.PresenceChanged,
                    chinese ? $"事件 {eventId} · 预览示例" : $"Event {eventId} · preview example",
                    chinese ? "示例成员状态变化；保留正常事件顺序。" : "Example presence change; normal event ordering.",
                    soundEligible: false,
                    urgent: eventId % 2 != 0);
                break;
            case OverlayAppearancePreviewExample.Barrage:
                // At eight messages the oldest is dropped before adding, so the buffer always
                // holds the latest eight.
                if (_messages.Count == 8)
                {
                    _messages.RemoveAt(0);
                }
                _messages.Add(new OverlayChatMessage(
                    ++_sequence, Channel, "Preview peer", "示例成员",
                    chinese ? "这是一条预览示例弹幕。" : "This is an example preview message.",
                    DateTimeOffset.UtcNow, false, false, "#D5C59F", null, null));
                // Barrage lines reach the HUD only through Refresh, unlike notices and events,
                // which are queued directly.
                Refresh(_frame, _bounds, _dpi);
                break;
        }
    }

    private void Refresh(OverlayAppearancePreviewFrame frame, Rect bounds, double dpi)
    {
        // Always passes an empty roster, empty commands, offline presence and no presence text, so
        // only the appearance settings vary between refreshes.
        _hud.UpdatePreviewBarrageFrameRate(frame.BarrageFrameRate);
        _hud.RefreshWithDpi(
            new OverlayAuthorizedRoster(Array.Empty<PlayerRow>()),
            _messages.ToArray(),
            frame.DesktopLayout(),
            frame.Settings,
            new OverlayRosterSelectionSettings(null, null, false, OverlayRosterOverflowMode.Summary, 0, 10),
            frame.Language,
            false,
            EmptyCommand(),
            PlayerPresenceKind.Offline,
            "",
            bounds,
            OverlayStartupTransitionContext.ForLanguage(frame.Language),
            _scene with { Preference = frame.Settings.ScenePreference },
            dpi,
            PreviewModules(frame));
    }

    private OverlayModulePresentation PreviewModules(OverlayAppearancePreviewFrame frame)
    {
        // The scene preference follows the current frame while the example channel id and title
        // stay fixed.
        var itinerary = _scene with { Preference = frame.Settings.ScenePreference };
        var empty = new OverlayModuleScene(new OverlaySceneSnapshot(Array.Empty<PlayerRow>(), false, itinerary), EmptyCommand(), Array.Empty<OverlayChatMessage>(), null, true, Channel);
        var roster = empty with { };
        // Only the roster module is switched to the Community scene kind; the other modules reuse
        // the empty scene.
        roster.Scene = new OverlaySceneSnapshot(Array.Empty<PlayerRow>(), false, itinerary with { Kind = OverlaySceneKind.Community });
        // The chat module alone carries the barrage buffer, keyed to the example channel.
        var chat = empty with { Chat = _messages.ToArray(), ChatSourceKeys = new BenchmarkSourceKeyList<string>(Channel) };
        return new OverlayModulePresentation(roster, empty, empty, chat, empty, Channel);
    }

    private static OverlayCommandState EmptyCommand() => new(null, null, null, null, null, null);

    private static void ValidateViewport(Rect bounds, double dpi)
    {
        // Width and height must be 1 to 16384 and DPI 0.5 to 8, and each side times DPI must stay
        // within 16384: width 4000 at DPI 4 gives 16000 and passes, at DPI 5 it gives 20000 and
        // throws; the exception names bounds even when DPI is the bad value.
        if (bounds.IsEmpty || !double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
            bounds.Width < 1 || bounds.Width > 16_384 ||
            bounds.Height < 1 || bounds.Height > 16_384 ||
            !double.IsFinite(dpi) || dpi < .5 || dpi > 8 ||
            bounds.Width * dpi > 16_384 || bounds.Height * dpi > 16_384)
        {
            throw new ArgumentOutOfRangeException(nameof(bounds));
        }
    }

    private void VerifyAlive()
    {
        _owner.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        // Checks the thread but not the disposed flag, so repeated Dispose calls return quietly.
        _owner.VerifyAccess();
        if (_disposed)
        {
            return;
        }
        // Set first so lease callbacks, which test _disposed, and timer ticks see the surface as
        // released.
        _disposed = true;
        StopExampleSequence();
        StopPreviewTransition();
        InvalidatePreviewEvents();
        _messages.Clear();
        _hud.Dispose();
    }

    internal bool Play(OverlayAppearancePreviewPlayback action)
    {
        VerifyAlive();
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        // Every action cancels a running sequence; only Transition leaves a running transition
        // alone, since StartPreviewTransition restarts it itself.
        StopExampleSequence();
        if (action != OverlayAppearancePreviewPlayback.Transition) StopPreviewTransition();
        switch (action)
        {
            case OverlayAppearancePreviewPlayback.Transition:
                return StartPreviewTransition();
            case OverlayAppearancePreviewPlayback.Notice:
                if (!_frame.Settings.ShowNotice) return false;
                if (_notice is Guid old) _hud.ClearLiveCommunicationEvent(old);
                var id = Guid.NewGuid();
                var chinese = _frame.Language.StartsWith("zh", StringComparison.Ordinal);
                // Returns false without recording the id when the HUD refuses the notice, so
                // _notice stays null because the old notice was already cleared.
                if (!_hud.TryShowLiveCommunicationEvent(id, chinese ? "召集与提醒 · 预览示例" : "Rally & reminder · preview example",
                        chinese ? "这是一条示例提醒，不是实际舰队消息。" : "Example reminder, not a real fleet message.", 0)) return false;
                _notice = id;
                return true;
            case OverlayAppearancePreviewPlayback.NoticeDismiss:
                if (_notice is Guid dismiss) _hud.ClearLiveCommunicationEvent(dismiss);
                _notice = null;
                return true;
            case OverlayAppearancePreviewPlayback.Event:
                return AddPreviewEvent();
            case OverlayAppearancePreviewPlayback.EventDismiss:
                InvalidatePreviewEvents();
                return true;
            case OverlayAppearancePreviewPlayback.Sequence:
                // The sequence reaches two events on screen at once, so it needs at least two
                // visible slots plus animation enabled.
                if (!_frame.Settings.ShowEventNotifications || _frame.Settings.EventNotificationMaxVisibleCount < 2 ||
                    _frame.Settings.EventNotificationTypes == OverlayEventNotificationTypes.None ||
                    _frame.Settings.AnimationFrameRate == OverlayAnimationFrameRate.Disabled) return false;
                InvalidatePreviewEvents();
                // Hard cap of 30 seconds from start, checked on every tick.
                _examplePhase = 0; _exampleDeadline = System.Diagnostics.Stopwatch.GetTimestamp() + 30L * System.Diagnostics.Stopwatch.Frequency;
                _exampleSequence = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
                _exampleSequence.Tick += (_, _) => AdvanceExampleSequence(); _exampleSequence.Start();
                return true;
            case OverlayAppearancePreviewPlayback.Barrage:
                if (!_frame.Settings.ShowChat || _frame.Settings.ChatDisplayMode != OverlayChatDisplayMode.Barrage) return false;
                PublishExample(OverlayAppearancePreviewExample.Barrage);
                return true;
            case OverlayAppearancePreviewPlayback.Clear:
                InvalidatePreviewEvents();
                if (_notice is Guid clear) _hud.ClearLiveCommunicationEvent(clear);
                _notice = null;
                return true;
            default:
                return false;
        }
    }

    private bool AddPreviewEvent(bool retain = false)
    {
        // At most 64 live leases; further requests return false.
        if (!_frame.Settings.ShowEventNotifications || _frame.Settings.EventNotificationTypes == OverlayEventNotificationTypes.None || _events.Count >= 64) return false;
        // Takes the first defined type in ascending value order, skipping None and All, whose
        // flags are all enabled in the settings.
        var type = Enum.GetValues<OverlayEventNotificationTypes>().First(value => value is not (OverlayEventNotificationTypes.None or OverlayEventNotificationTypes.All) && _frame.Settings.EventNotificationTypes.HasFlag(value));
        var lease = new ExampleLease();
        _events.Add(lease);
        var candidate = ++_sequence;
        var chinese = _frame.Language.StartsWith("zh", StringComparison.Ordinal);
        _hud.QueueGameEventNotification(type, chinese ? $"事件 {candidate} · 预览示例" : $"Event {candidate} · preview example",
            chinese ? "示例状态变化；使用正常进场与退场顺序。" : "Example state change; normal entrance and departure order.", false, candidate % 2 != 0,
            () => lease.Current && !_disposed);
        if (retain) _hud.RetainPreviewExamplesForSequence();
        return true;
    }

    /// <summary>
    /// Leases are invalidated before the list is cleared so events already in the HUD see the
    /// change.
    /// </summary>
    private void InvalidatePreviewEvents() { foreach (var lease in _events) lease.Current = false; _events.Clear(); }

    private void StopExampleSequence() { _exampleSequence?.Stop(); _exampleSequence = null; _exampleWaitUntil = 0; }

    private void AdvanceExampleSequence()
    {
        // Past the deadline or after disposal the sequence stops and withdraws its events.
        if (_disposed || System.Diagnostics.Stopwatch.GetTimestamp() >= _exampleDeadline) { StopExampleSequence(); InvalidatePreviewEvents(); return; }
        // Expected visible counts per step: 0 then 1, 2, 1, 2, 1. Step 0 adds, 1 adds, 2 removes
        // the oldest, 3 adds, 4 removes, and step 5 ends the sequence.
        var (visible, exiting) = _hud.PreviewEventState; var expected = _examplePhase switch { 0 => 0, 1 or 3 or 5 => 1, _ => 2 };
        // Any exit animation or mismatch restarts the settle wait, so each step begins only after
        // the HUD has been stable.
        if (exiting || visible != expected) { _exampleWaitUntil = 0; return; }
        // The first matching tick starts a 0.65 s settle wait instead of acting at once.
        if (_exampleWaitUntil == 0) { _exampleWaitUntil = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(.65 * System.Diagnostics.Stopwatch.Frequency); return; }
        if (System.Diagnostics.Stopwatch.GetTimestamp() < _exampleWaitUntil) return;
        _exampleWaitUntil = 0;
        switch (_examplePhase++)
        {
            case 0: case 1: case 3: AddPreviewEvent(retain: true); break;
            // Removes the oldest lease, so the first remaining event departs.
            case 2: case 4: _events[0].Current = false; _events.RemoveAt(0); break;
            default: StopExampleSequence(); break;
        }
    }

    internal bool TransitionPlaying => _previewTransition is not null;
    /// <summary>
    /// Raised when a transition starts and again when it stops.
    /// </summary>
    internal event Action? TransitionStateChanged;

    private bool StartPreviewTransition()
    {
        if (_frame.Settings.AnimationFrameRate == OverlayAnimationFrameRate.Disabled || !UiMotion.IsEnabled) return false;
        StopPreviewTransition();
        // The returned duration is in milliseconds: 800 becomes 0.8 times Stopwatch.Frequency
        // ticks.
        var duration = _hud.BeginPreviewStartup();
        if (duration <= 0) return false;
        _previewTransitionEnd = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(duration / 1_000.0 * System.Diagnostics.Stopwatch.Frequency);
        // Cap of 12 seconds in case the HUD never reports the startup as finished.
        _previewTransitionLimit = System.Diagnostics.Stopwatch.GetTimestamp() + 12L * System.Diagnostics.Stopwatch.Frequency;
        _previewTransition = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _previewTransition.Tick += (_, _) =>
        {
            // Stops when motion is turned off, the cap passes, or the expected end has passed and
            // the HUD reports the startup finished.
            if (!UiMotion.IsEnabled || System.Diagnostics.Stopwatch.GetTimestamp() >= _previewTransitionLimit ||
                (System.Diagnostics.Stopwatch.GetTimestamp() >= _previewTransitionEnd && !_hud.PreviewStartupActive))
                StopPreviewTransition();
        };
        _previewTransition.Start();
        // If a handler throws, the just-started transition is stopped before the exception
        // propagates.
        try { TransitionStateChanged?.Invoke(); }
        catch { StopPreviewTransition(); throw; }
        return true;
    }

    private void StopPreviewTransition()
    {
        // Not running means no event is raised.
        if (_previewTransition is null) return;
        _previewTransition.Stop(); _previewTransition = null;
        // The timer is cleared before the event so handlers read TransitionPlaying as false, and
        // finally stops the HUD startup even if a handler throws.
        try { TransitionStateChanged?.Invoke(); }
        finally { _hud.StopPreviewStartup(); }
    }

    private sealed class ExampleLease { internal bool Current = true; }
}
