/*
 * Keeps one persisted reminder document for a device, refreshes its schedule configuration through
 * a client, tracks a game session, and hands due notices to an injected delivery callback. Every
 * public method except Dispose takes one single-slot semaphore: TickAsync gives up at once when it
 * is busy, and TestAsync holds it only while taking a snapshot. A shared epoch counter is bumped
 * whenever configuration, rules, monitoring or game mode change, and each delivery rechecks it, so
 * a notice planned under older state is dropped. _previous and _previousTick mark the last tick,
 * so each tick scans only the interval since then.
 */
namespace GarreRa.HostRuntime.Tools;

using GarreRa.Core.Tools;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Presence;

/// <summary>
/// Coordinates one device-local Exec Hangar document, freshness, monitoring, and delivery.
/// Notification sender, worker loop, UI, and network admission are supplied by edges.
/// </summary>
public sealed class ExecHangarRuntime : IDisposable
{
    /// <summary>Maximum age of a previously fetched schedule.</summary>
    public static readonly TimeSpan MaxConfigAge = TimeSpan.FromHours(6);
    private readonly ExecHangarStore _store;
    private readonly IExecHangarConfigClient _client;
    private readonly Func<ExecHangarDelivery, CancellationToken, ValueTask<string>> _deliver;
    private readonly TimeProvider _time;
    private readonly Func<GameProcessSession> _game;
    private readonly DeviceNetworkAdmission? _network;
    /// <summary>
    /// Serializes access to the document and the fields below; TickAsync also holds it while
    /// delivering.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Cancelled only by Dispose; it is linked into fetch and delivery tokens and checked before
    /// each mutation.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Cached copy of the stored document, filled lazily by Document and replaced right after each
    /// store write so reads match what was written.
    /// </summary>
    private ExecHangarDocument _document;
    /// <summary>
    /// Wall time of the last tick. TickAsync scans notices due between this value and now, and when
    /// it is null the next tick scans nothing, so a mode change cannot replay older notices.
    /// </summary>
    private DateTimeOffset? _previous;
    /// <summary>
    /// Time of the last fetch attempt, used for the five-minute retry throttle.
    /// </summary>
    private DateTimeOffset? _lastAttempt;
    /// <summary>
    /// Monotonic timestamp taken together with _previous, used to detect wall-clock jumps between
    /// ticks.
    /// </summary>
    private long? _previousTick;
    /// <summary>
    /// Counter read before each delivery and checked again around it; any increment makes in-flight
    /// deliveries and pending mutes stale.
    /// </summary>
    private long _epoch;
    private bool _refreshFailed;
    /// <summary>
    /// Game-mode state at the last ObserveGame; a change in either direction bumps the epoch.
    /// </summary>
    private bool _autoActive;
    /// <summary>
    /// Opening notice planned when game mode starts and consumed by the next tick; held in memory
    /// only, unlike the document's PendingStart.
    /// </summary>
    private ExecHangarNotice? _gamePendingStart;
    /// <summary>
    /// Last delivery result shown in snapshots: the string returned by the delivery callback, or
    /// idle, paused, suppressed or failed.
    /// </summary>
    private string _deliveryState = "idle";
    private string _gameState = "unknown";

    /// <summary>Creates a runtime whose private state lives in one device data root.</summary>
    public ExecHangarRuntime(
        string dataRoot,
        IExecHangarConfigClient client,
        Func<ExecHangarDelivery, CancellationToken, ValueTask<string>> deliver,
        TimeProvider? time = null,
        Func<GameProcessSession>? game = null,
        DeviceNetworkAdmission? network = null)
    {
        _store = new ExecHangarStore(dataRoot);
        _client = client;
        _deliver = deliver;
        _time = time ?? TimeProvider.System;
        // The default probe reports unknown, so without a probe game mode never becomes active.
        _game = game
            ?? (() => new GameProcessSession("unknown", null, null, null));
        _network = network;
    }

    private ExecHangarDocument Document => _document ??= _store.Read();

    /// <summary>
    /// Example: fetched at 10:00 with a non-stale config, it is reliable until 16:00; at 16:01, or
    /// if the clock reads earlier than 10:00, it is not.
    /// </summary>
    private bool Reliable(DateTimeOffset now) =>
        Document.Config is { Stale: false } && Document.FetchedAt is { } fetch &&
            now >= fetch && now - fetch <= MaxConfigAge;

