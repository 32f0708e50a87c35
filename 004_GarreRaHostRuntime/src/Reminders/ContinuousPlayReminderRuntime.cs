using System.Text.Json;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Reminders;

/// <summary>
/// Times continuous play of one game session and queues a reminder after the first interval and
/// then after each repeat interval, and serves the reminder settings
/// (<c>continuousPlayReminder.get</c> and <c>continuousPlayReminder.update</c>). A session is one
/// game process; it ends when the game is seen not running. The session is saved, so restarting
/// the host during play neither restarts the clock nor repeats a reminder. Without a sink (no
/// desktop) nothing is queued and nothing is recorded as sent.
/// </summary>
public sealed class ContinuousPlayReminderRuntime : IBridgeRequestDispatcher
{
    public const string Capability = "continuousPlayReminder.v1";
    public const string GetRequest = "continuousPlayReminder.get";
    public const string UpdateRequest = "continuousPlayReminder.update";
    private static readonly string[] Settings = ["enabled", "firstReminderMinutes", "repeatReminderMinutes"];
    private readonly IContinuousPlayStore _store;
    private readonly Func<long> _generation;
    private readonly Func<GameStartupSession> _game;
    private readonly IContinuousPlayReminderSink? _sink;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _tick = new(1, 1);
    private volatile bool _disposed;

    public ContinuousPlayReminderRuntime(string root, Func<long> generation, Func<GameStartupSession> game,
        IContinuousPlayReminderSink? sink = null, TimeProvider? time = null)
    {
        _store = new ContinuousPlayStore(root);
        _generation = generation;
        _game = game;
        _sink = sink;
        _time = time ?? TimeProvider.System;
    }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest;

    /// <summary>
    /// This dispatcher answers requests only and never raises events, so subscriptions are ignored.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    internal ValueTask<ContinuousPlaySettings> ReadAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate) return ValueTask.FromResult(_store.ReadSettings());
    }

    public async Task TickAsync(CancellationToken token = default)
    {
        if (_disposed) return;
        // The driver does not await its ticks; one that starts while another runs is skipped.
        if (!await _tick.WaitAsync(0, token).ConfigureAwait(false)) return;
        try
        {
            ContinuousPlaySettings settings;
            ContinuousPlayState state;
            lock (_gate) { settings = _store.ReadSettings(); state = _store.ReadState(); }
            var session = _game();
            if (session.State == "notRunning")
            {
                if (state != new ContinuousPlayState()) lock (_gate) _store.SaveState(new());
                return;
            }
            // "unknown" (no or several game processes seen) keeps the session as it is.
            if (session.State != "running" || session.ProcessId <= 0) return;
            var now = _time.GetUtcNow();
            // A different process, or the same id with a different known start time, is a new
            // session. Play is counted from the process start when that is known and not in the
            // future, else from now.
            if (state.ProcessId != session.ProcessId || state.PlayingSince is null ||
                (state.ProcessStartedAt is not null && session.StartedAt is not null && state.ProcessStartedAt != session.StartedAt))
            {
                state = new(session.ProcessId, session.StartedAt, session.StartedAt is { } start && start <= now ? start : now, 0);
                lock (_gate) _store.SaveState(state);
            }
            if (!settings.Enabled || _sink is null) return;
            var played = now - state.PlayingSince!.Value;
            var first = TimeSpan.FromMinutes(settings.FirstReminderMinutes);
            var repeat = TimeSpan.FromMinutes(settings.RepeatReminderMinutes);
            if (played < first + repeat * state.RemindersSent) return;
            var processId = session.ProcessId;
            bool IsCurrent()
            {
                try
                {
                    if (_disposed || _game() is not { State: "running" } game || game.ProcessId != processId) return false;
                    lock (_gate) return _store.ReadSettings() == settings;
                }
                catch { return false; }
            }
            token.ThrowIfCancellationRequested();
            if (!await _sink.TryQueueAsync(new ContinuousPlayNotice(Guid.NewGuid(), played, IsCurrent), token).ConfigureAwait(false)) return;
            // Reminders missed while the host was not running are not replayed: the count moves
            // past every interval already played.
            var sent = Math.Max(state.RemindersSent + 1, (int)Math.Min(int.MaxValue, (played - first) / repeat) + 1);
            lock (_gate)
            {
                if (_store.ReadState() == state) _store.SaveState(state with { RemindersSent = sent });
            }
        }
        finally { _tick.Release(); }
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        lock (_gate)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                LocalSettingsRequest.Validate(request);
                if (!Handles(request.Name)) return Error(request, "continuousPlayReminder.invalid_request");
                bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _generation();
                if (!Current()) return Error(request, "continuousPlayReminder.context_changed");
                ContinuousPlaySettings value;
                if (request.Name == GetRequest)
                {
                    LocalSettingsRequest.Fields(request.Payload, [], []);
                    value = _store.ReadSettings();
                }
                else
                {
                    // An update always names all three settings.
                    var payload = request.Payload;
                    LocalSettingsRequest.Fields(payload, Settings, []);
                    value = new(LocalSettingsRequest.Boolean(payload, "enabled", false),
                        checked((int)LocalSettingsRequest.Integer(payload, "firstReminderMinutes")),
                        checked((int)LocalSettingsRequest.Integer(payload, "repeatReminderMinutes")));
                    if (!value.IsValid) throw LocalSettingsRequest.Invalid();
                    token.ThrowIfCancellationRequested();
                    if (!Current()) return Error(request, "continuousPlayReminder.context_changed");
                    _store.SaveSettings(value);
                }
                if (!Current()) return Error(request, "continuousPlayReminder.context_changed");
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    enabled = value.Enabled,
                    firstReminderMinutes = value.FirstReminderMinutes,
                    repeatReminderMinutes = value.RepeatReminderMinutes,
                }), []));
            }
            catch (OperationCanceledException)
            {
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException or OverflowException)
            {
                return Error(request, "continuousPlayReminder.invalid_request");
            }
            catch { return Error(request, "continuousPlayReminder.storage_failed"); }
        }
    }

    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Play reminder settings could not be read or saved.")), []));

    public void Dispose() => _disposed = true;
}
