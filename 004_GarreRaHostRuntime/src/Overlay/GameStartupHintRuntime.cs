/*
 * Shows a desktop hint with the menu shortcut binding once per game launch, while a shortcut grant
 * is current and the game reports running. A driver calls TickAsync every second. Each tick tracks
 * the pending launch and when it was detected, and presents only within five minutes of detection.
 * Launches that were shown are remembered by process id and start time, so a reused process id
 * with a new start time counts as a new launch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.HostRuntime.Overlay;

public sealed record MenuShortcutHintGrant(string Binding, Func<bool> IsCurrent);

public sealed record GameStartupSession(string State, int ProcessId = 0, DateTimeOffset? StartedAt = null);

/// <summary>Presents the startup hint once per game process launch.</summary>
public sealed class GameStartupHintRuntime : IDisposable
{
    private readonly Func<GameStartupSession> _game;
    private readonly Func<MenuShortcutHintGrant?> _shortcut;
    private readonly IDesktopNotificationSink _sink;
    private readonly Func<(string Label, string HeaderHint, bool Elevated)> _presentation;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Maps process id to the start time of the launch already shown; null means the start time was
    /// unknown.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset?> _shown = new();
    /// <summary>
    /// The launch waiting to be shown and when it was first detected, which sets the five-minute
    /// window.
    /// </summary>
    private (int ProcessId, DateTimeOffset? StartedAt) _pending;
    private DateTimeOffset _detected;
    private volatile bool _disposed;

    public GameStartupHintRuntime(Func<GameStartupSession> game, Func<MenuShortcutHintGrant?> shortcut, IDesktopNotificationSink sink, Func<(string Label, string HeaderHint, bool Elevated)> presentation, Func<DateTimeOffset>? now = null) { _game = game; _shortcut = shortcut; _sink = sink; _presentation = presentation; _now = now ?? (() => DateTimeOffset.UtcNow); }

    public async Task TickAsync(CancellationToken token = default)
    {
        if (_disposed) return;
        var grant = _shortcut();
        if (grant is null || !grant.IsCurrent()) return;
        var session = _game();
        // Once the game stops, every remembered launch is forgotten, so the next start shows the
        // hint again.
        if (session.State == "notRunning") { _pending = default; _shown.Clear(); return; }
        if (session.State != "running" || session.ProcessId <= 0) return;
        var launch = (session.ProcessId, session.StartedAt);
        // Already shown: a start time learned later is stored so a different start on the same id
        // no longer matches.
        if (_shown.TryGetValue(launch.ProcessId, out var shownStart) && SameLaunch(shownStart, launch.StartedAt)) { if (shownStart is null && launch.StartedAt is not null) _shown[launch.ProcessId] = launch.StartedAt; return; }
        // Example: StartedAt 10:00 seen at 10:02 gives detection 10:00; if first seen with no
        // start at 10:02 and 10:00 arrives later, detection moves back to 10:00. A future start
        // time falls back to the observed time.
        var observed = _now(); if (_pending.ProcessId != launch.ProcessId || !SameLaunch(_pending.StartedAt, launch.StartedAt)) { _pending = launch; _detected = launch.StartedAt is { } s && s <= observed ? s : observed; } else if (_pending.StartedAt is null && launch.StartedAt is { } corrected) { _pending = launch; if (corrected <= observed && corrected < _detected) _detected = corrected; }
        if (_now() < _detected || _now() - _detected > TimeSpan.FromMinutes(5)) return;
        var processId = session.ProcessId;
        var presentation = _presentation();
        // The sink can call this to drop the hint once the grant lapses or the game process
        // changes or stops.
        Func<bool> isCurrent = () => !_disposed && grant.IsCurrent() && _game() is { State: "running", ProcessId: var p } && p == processId;
        var notification = new DesktopNotification(Guid.NewGuid(), false, 0, 0, "fullContent", "topRight", presentation.Label, presentation.HeaderHint, isCurrent, presentation.Elevated, null, null, false, null, null, 0, false, null, new GameStartupHintContent(grant.Binding, processId)) { PresentUntil = _now().AddSeconds(8) };
        // Marked shown only if the sink accepted it and it still applies; otherwise a later tick
        // retries within the window.
        if (await _sink.TryPresentAsync(notification, token) && isCurrent()) _shown[processId] = launch.StartedAt;
        // Bounds the map: past 16 entries, only the current process is kept.
        if (_shown.Count > 16) { _shown.Clear(); _shown[processId] = launch.StartedAt; }
    }

    /// <summary>
    /// A null on either side matches, so an unknown start time never splits one launch in two.
    /// </summary>
    private static bool SameLaunch(DateTimeOffset? a, DateTimeOffset? b) => !(a is not null && b is not null) || a == b;
    public void Dispose() => _disposed = true;
}

public sealed class GameStartupHintDriver : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _work;
    public GameStartupHintDriver(GameStartupHintRuntime runtime) => _work = Run(runtime);

    private async Task Run(GameStartupHintRuntime runtime)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Tick failures are swallowed so polling continues; cancellation from Dispose ends the
        // loop quietly.
        try { while (await timer.WaitForNextTickAsync(_stop.Token)) { try { await runtime.TickAsync(_stop.Token); } catch when (!_stop.IsCancellationRequested) { } } } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// The token source is disposed only after the loop ends, so the loop never uses a disposed
    /// source.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _work.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default); }
}