    /// <summary>
    /// A null monitoring window counts as continuous, so enabled reminders with no window are
    /// active.
    /// </summary>
    private bool ManualActive(DateTimeOffset now) =>
        Document.Reminders.Enabled && (Document.Monitoring?.Active(now) ?? true);

    /// <summary>
    /// Game mode only fills in for manual monitoring: it also needs the auto option, at least one
    /// rule, a running session and an unpaused game record.
    /// </summary>
    private bool GameActive(DateTimeOffset now) =>
        Document.Reminders.AutoDuringGame && Document.Reminders.HasRules &&
        !ManualActive(now) && _gameState == "running" && Document.GameMonitoring is { Paused: false };

    /// <summary>
    /// Probes the game, updates the game monitoring record and game-mode flags. When update is
    /// passed, that document is persisted and becomes current even if the game record did not
    /// change.
    /// </summary>
    private void ObserveGame(ExecHangarDocument? update = null)
    {
        var now = _time.GetUtcNow();
        var priorState = _gameState;
        var current = update ?? Document;
        GameProcessSession session;
        try
        {
            // The probe runs only when the auto option is on; a probe that throws yields unknown
            // rather than failing the caller.
            session = current.Reminders.AutoDuringGame ? _game()
                : new GameProcessSession("notRunning", null, null, null);
        }
        catch { session = new GameProcessSession("unknown", null, null, null); }
        // A session counts as running only with a non-blank id of at most 100 characters and no
        // control characters; a running report with a bad id becomes unknown.
        _gameState =
            session.State == "running" && !string.IsNullOrWhiteSpace(session.SessionId) &&
                session.SessionId.Length <= 100 && !session.SessionId.Any(char.IsControl) ? "running"
            : session.State == "notRunning" ? "notRunning" : "unknown";
        // With the auto option off, observed is null, so the game record is cleared on the next
        // write.
        var observed = current.Reminders.AutoDuringGame
            ? ExecHangarGameMonitoring.Observe(current.GameMonitoring, _gameState, session.SessionId, now)
            : null;
        // A game change resets the scan only when game mode is or could be in charge; an explicit
        // update always resets it.
        if (update is not null || ((!ManualActive(now) || _autoActive) &&
            (observed != Document.GameMonitoring || priorState != _gameState)))
        {
            Interlocked.Increment(ref _epoch);
            _previous = null;
        }
        // Writes only when the game record changed or an update was passed, so a steady state
        // causes no store writes.
        if (update is not null || observed != Document.GameMonitoring)
        {
            var priorDocument = current with { GameMonitoring = observed };
            _store.Write(priorDocument);
            _document = priorDocument;
        }
        var active = GameActive(now);
        // On entering game mode with a reliable schedule, an opening notice is planned over a
        // two-day window from now, carrying the game record's muted boundary.
        if (active && !_autoActive && Reliable(now))
        {
            var gameSchedule = new ExecHangarSchedule(Document.Config!);
            var gameWatch = new ExecHangarMonitoring(
                observed!.Id, now, now.AddDays(2), false, null, observed.MutedBoundary);
            _gamePendingStart = ExecHangarMonitor.Immediate(
                gameSchedule, now, Document.Reminders with { Enabled = true }, gameWatch);
        }
        if (active != _autoActive)
        {
            Interlocked.Increment(ref _epoch);
            _previous = null;
        }
        _autoActive = active;
        // Leaving game mode discards any unsent opening notice.
        if (!active) _gamePendingStart = null;
    }

    /// <summary>
    /// Game receipts are prefixed with the game record's id, so a new record id matches none of the
    /// earlier game receipts.
    /// </summary>
    private string Receipt(ExecHangarNotice notice, bool game) => game
        ? $"{Document.GameMonitoring!.Id:N}:game:{notice.Key}"
        : ExecHangarMonitor.Receipt(notice, Document.Monitoring);

    /// <summary>
    /// Fetches and stores a new configuration unless throttled. When the configuration changed, it
    /// retargets an only-next window and invalidates planned deliveries.
    /// </summary>
    private async Task RefreshAsync(bool force, CancellationToken token)
    {
        var now = _time.GetUtcNow();
        // Example: fetched at 09:30, a non-forced call at 10:20 returns early; at 10:31 it goes on
        // to the attempt throttle.
        if (!force && Document.FetchedAt is { } cached && now >= cached && now - cached < TimeSpan.FromHours(1)) return;
        if (!force && _lastAttempt is { } attempted && now >= attempted && now - attempted < TimeSpan.FromMinutes(5)) return;
        // With an admission gate configured, a refused lease skips the fetch without recording an
        // attempt, so a later call can retry at once.
        using var lease = _network?.Enter(token);
        if (_network is not null && lease is null) return;
        // Recorded before fetching, so a failed fetch also waits out the five-minute throttle.
        _lastAttempt = now;
        try
        {
            // The fetch ends after eight seconds or when the caller, Dispose or the lease cancels.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token, lease?.Token ?? CancellationToken.None);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var next = await _client.FetchAsync(timeout.Token);
            // RequireCurrent is called after the fetch and again just before the write; the
            // response is stored only if both calls return.
            lease?.RequireCurrent();
            next.Validate();
            // Caller or Dispose cancellation is rethrown through the catch below instead of being
            // recorded as a refresh failure.
            token.ThrowIfCancellationRequested(); _stop.Token.ThrowIfCancellationRequested();
            var changed = next != Document.Config;
            var watch = Document.Monitoring;
            // A changed schedule can move an active only-next target; it becomes the earliest
            // unmuted boundary before the window's two-day horizon.
            if (changed && watch?.OnlyNext == true && watch.Active(now))
                watch = watch with
                {
                    Target = new ExecHangarSchedule(next)
                    .Notices(now, watch.StartedAt.AddDays(2), Document.Reminders)
                    .Where(n => watch.MutedBoundary is null || n.Boundary != watch.MutedBoundary)
                    .OrderBy(n => n.Boundary)
                    .FirstOrDefault()?.Boundary
                };
            // FetchedAt is read again after the await, so the fetch duration does not count
            // against freshness.
            var refreshedDocument = Document with
            {
                Config = next,
                FetchedAt = _time.GetUtcNow(),
                Monitoring = watch,
                PendingStart = changed ? null : Document.PendingStart
            };
            lease?.RequireCurrent();
            _store.Write(refreshedDocument);
            _document = refreshedDocument;
            _refreshFailed = false;
            // After a configuration change, game mode is marked off, so the next ObserveGame
            // treats it as newly entered and plans a fresh opening notice.
            if (changed)
            {
                Interlocked.Increment(ref _epoch);
                _previous = null;
                _autoActive = false;
                _gamePendingStart = null;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or
            InvalidDataException or ArgumentException or InvalidOperationException or
            System.Collections.Generic.KeyNotFoundException or FormatException or OverflowException or
            OperationCanceledException)
        {
            // Only caller or Dispose cancellation propagates; the timeout, a lease cancellation
            // and the listed network, parse and validation errors just set _refreshFailed and keep
            // the cached document.
            token.ThrowIfCancellationRequested();
            _stop.Token.ThrowIfCancellationRequested();
            _refreshFailed = true;
        }
    }

    /// <summary>
    /// Builds the read model without writing anything. In game mode the plan uses the game record's
    /// receipts, muted boundary and start time instead of manual monitoring.
    /// </summary>
    private ExecHangarSnapshot Snapshot()
    {
        var now = _time.GetUtcNow();
        var document = Document;
        var schedule = document.Config is { } value ? new ExecHangarSchedule(value) : null;
        var game = GameActive(now);
        // Game receipts are filtered by the prefix and stripped of it, so the planner compares
        // bare notice keys.
        var gameReceiptPrefix = game ? $"{Document.GameMonitoring!.Id:N}:game:" : "";
        var rules = game
            ? Document.Reminders with { Enabled = true }
            : Document.Reminders;
        var plan = schedule is null ? null : ExecHangarMonitor.Plan(
            schedule, now, rules, game ? null : Document.Monitoring,
            game ? Document.Receipts.Where(key => key.StartsWith(gameReceiptPrefix, StringComparison.Ordinal))
                .Select(key => key[gameReceiptPrefix.Length..]).ToArray() : Document.Receipts,
            game ? Document.GameMonitoring!.MutedBoundary : Document.LegacyMutedBoundary);
        if (game && plan is not null) plan = plan with { StartedAt = Document.GameMonitoring!.StartedAt };
        // Ladder, first match wins: unknown game state, paused record, no rules, running game,
        // otherwise waiting.
        var runState = Document.Reminders.AutoDuringGame
            ? _gameState == "unknown" ? "unknown"
                : Document.GameMonitoring is { Paused: true } ? "paused"
                    : !Document.Reminders.HasRules ? "noRules"
                        : _gameState == "running" ? "watching" : "waiting"
            : "disabled";
        return new(1, Document.Revision, Document.Reminders, Document.Config, Document.FetchedAt,
            now, Reliable(now), _refreshFailed, _deliveryState,
            schedule?.Phases(now) ?? Array.Empty<ExecHangarPhase>(),
            schedule?.Windows(now, 6) ?? Array.Empty<ExecHangarWindow>(), Document.Monitoring, plan,
            game ? "game" : ManualActive(now) ? "manual" : "none", runState);
    }

    /// <summary>Returns the current local snapshot and freshens it when requested or stale.</summary>
    public async Task<ExecHangarSnapshot> ReadAsync(
        bool refresh = false, CancellationToken token = default)
    {
        // Refreshes, then observes the game, so the snapshot reflects both.
        await _gate.WaitAsync(token);
        try { _stop.Token.ThrowIfCancellationRequested(); await RefreshAsync(refresh, token); ObserveGame(); return Snapshot(); }
        finally { _gate.Release(); }
    }

    /// <summary>Saves validated reminder rules.</summary>
    public async Task<ExecHangarSnapshot> SaveAsync(
        ExecHangarReminders reminders, int expectedRevision,
        Func<bool> canCommit, CancellationToken token = default)
    {
        // Invalid rules are rejected before waiting for the gate.
        reminders.Validate();
        await _gate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var mutationToken = _stop.Token;
            mutationToken.ThrowIfCancellationRequested();
            // A false commit fence is reported as cancellation and a revision mismatch as a
            // conflict, both before any state changes.
            if (!canCommit()) throw new OperationCanceledException();
            if (expectedRevision != Document.Revision) throw new ExecHangarConflictException();
            var now = _time.GetUtcNow();
            // Prior modes and tick markers are captured so scan continuity can be restored when
            // the same mode stays active.
            var manualWasActive = ManualActive(now);
            var gameWasActive = GameActive(now);
            var oldGameId = Document.GameMonitoring?.Id;
            var oldPrevious = _previous;
            var oldPreviousTick = _previousTick;
            var watch = Document.Monitoring;
            // An active only-next window is retargeted to the first unmuted boundary that the new
            // rules produce.
            if (watch is { OnlyNext: true } && watch.Active(_time.GetUtcNow()) && Document.Config is { } current)
                watch = watch with
                {
                    Target = new ExecHangarSchedule(current)
                        .Notices(_time.GetUtcNow(), watch.StartedAt.AddDays(2), reminders)
                        .Where(n => watch.MutedBoundary is null || n.Boundary != watch.MutedBoundary)
                        .OrderBy(n => n.Boundary).FirstOrDefault()?.Boundary
                };
            // An opening notice is planned only when the schedule is reliable, the new rules are
            // enabled and no window or an active one applies.
            var pending = Reliable(now) && reminders.Enabled && (watch?.Active(now) ?? true)
                ? ExecHangarMonitor.Immediate(new ExecHangarSchedule(Document.Config!), now, reminders, watch,
                    Document.Receipts, Document.LegacyMutedBoundary) : null;
            var priorDocument = Document with
            {
                Revision = checked(Document.Revision + 1),
                Reminders = reminders,
                PendingStart = pending,
                Monitoring = watch
            };
            // Persists the new document and resets the scan start, since an update always counts
            // as a change.
            ObserveGame(priorDocument);
            Interlocked.Increment(ref _epoch);
            // If manual mode, or game mode with the same record, stays active, the earlier tick
            // markers are put back so the next tick scans without a gap.
            if ((manualWasActive && ManualActive(now)) || (gameWasActive && GameActive(now) &&
                oldGameId == Document.GameMonitoring?.Id)) { _previous = oldPrevious; _previousTick = oldPreviousTick; }
            // Game mode replans its opening notice with the new rules, skipping keys already
            // receipted under this game record.
            if (Reliable(now) && GameActive(now))
            {
                var gameSchedule = new ExecHangarSchedule(Document.Config!);
                var prefix = $"{Document.GameMonitoring!.Id:N}:game:";
                _gamePendingStart = ExecHangarMonitor.Immediate(
                    gameSchedule, now, reminders with { Enabled = true }, null,
                    Document.Receipts.Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(key => key[prefix.Length..]).ToArray(),
                    Document.GameMonitoring!.MutedBoundary);
            }
            _deliveryState = "idle";
            return Snapshot();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Applies a client-requested monitoring action with optimistic concurrency and the exact modal commit fence.
    /// </summary>
    public async Task<ExecHangarSnapshot> MonitorAsync(
        string action, int expectedRevision, int durationMinutes, bool onlyNext,
        Func<bool> canCommit, CancellationToken token = default)
    {
        // Only start checks the duration; its range is 1 to 1440 minutes.
        if (action is not ("start" or "continuous" or "stop" or "extend" or "addHour" or "restore") ||
            (action == "start" && (durationMinutes is < 1 or > 1440)))
            throw new ArgumentException("Invalid monitoring command.");
        await _gate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var mutationToken = _stop.Token;
            mutationToken.ThrowIfCancellationRequested();
            if (!canCommit()) throw new OperationCanceledException();
            if (expectedRevision != Document.Revision) throw new ExecHangarConflictException();
            var now = _time.GetUtcNow();
            var reminders = Document.Reminders;
            // Observes first so priorGame reflects the current session.
            ObserveGame();
            var priorGame = GameActive(now);
            // Game monitoring has no window of its own to extend.
            if (priorGame && action is "extend" or "addHour")
                throw new InvalidOperationException("Game monitoring follows the game lifetime.");
            var watch = Document.Monitoring;
            ExecHangarNotice? pending = null;
            if (action != "stop")
            {
                // Every action except stop needs a reliable schedule and at least one rule.
                if (!Reliable(now) || !reminders.HasRules)
                    throw new InvalidOperationException("No current reminder target.");
                var schedule = new ExecHangarSchedule(Document.Config!);
                if (action == "continuous")
                {
                    // Continuous monitoring has no window; its opening notice is planned over a
                    // temporary two-day window.
                    watch = null;
                    pending = ExecHangarMonitor.Immediate(schedule, now, reminders,
                        new(Guid.NewGuid(), now, now.AddDays(2), false));
                }
                else if (action == "start")
                {
                    // The only-next target is the earliest notice boundary within two days.
                    var start = schedule.Notices(now, now.AddDays(2), reminders)
                        .OrderBy(n => n.Boundary).FirstOrDefault()?.Boundary;
                    watch = new(Guid.NewGuid(), now, now.AddMinutes(durationMinutes), onlyNext, start);
                    pending = ExecHangarMonitor.Immediate(schedule, now, reminders, watch);
                }
                else if (action == "restore")
                {
                    // Uses the game record's muted boundary in game mode, otherwise the window's,
                    // falling back to the document-level one; it must lie in the future.
                    var muted = priorGame ? Document.GameMonitoring!.MutedBoundary
                        : watch?.MutedBoundary ?? Document.LegacyMutedBoundary;
                    if (muted is null || (!priorGame && watch is not null && !watch.Active(now)) || muted <= now)
                        throw new InvalidOperationException("No current suppressed event.");
                    if (!priorGame && watch is not null)
                        watch = watch with
                        {
                            MutedBoundary = null,
                            Target = watch.OnlyNext ? schedule.Notices(now, now.AddDays(2), reminders)
                                .OrderBy(n => n.Boundary).FirstOrDefault()?.Boundary : watch.Target
                        };
                }
                else if (action == "addHour")
                {
                    // The whole window may span at most 24 hours. Example: started 10:00 and
                    // ending 20:00, adding an hour gives 11 hours and is allowed; ending 09:30 the
                    // next day, adding an hour gives 24.5 hours and is refused.
                    if (watch is null || !watch.Active(now) || watch.OnlyNext ||
                        watch.EndsAt.AddHours(1) - watch.StartedAt > TimeSpan.FromHours(24))
                        throw new InvalidOperationException("Monitoring cannot be extended.");
                    watch = watch with { EndsAt = watch.EndsAt.AddHours(1) };
                }
                else
                {
                    // Extends the window to the first notice that the plan reports as outside it,
                    // using enabled rules; that boundary must be later than both the current end
                    // and now.
                    var outside = ExecHangarMonitor.Plan(schedule, now,
                        reminders with { Enabled = true }, watch, Document.Receipts).Outside;
                    if (watch is null || outside is null || outside.Boundary <= watch.EndsAt ||
                        outside.Boundary <= now) throw new InvalidOperationException(
                        "No event outside this monitoring window.");
                    watch = watch with
                    {
                        EndsAt = outside.Boundary,
                        Target = watch.OnlyNext ? outside.Boundary : watch.Target
                    };
                    watch.Validate();
                    pending = ExecHangarMonitor.Immediate(schedule, now, reminders, watch);
                }
            }
            // Stop disables reminders and pauses the game record; this method never clears an
            // existing pause. Start, continuous and restore clear the document-level muted
            // boundary.
            var backgroundDocument = Document with
            {
                Revision = checked(Document.Revision + 1),
                Reminders = reminders with { Enabled = action != "stop" },
                Monitoring = watch,
                PendingStart = pending,
                LegacyMutedBoundary = action is "start" or "continuous" or "restore" ? null : Document.LegacyMutedBoundary,
                GameMonitoring = Document.GameMonitoring is { } game ? game with
                {
                    Paused = action == "stop" || game.Paused,
                    MutedBoundary = action == "restore" && priorGame ? null : game.MutedBoundary
                } : null
            };
            var queuedDocument = backgroundDocument;
            // A game-mode restore keeps the previous enabled flag instead of switching manual
            // reminders on.
            if (priorGame && action == "restore") queuedDocument = queuedDocument with { Reminders = reminders };
            ObserveGame(queuedDocument);
            // Bumped on top of ObserveGame, so in-flight deliveries fail their check.
            Interlocked.Increment(ref _epoch);
            _previous = null;
            _deliveryState = "idle";
            return Snapshot();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Previews the saved or proposed reminder rules through a valid temporary plan.</summary>
    public async Task<ExecHangarSnapshot> PreviewAsync(
        ExecHangarReminders reminders, int durationMinutes, bool onlyNext,
        CancellationToken token = default)
    {
        reminders.Validate();
        // -1 means a continuous preview with no window and cannot be combined with onlyNext; other
        // durations must be 1 to 1440 minutes.
        if (durationMinutes is not -1 and (< 1 or > 1440) || durationMinutes == -1 && onlyNext)
            throw new ArgumentException("Invalid preview duration.");
        await _gate.WaitAsync(token);
        try
        {
            _stop.Token.ThrowIfCancellationRequested();
            // Uses the cached state without refresh, game observation or writes.
            var snapshot = Snapshot();
            if (!snapshot.Reliable || snapshot.Config is null || !reminders.HasRules)
                throw new InvalidOperationException("No current preview target.");
            var rules = reminders with { Enabled = true };
            var schedule = new ExecHangarSchedule(snapshot.Config);
            var boundary = schedule.Notices(snapshot.Now, snapshot.Now.AddDays(2), rules)
                .OrderBy(n => n.Boundary).FirstOrDefault()?.Boundary;
            var watch = durationMinutes < 0 ? null : new ExecHangarMonitoring(
                Guid.NewGuid(), snapshot.Now, snapshot.Now.AddMinutes(durationMinutes), onlyNext, boundary);
            // Empty receipts let the preview show notices that were already delivered.
            var plan = ExecHangarMonitor.Plan(
                schedule, snapshot.Now, rules, watch, Array.Empty<string>());
            var next = ExecHangarMonitor.Immediate(
                schedule, snapshot.Now, rules, watch ?? new(
                    Guid.NewGuid(), snapshot.Now, snapshot.Now.AddDays(2), false));
            return snapshot with
            {
                Reminders = rules,
                Monitoring = watch,
                Plan = next is null ? plan : plan with { Next = next }
            };
        }
        finally { _gate.Release(); }
    }

    /// <summary>Runs one bounded visible in-app check proven relative to current state.</summary>
    public async Task<ExecHangarSnapshot> TestAsync(Func<bool> canDeliver, CancellationToken token = default)
    {
        // The gate is released before delivering, so a slow test delivery does not hold it.
        await _gate.WaitAsync(token);
        ExecHangarSnapshot snapshot;
        long epoch;
        try { _stop.Token.ThrowIfCancellationRequested(); snapshot = Snapshot(); epoch = Interlocked.Read(ref _epoch); }
        finally { _gate.Release(); }
        // Any epoch change, Dispose or a false canDeliver makes the test stale.
        bool Current() => !_stop.IsCancellationRequested && epoch == Interlocked.Read(ref _epoch) && canDeliver();
        if (!Current()) throw new OperationCanceledException();
        // Without a reliable schedule nothing is delivered and the snapshot reports paused.
        if (!snapshot.Reliable || snapshot.Config is null) return snapshot with { DeliveryState = "paused" };
        var schedule = new ExecHangarSchedule(snapshot.Config);
        // First throws InvalidOperationException when no phase contains now.
        var phase = snapshot.Phases.First(p => p.Start <= snapshot.Now && snapshot.Now < p.End);
        // Prefers the active plan's next or waiting notice, otherwise the schedule's earliest
        // notice within two days.
        var notice = snapshot.Plan switch
        {
            { Active: true } plan => plan.Next ?? plan.Waiting,
            _ => null
        } ?? schedule.Notices(snapshot.Now, snapshot.Now.AddDays(2), snapshot.Reminders)
            .OrderBy(n => n.Boundary).ThenBy(n => n.Due).FirstOrDefault();
        // Without a notice, an open phase targets the close of Windows[0] and a closed phase the
        // opening of Windows[1].
        var opening = notice?.Opening ?? !phase.Open;
        var boundary = notice?.Boundary ?? (phase.Open
            ? snapshot.Windows[0].Close : snapshot.Windows[1].Open);
        // An open phase with no green or red lights whose boundary is the current window close is
        // reported as leave.
        var kind = opening ? "beforeOpen" : phase is { Open: true, GreenLights: 0, RedLights: 0 }
            && boundary == snapshot.Windows[0].Close ? "leave" : "beforeClose";
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
        // The delivery callback gets one second.
        deadline.CancelAfter(TimeSpan.FromSeconds(1));
        var state = await _deliver(
            new(new[] { new ExecHangarNotice(snapshot.Now, boundary, kind, opening) },
                Current, snapshot.Config, snapshot.Plan is { Active: true } activePlan ? activePlan.EndsAt : null,
                null, true), deadline.Token);
        // A state change during delivery makes the result stale, so cancellation is thrown instead
        // of returning it.
        if (!Current()) throw new OperationCanceledException();
        return snapshot with { DeliveryState = state };
    }

    /// <summary>
    /// Called through a delivery's mute callback without being awaited; since the tick that
    /// delivers still holds the gate, this waits until the tick finishes.
    /// </summary>
    private async Task MuteAsync(long epoch, DateTimeOffset boundary, bool game)
    {
        try
        {
            await _gate.WaitAsync(_stop.Token);
            try
            {
                // The mute applies only if nothing bumped the epoch since the batch was read.
                if (epoch == Interlocked.Read(ref _epoch))
                {
                    // Game mutes go on the game record. Manual mutes go on the window, or on the
                    // document when there is no window.
                    var document = Document with
                    {
                        Revision = checked(Document.Revision + 1),
                        Monitoring = game ? Document.Monitoring : Document.Monitoring is { } watch
                            ? watch with { MutedBoundary = boundary }
                            : Document.Monitoring,
                        GameMonitoring = game ? Document.GameMonitoring is { } gameWatch
                            ? gameWatch with { MutedBoundary = boundary } : Document.GameMonitoring
                            : Document.GameMonitoring,
                        LegacyMutedBoundary = !game && Document.Monitoring is null ? boundary : Document.LegacyMutedBoundary,
                        PendingStart = null
                    };
                    _store.Write(document);
                    _document = document;
                    Interlocked.Increment(ref _epoch);
                }
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Processes one local worker slot without starting overlapping delivery.</summary>
    public async Task TickAsync(CancellationToken token = default)
    {
        // A zero timeout returns at once when another call holds the gate, so ticks never overlap.
        if (!await _gate.WaitAsync(0, token)) return;
        try
        {
            _stop.Token.ThrowIfCancellationRequested();
            // Refreshes only when manual reminders or the auto option are on.
            if (Document.Reminders.Enabled || Document.Reminders.AutoDuringGame)
                await RefreshAsync(false, token);
            ObserveGame();
            var now = _time.GetUtcNow(); var tick = _time.GetTimestamp(); var game = GameActive(now);
            var rules = game ? Document.Reminders with { Enabled = true } : Document.Reminders;
            var previous = _previous; var previousTick = _previousTick;
            // Tick markers advance before the early returns, so the next tick scans from here.
            _previous = now; _previousTick = tick;
            if (!Reliable(now) || !rules.Enabled) { _deliveryState = rules.Enabled ? "paused" : "idle"; return; }
            // After a manual window expires, one more tick runs only if the last tick was inside
            // the window and at most 90 seconds ago. Example: window ends 12:00, last tick
            // 11:59:30, now 12:00:10 runs; a last tick at 11:58:00 returns.
            if (!game && Document.Monitoring is { } monitored && !monitored.Active(now) &&
                (previous is not { } active || !monitored.Active(active) ||
                now - active > TimeSpan.FromSeconds(90))) return;
            var schedule = new ExecHangarSchedule(Document.Config!);
            var pending = game ? _gamePendingStart : Document.PendingStart;
            // The in-memory game notice is taken whether or not this tick uses it.
            _gamePendingStart = null;
            // A persisted opening notice is cleared before delivery, so a failure or restart does
            // not resend it.
            if (pending is not null && !game)
            {
                var cleared = Document with { PendingStart = null };
                _store.Write(cleared);
                _document = cleared;
            }
            // Wall-clock elapsed time minus monotonic elapsed time. Example: previous 12:00:00,
            // now 12:00:30 with 30 s monotonic gives zero, so the interval is scanned; a one-hour
            // clock jump within 30 s gives 3570 s, and the interval is skipped.
            var monotonic = previous is not null && previousTick is not null
                ? now - previous.Value - _time.GetElapsedTime(previousTick.Value, tick)
                : TimeSpan.Zero;
            var due = previous is not null && Math.Abs(monotonic.TotalSeconds) <= 2
                ? schedule.Due(previous.Value, now, rules)
                : Array.Empty<ExecHangarNotice>();
            // An opening notice fires only from its due time until 30 seconds later; notices
            // outside the window, muted or already receipted are dropped, and each key is kept
            // once.
            var batches = due.Concat(pending is not null && now >= pending.Due && now - pending.Due < TimeSpan.FromSeconds(30) ? new[] { pending } : Array.Empty<ExecHangarNotice>()).Where(
                n => ExecHangarMonitor.Includes(
                    n, game ? null : Document.Monitoring, game
                        ? Document.GameMonitoring!.MutedBoundary : Document.LegacyMutedBoundary) &&
                    !Document.Receipts.Contains(Receipt(n, game))).DistinctBy(n => n.Key)
                .ToArray();
            // Each boundary becomes its own delivery; _deliveryState keeps the last batch's
            // result.
            foreach (var batch in batches.GroupBy(n => n.Boundary))
            {
                var ready = batch.ToArray();
                var epoch = Interlocked.Read(ref _epoch);
                // Receipts are written before delivery, so a batch is never sent twice; only the
                // newest 256 are kept.
                var next = Document with
                {
                    Receipts = Document.Receipts
                        .Concat(ready.Select(n => Receipt(n, game))).TakeLast(256).ToArray()
                };
                _store.Write(next); _document = next;
                using var delivery = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
                delivery.CancelAfter(TimeSpan.FromSeconds(1));
                // Delivery proceeds only if the epoch is unchanged, the mode is still on, the
                // schedule is reliable, and the clock is between now and ten minutes after it; the
                // same check is handed to the callback.
                var state = !_stop.IsCancellationRequested && epoch == Interlocked.Read(ref _epoch) &&
                    (game ? GameActive(_time.GetUtcNow()) : Document.Reminders.Enabled) && Reliable(_time.GetUtcNow()) && _time.GetUtcNow() >= now &&
                    _time.GetUtcNow() - now < TimeSpan.FromMinutes(10)
                    ? await _deliver(new(ready, () =>
                        !_stop.IsCancellationRequested && epoch == Interlocked.Read(ref _epoch) &&
                        (game ? GameActive(_time.GetUtcNow()) : Document.Reminders.Enabled) && Reliable(_time.GetUtcNow()) &&
                        _time.GetUtcNow() >= now && _time.GetUtcNow() - now < TimeSpan.FromMinutes(10),
                        Document.Config!, game ? null : Document.Monitoring is { OnlyNext: true } onlyWatch &&
                        onlyWatch.Target is { } target && target < onlyWatch.EndsAt ? target :
                        Document.Monitoring?.EndsAt,
                        () => _ = MuteAsync(epoch, batch.Key, game), false),
                        delivery.Token) : "suppressed";
                _deliveryState = state;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Dispose leaves the state alone; other cancellations, including the
            // one-second delivery limit, mark it failed.
            if (!_stop.IsCancellationRequested) _deliveryState = "failed";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or ArgumentException or InvalidOperationException) { _deliveryState = "failed"; }
        finally { _gate.Release(); }
    }

    /// <summary>Stops future mutation and cancels delivery waiting for the local worker/UI.</summary>
    public void Dispose()
    {
        // The epoch is bumped before cancelling, so staleness checks already fail when
        // cancellation is observed.
        Interlocked.Increment(ref _epoch);
        _stop.Cancel();
    }
}
