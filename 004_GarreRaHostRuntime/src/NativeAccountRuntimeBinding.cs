/*
 * Routes native bridge requests, reads and events to whichever account runtime currently owns the
 * native callbacks, and moves that ownership during first-use online installation, offline
 * transfer and local restoration. Ownership is held in a Slot (owner, optional installation, work
 * tracker, event handler) that is replaced only under one lock, and every call takes a work lease
 * on the current slot and discards or cancels its result if the slot, lease or owner generation
 * changed meanwhile. An online installation runs in a set order: prepare a business owner, close
 * and drain the current slot, retire local sources, then stage, configure and activate the
 * installation, install it as a new slot, and commit the mode. Any failure goes through a recovery
 * path that can reinstall a root slot. Disposal retires callbacks and the candidate first, then
 * consumers, local sources and controls, and disposes owners last, combining every failure.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

public sealed class NativeAccountRuntimeBinding : IBridgeRequestDispatcher, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Runtime passed to the constructor. It owns the first slot, becomes the owner again when
    /// local callbacks are restored, and is disposed at the end of disposal.
    /// </summary>
    private readonly AccountBridgeRuntime _root;
    /// <summary>
    /// Guards _current, _pending, _preparation, _disposed, _disposal, _onlineInstallation and
    /// _rootOffline; the nested receipt classes lock this same object when they check binding
    /// state.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Slot whose owner receives requests and whose events are forwarded. It is replaced only under
    /// _gate, by InstallCore, RestoreLocalCallbacksAsync or RootOfflineCallbacks.RestoreLocal.
    /// </summary>
    private Slot _current;
    /// <summary>
    /// Shared task of the one handoff preparation in progress; later callers with the same prepared
    /// owner join it instead of draining again.
    /// </summary>
    private Task<PreparedNativeCallbacks?>? _preparation;
    /// <summary>
    /// Prepared owner that _preparation belongs to. It and _preparation are cleared together only
    /// by RestoreLocalCallbacksAsync, so after a successful install they stay set and block new
    /// preparations.
    /// </summary>
    private AccountBridgeRuntime.PreparedFirstUseBusinessOwner? _pending;
    private bool _disposed;
    /// <summary>
    /// Single disposal task, so repeated Dispose or DisposeAsync calls share one shutdown.
    /// </summary>
    private Task? _disposal;
    /// <summary>
    /// Latest online installation attempt. It is kept after completion so ObserveOnlineInstallation
    /// can still report its result and failure.
    /// </summary>
    private OnlineInstallationAttempt? _onlineInstallation;
    /// <summary>
    /// Set by RootOfflineCallbacks while the root slot is drained for offline transfer. While it is
    /// set, PrepareHandoffAsync returns null.
    /// </summary>
    private RootOfflineCallbacks? _rootOffline;

    public NativeAccountRuntimeBinding(AccountBridgeRuntime owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The handler captures this exact slot, so Publish can drop its events once a different
        // slot has replaced it.
        _root = owner; _current = new Slot(owner);
        var slot = _current;
        slot.Handler = envelope => Publish(slot, envelope);
        slot.Subscribe();
    }

    public event Action<BridgeEnvelope>? EventReady;
    /// <summary>
    /// Prefers the first-use mode's control generation over the owner's own. It returns -1 when the
    /// binding is disposed or the current slot is inactive.
    /// </summary>
    public long Generation => Read(owner => _root.FirstUseMode?.ControlGeneration ?? owner.Generation, -1L);

    /// <summary>
    /// Takes the slot and its lease in one locked step. A null lease means disposed or inactive,
    /// and each caller treats that as unavailable or cancelled.
    /// </summary>
    private (Slot Slot, AsyncWorkRetirement.Lease? Work) Enter(CancellationToken token)
    {
        lock (_gate) return (_current, _disposed || !_current.Active ? null : _current.Work.Enter(token));
    }
    /// <summary>
    /// Re-check after the work has run: the lease only counts if the binding is still live, the
    /// same slot is still current and active, and the lease itself is still current.
    /// </summary>
    private bool Current(Slot slot, AsyncWorkRetirement.Lease work)
    {
        lock (_gate) return !_disposed && ReferenceEquals(_current, slot) && slot.Active && work.IsCurrent;
    }
    public T Read<T>(Func<AccountBridgeRuntime, T> read, T unavailable)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The owner's generation is sampled before and after the callback. Example: if it was 7
        // before the read and became 8 during it, the value is discarded and unavailable is
        // returned, even though the read finished.
        var (slot, work) = Enter(default); try { if (work is null) return unavailable; var generation = slot.Owner.Generation; var value = read(slot.Owner); return Current(slot, work) && slot.Owner.Generation == generation ? value : unavailable; }
        finally { work?.Dispose(); }
    }
    public async Task<T> ReadAsync<T>(Func<AccountBridgeRuntime, CancellationToken, Task<T>> read, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        var (slot, entered) = Enter(token);
        var work = entered;
        try
        {
            // Unlike Read, there is no fallback value, so a missing lease or a change of ownership
            // surfaces as OperationCanceledException.
            if (work is null) throw new OperationCanceledException("Native account callbacks have stopped.");
            var generation = slot.Owner.Generation; var value = await read(slot.Owner, work.Token).ConfigureAwait(false);
            if (!Current(slot, work) || slot.Owner.Generation != generation) throw new OperationCanceledException("Native account callback ownership has changed."); return value;
        }
        finally { work?.Dispose(); }
    }
    /// <summary>
    /// Reuses ReadAsync's lease and ownership checks by wrapping the action in a read that yields a
    /// dummy 0.
    /// </summary>
    public Task RunAsync(Func<AccountBridgeRuntime, CancellationToken, Task> run, CancellationToken token = default) =>
        ReadAsync<int>(async (owner, cancellation) => { await run(owner, cancellation).ConfigureAwait(false); return 0; }, token);
    /// <summary>
    /// The envelope is built only when the caller's generation equals the owner's generation. Both
    /// a mismatch and unavailability produce the null sentinel, which is turned into
    /// OperationCanceledException.
    /// </summary>
    private BridgeEnvelope NativeEvent(long generation, object payload, Func<AccountBridgeRuntime, long, object, BridgeEnvelope> create) =>
        Read(owner => generation == owner.Generation ? create(owner, generation, payload) : null!, null!) ?? throw new OperationCanceledException("Native account event ownership has changed.");
    public BridgeEnvelope NotificationActivation(long generation, object payload) => NativeEvent(generation, payload, static (owner,value,body) => owner.NotificationActivation(value, body));
    public BridgeEnvelope SocialNotification(long generation, object payload) => NativeEvent(generation, payload, static (owner,value,body) => owner.SocialNotification(value, body));
    /// <summary>
    /// Not static, unlike its neighbours, because the lambda captures name.
    /// </summary>
    public BridgeEnvelope HostEvent(long generation, string name, object payload) => NativeEvent(generation, payload, (owner,value,body) => owner.HostEvent(value, name, body));
    public BridgeEnvelope MenuHotkeyIntent(long generation, object payload) => NativeEvent(generation, payload, static (owner,value,body) => owner.MenuHotkeyIntent(value, body));
    public BridgeEnvelope UpdateProgress(long generation, object payload) => NativeEvent(generation, payload, static (owner,value,body) => owner.UpdateProgress(value, body));
    /// <summary>
    /// The policy dispatcher reads the native notification owner through the lease path each time;
    /// without a current owner it gets (null, -1).
    /// </summary>
    public IBridgeRequestDispatcher CreateNotificationPolicyDispatcher(NotificationSettingsBridgeDispatcher notifications) =>
        new NotificationPolicyBridgeDispatcher(notifications, this, () => Read(static owner => owner.NativeNotificationOwner, ((BridgeAccountContext?)null, -1L)));

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation never escapes this method. A cancelled token, a missing lease or a change
        // of slot all become a cancelled response with no events.
        Slot slot; AsyncWorkRetirement.Lease? entered;
        try { (slot, entered) = Enter(cancellationToken); }
        catch (OperationCanceledException) { return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>()); }
        var work = entered;
        // The slot's Dispatcher is its installation when one exists, otherwise the owner. The
        // lease token is passed in, so closing the slot's work can cancel the dispatch.
        try { if (work is null) return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>()); var result = await slot.Dispatcher.DispatchAsync(request, work.Token).ConfigureAwait(false); return Current(slot, work) ? result : new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>()); }
        catch (OperationCanceledException) { return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>()); }
        finally { work?.Dispose(); }
    }
    private void Publish(Slot slot, BridgeEnvelope envelope)
    {
        AsyncWorkRetirement.Lease? entered;
        // The checks and taking the lease happen under one lock, so a slot that is being replaced
        // or disposed cannot hand out a new lease after it passed the checks.
        lock (_gate) { if (_disposed || !ReferenceEquals(_current, slot) || !slot.Active) return; entered = slot.Work.Enter(); }
        var lease = entered;
        // Envelopes stamped with a session generation other than the owner's current one are
        // dropped silently.
        try { if (lease is null || envelope.SessionGeneration != slot.Owner.Generation || !Current(slot, lease)) return; EventReady?.Invoke(envelope); }
        finally { lease?.Dispose(); }
    }
    private Task CloseCallbacks()
    {
        Slot slot;
        lock (_gate) slot = _current;
        // An installed slot is closed through its receipt so the receipt records its exit for
        // HasExitedSuccessfully. The root slot has no receipt and is closed directly.
        return slot.Receipt?.RetireAsync() ?? CloseSlot(slot);
    }
    private static Task CloseSlot(Slot slot)
    {
        // Work.Close is started before the handler is removed. The returned drain task completes
        // when the outstanding leases are done.
        var drained = slot.Work.Close(); slot.Unsubscribe(); return drained;
    }
    internal Task<PreparedNativeCallbacks?> PrepareHandoffAsync(AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(prepared); token.ThrowIfCancellationRequested();
        Slot slot;
        TaskCompletionSource<PreparedNativeCallbacks?> completion;
        Task<PreparedNativeCallbacks?> task;
        lock (_gate)
        {
            // Returns null instead of throwing when the binding is disposed, a root offline
            // transfer has started, or the first-use mode does not own this prepared owner.
            if (_disposed || _rootOffline is not null || _root.FirstUseMode?.OwnsBusinessPreparation(prepared) != true) return Task.FromResult<PreparedNativeCallbacks?>(null);
            // Idempotent per prepared owner: the same object joins the running preparation, while
            // a different one gets null until _pending and _preparation are cleared.
            if (_preparation is not null) return ReferenceEquals(_pending, prepared) ? _preparation.WaitAsync(token) : Task.FromResult<PreparedNativeCallbacks?>(null);
            _pending = prepared;
            slot = _current;
            completion = new TaskCompletionSource<PreparedNativeCallbacks?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The task is stored before any work starts, so concurrent callers see it and join.
            // The caller's token only limits their own wait, not the preparation itself.
            task = _preparation = completion.Task;
        }
        // Not awaited here; CompletePreparationAsync moves any exception into the shared
        // completion.
        _ = CompletePreparationAsync(prepared, slot, completion);
        return task.WaitAsync(token);
    }
    private async Task CompletePreparationAsync(
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
        Slot slot,
        TaskCompletionSource<PreparedNativeCallbacks?> completion)
    {
        try { completion.TrySetResult(await PrepareCoreAsync(prepared, slot).ConfigureAwait(false)); }
        catch (Exception error) { completion.TrySetException(error); }
    }
    private async Task<PreparedNativeCallbacks?> PrepareCoreAsync(
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
        Slot slot)
    {
        // The current slot is fully closed and drained before the proof object is built, so
        // HasExitedSuccessfully can be true when it is created.
        var drained = CloseCallbacks(); await drained.ConfigureAwait(false);
        // Create returns null if the binding state moved on during the drain, so joiners see null
        // rather than a stale proof.
        return PreparedNativeCallbacks.Create(this, slot, prepared, drained);
    }
    /// <summary>
    /// Goes straight to the current owner without taking a lease, so it still works after that
    /// slot's work has closed.
    /// </summary>
    public Task<bool> StopPrivacyPublicationAsync(CancellationToken token = default) { Slot current; lock (_gate) current = _current; return current.Owner.StopPrivacyPublicationAsync(token); }
    public Task DrainCallbacksAsync() => CloseCallbacks();
    /// <summary>
    /// Device events are stamped with the live control generation rather than the owner's session
    /// generation.
    /// </summary>
    private BridgeEnvelope DeviceEvent(long generation, object payload, string name, bool menu = false) => Read(owner =>
    {
        var live = _root.FirstUseMode?.ControlGeneration ?? owner.Generation;
        // A negative live generation means there is no control. Menu intents are matched against
        // the second element of the owner's overlay source scope; all other device events are
        // matched against the live generation.
        if (live < 0 || generation != (menu ? owner.CurrentOverlaySourceScope.Item2 : live)) return null!;
        var value = BridgeEnvelope.Event(name, live, 0, payload);
        // The live generation is read again after the envelope is built; if it changed during
        // construction, the envelope is discarded.
        return live == (_root.FirstUseMode?.ControlGeneration ?? owner.Generation) ? value : null!;
    }, null!) ?? throw new OperationCanceledException("Native device callback ownership has changed.");
    public BridgeEnvelope DeviceNotificationActivation(long generation, object payload) => DeviceEvent(generation, payload, "notificationSettings.activated");
    public BridgeEnvelope DeviceUpdateProgress(long generation, object payload) => DeviceEvent(generation, payload, "applicationUpdates.progress");
    public BridgeEnvelope DeviceMenuHotkeyIntent(long generation, object payload) => DeviceEvent(generation, payload, "menuHotkey.intent", true);

    public ValueTask DisposeAsync() => new(BeginDisposal());

    /// <summary>
    /// Does not wait for shutdown. The continuation runs only when disposal fails, and reading
    /// task.Exception marks that exception as observed.
    /// </summary>
    public void Dispose() => BeginDisposal().ContinueWith(
        static task => task.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    /// <summary>
    /// The first caller marks the binding disposed and creates the task; every later caller gets
    /// the same task back.
    /// </summary>
    private Task BeginDisposal()
    {
        Slot slot;
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_disposal is not null) return _disposal;
            // Setting _disposed under the lock makes Enter and Current fail at once, so in-flight
            // reads and dispatches return unavailable or cancelled results.
            _disposed = true; slot = _current;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposal = completion.Task;
        }
        _ = CompleteDisposalAsync(slot, completion);
        return completion.Task;
    }

    private async Task CompleteDisposalAsync(Slot slot, TaskCompletionSource completion)
    {
        // Device network retirement starts first and is awaited only in the controls phase, so it
        // overlaps the earlier phases.
        var deviceNetworkExit = _root.DeviceNetwork.RetireAsync();
        Exception? failure = null; Task? installation;
        // Snapshot of an installation attempt that may still be running; it is awaited after the
        // callbacks and the candidate have been retired.
        lock (_gate) installation = _onlineInstallation?.Completion.Task;
        try
        {
            // First order: retire the native-visible candidate before closing its shared services.
            var callbacks = slot.Receipt?.RetireAsync() ?? CloseSlot(slot);
            // Prefers the mode's own online close and falls back to retiring the slot's
            // installation. Both produce a bool that confirms a complete exit.
            var candidateExit = _root.FirstUseMode?.CloseOwnedOnlineAsync() ?? slot.Installation?.RetireAsync();
            if (candidateExit is not null)
            {
                await Task.WhenAll(callbacks, candidateExit).ConfigureAwait(false);
                // Both tasks are awaited together first, so a failure in either is raised before
                // the exit confirmation is checked.
                if (!await candidateExit.ConfigureAwait(false)) throw new InvalidOperationException(
                    "The installed first-use candidate did not confirm complete exit.");
            }
            else await callbacks.ConfigureAwait(false);
        }
        catch (Exception error) { failure = error; }

        // Second order: finish the in-flight installation task so its fault is observed.
        if (installation is not null) try { await installation.ConfigureAwait(false); } catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }

        // Third order: retire activated owners' native/socket consumers before closing their Core clients.
        try
        {
            // Each later phase still runs after an earlier failure. Failures nest: two give
            // AggregateException(first, second), and a third wraps that pair with it.
            var retirement = RetireBusinessConsumers(_root);
            await (ReferenceEquals(slot.Owner, _root)
                ? retirement
                : Task.WhenAll(retirement, RetireBusinessConsumers(slot.Owner))).ConfigureAwait(false);
        }
        catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }

        // Local sources and controls are retired only after the business consumers, and before any
        // owner is disposed.
        try { await _root.RetireFirstUseLocalSourcesAsync().ConfigureAwait(false); } catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }
        try { await Task.WhenAll(deviceNetworkExit, _root.RetireFirstUseControlsAsync()).ConfigureAwait(false); }
        catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }

        // Only after the bounded phase are resources destroyed or the external graph disposed.
        try { slot.Owner.Dispose(); }
        catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }
        finally { if (!ReferenceEquals(slot.Owner, _root)) try { _root.Dispose(); } catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); } }
        // The shared disposal task completes only after every phase has run, successfully or not.
        if (failure is null) completion.TrySetResult(); else completion.TrySetException(failure);
    }
    /// <summary>
    /// Hands this binding to the installation's AttachNativeCallbacks, which returns the receipt
    /// for the new slot.
    /// </summary>
    internal InstalledNativeCallbacks InstallBusiness(
        AccountBridgeRuntime.FirstUseBusinessInstallation installation)
    {
        ArgumentNullException.ThrowIfNull(installation);
        return installation.AttachNativeCallbacks(this);
    }
    internal InstalledNativeCallbacks? InstallCore(
        AccountBridgeRuntime.FirstUseBusinessInstallation installation,
        PreparedNativeCallbacks callbacks,
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
        Task sources)
    {
        // All checks and the slot swap happen under one lock, so no other slot change can come
        // between authorization and installation.
        lock (_gate)
        {
            if (_disposed || !installation.IsActive ||
                !callbacks.AuthorizesActivated(this, prepared, sources)) return null;
            // A slot with an installation is inactive until it has a receipt with transaction
            // authority, so Receipt is set before the slot subscribes and becomes current.
            var slot = new Slot(installation.Owner, installation);
            var receipt = new InstalledNativeCallbacks(this, slot, prepared);
            slot.Receipt = receipt;
            slot.Handler = envelope => Publish(slot, envelope);
            slot.Subscribe();
            // The mode is told the new owner's generation so that control generations follow the
            // installed owner.
            _current = slot; _root.FirstUseMode?.ObserveNativeControlGeneration(slot.Owner.Generation); return receipt;
        }
    }
    internal Task<FirstUseModeObservation> InstallConfirmedOnlineAsync(
        long revision,
        Action<AccountBridgeRuntime> configure,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(configure);
        token.ThrowIfCancellationRequested();
        // Without a first-use mode there is nothing to install, so the call is rejected before any
        // state is touched.
        var mode = _root.FirstUseMode ?? throw new LocalFirstUseException("firstUse.mode_receipt_required");
        OnlineInstallationAttempt? existing;
        lock (_gate) existing = _onlineInstallation;
        // Only an unfinished attempt can be rejoined. A completed one falls through and is
        // replaced by a new attempt.
        if (existing is { Completion.Task.IsCompleted: false } same)
        {
            // Rejoining requires the same revision and the very same configure delegate instance;
            // any other caller gets operation_in_progress.
            if (same.Revision != revision || !ReferenceEquals(same.Configure, configure))
                throw new LocalFirstUseException("firstUse.operation_in_progress");
            return same.Completion.Task.WaitAsync(token);
        }
        var origin = FirstUseModeRuntime.InstallationOrigin.Capture(mode, revision);
        if (revision < 0 || origin is null) throw new LocalFirstUseException("firstUse.context_changed");
        OnlineInstallationAttempt attempt;
        lock (_gate)
        {
            // Compare-and-set against the snapshot taken earlier: if two callers race past the
            // first check, only the one that still sees the same previous attempt proceeds.
            if (_disposed || !ReferenceEquals(_onlineInstallation, existing))
                throw new LocalFirstUseException("firstUse.context_changed");
            attempt = new(revision, mode, origin, configure);
            _onlineInstallation = attempt;
        }
        _ = CompleteOnlineInstallationAsync(attempt);
        // The attempt runs on its own. The caller's token only limits this wait and does not
        // cancel the installation.
        return attempt.Completion.Task.WaitAsync(token);
    }
    internal OnlineInstallationObservation ObserveOnlineInstallation(long revision)
    {
        OnlineInstallationAttempt? attempt;
        lock (_gate)
        {
            if (_disposed) throw new LocalFirstUseException("firstUse.context_changed");
            attempt = _onlineInstallation;
        }
        var mode = _root.FirstUseMode ?? throw new LocalFirstUseException("firstUse.mode_receipt_required");
        var current = mode.Current;
        var controlGeneration = mode.ControlGeneration;
        var phase = "idle";
        // The phase is "completed" only after successful completion and is otherwise "running". A
        // revision with no matching attempt reports "idle", but only if it equals the mode's
        // current revision and no other attempt is still running.
        if (attempt is not null && attempt.Revision == revision)
        {
            phase = attempt.Completion.Task.IsCompletedSuccessfully ? "completed" : "running";
            if (phase == "completed")
            {
                var observed = attempt.Completion.Task.Result;
                if (observed.Revision != current.Revision) throw new LocalFirstUseException("firstUse.context_changed");
                // A completed result must still match the mode's current observation, and the
                // binding generation must equal the control generation. The one exception is
                // "recoveryRequired", which is reported as it is.
                if (observed.State != "recoveryRequired" && (observed != current ||
                    Generation != controlGeneration)) throw new LocalFirstUseException("firstUse.context_changed");
                current = observed;
            }
        }
        else if (revision != current.Revision || attempt is not null && attempt.Completion.Task is { IsCompleted: false })
        {
            throw new LocalFirstUseException("firstUse.context_changed");
        }
        // Checks that the attempt was not replaced, and the binding not disposed, while the mode
        // state was being read.
        lock (_gate) if (_disposed || !ReferenceEquals(_onlineInstallation, attempt)) throw new LocalFirstUseException("firstUse.context_changed");
        // The control generation is read a second time to catch a change that happened during this
        // observation.
        if (controlGeneration < 0 || mode.ControlGeneration != controlGeneration ||
            current.State != "recoveryRequired" && mode.Current != current)
            throw new LocalFirstUseException("firstUse.context_changed");
        // The failure is reported only in the completed phase, because Failure is written before
        // Completion is set.
        return new(phase, revision, current, controlGeneration,
            phase == "completed" ? attempt?.Failure : null);
    }
    /// <summary>
    /// Returns null when no first-use mode exists, so no online installation endpoint is offered.
    /// </summary>
    internal FirstUseOnlineInstallationBridgeDispatcher? CreateOnlineInstallationDispatcher(
        AccountBridgeRuntime.NativeBusinessComposition composition)
    {
        var mode = _root.FirstUseMode;
        return mode is null ? null : new(mode, this, composition.Configure);
    }

    /// <summary>
    /// True only for the latest attempt on a binding that is not disposed. Each step of the
    /// installation re-checks this after every await.
    /// </summary>
    private bool OwnsInstallationAttempt(OnlineInstallationAttempt attempt)
    {
        lock (_gate) return !_disposed && ReferenceEquals(_onlineInstallation, attempt);
    }
    private async Task CompleteOnlineInstallationAsync(OnlineInstallationAttempt attempt)
    {
        // This code may be entered on a caller's thread while the caller still
        // owns the mode's single-decision gate. The callbacks below use that same
        // gate, so a synchronous exception or cancellation here must first cross
        // a scheduler boundary. Keeping this one yield explicit avoids ever
        // waiting for the installation task from a thread which has not returned.
        await Task.Yield();
        // Recovery needs to know how far the attempt got: whether an owner was prepared, whether
        // source retirement started, and whether the native drain began.
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner? prepared = null;
        Task? sources = null;
        var nativeDrainStarted = false;
        var stage = "prepareAccount";
        FirstUseModeObservation result;
        try
        {
            // Every await below is followed by an ownership check, because a new attempt or a
            // disposal may have taken over while it was suspended.
            prepared = await attempt.Mode.PrepareOnlineBusinessOwnerAsync(attempt.Revision).ConfigureAwait(false);
            if (prepared is null || !OwnsInstallationAttempt(attempt) || !prepared.IsCurrent)
                throw new LocalFirstUseException("firstUse.context_changed");
            nativeDrainStarted = true;
            stage = "drainNative";
            // From here on, native callbacks may be closed, so recovery must restore them if a
            // later step fails.
            var callbacks = await PrepareHandoffAsync(prepared).ConfigureAwait(false);
            if (callbacks is null || !OwnsInstallationAttempt(attempt) || !prepared.IsCurrent)
                throw new LocalFirstUseException("firstUse.context_changed");
            stage = "retireLocalSources";
            // The anonymous prelogin clients must be retired before a candidate
            // and direct-client epoch can issue requests.
            sources = _root.RetireFirstUseLocalSourcesAsync();
            // The same retirement task is later passed to staging and reused by recovery, so both
            // refer to one exit.
            await sources.ConfigureAwait(false);
            if (!OwnsInstallationAttempt(attempt) || !prepared.IsCurrent)
                throw new LocalFirstUseException("firstUse.context_changed");
            stage = "stageBusiness";
            // Staging receives the preparation proof and the local-source exit task that
            // authorizes it.
            var installation = prepared.StageInstallation(callbacks, sources);
            if (installation is null) throw new LocalFirstUseException("firstUse.mode_receipt_required");
            stage = "configureBusiness";
            if (!installation.Configure(attempt.Configure))
                throw new LocalFirstUseException("firstUse.mode_receipt_required");
            stage = "activateBusiness";
            if (!installation.TryActivate()) throw new LocalFirstUseException("firstUse.mode_receipt_required");
            stage = "installNative";
            // Checked again right before installing, because Configure or TryActivate may have let
            // another attempt or a disposal take over.
            if (!OwnsInstallationAttempt(attempt) || InstallBusiness(installation) is not { IsCurrent: true })
                throw new LocalFirstUseException("firstUse.mode_receipt_required");
            stage = "commitMode";
            // Each commit gets a fresh GUID formatted as 32 hex digits with no hyphens.
            result = await attempt.Mode.CommitOnlineAsync(
                attempt.Revision, Guid.NewGuid().ToString("N"), installation).ConfigureAwait(false);
            // A non-online commit is recorded as a notCommitted failure at this stage, but its
            // observation is still returned as the result.
            if (result.State != "online")
                attempt.Failure = new(stage, "notCommitted");
        }
        catch (Exception error)
        {
            // Maps the exception type to a failure kind. Example: an IOException raised while
            // retiring local sources is recorded as ("retireLocalSources", "storage").
            attempt.Failure = new(stage, error switch
            {
                OperationCanceledException => "cancelled",
                LocalFirstUseException => "rejected",
                IOException or UnauthorizedAccessException => "storage",
                TimeoutException => "timeout",
                _ => "unexpected"
            });
            // The recovery observation replaces any partial result for waiting callers.
            result = await RecoverOnlineInstallationAsync(
                attempt, prepared, sources, nativeDrainStarted).ConfigureAwait(false);
        }
        // Completion gets the commit or recovery observation as a result rather than as an
        // exception.
        attempt.Completion.TrySetResult(result);
    }
    private async Task<FirstUseModeObservation> RecoverOnlineInstallationAsync(
        OnlineInstallationAttempt attempt,
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner? prepared,
        Task? sources,
        bool nativeDrainStarted)
    {
        // This is deliberately not a new global stop. Prepared/discarded state
        // may recover local mode only when this exact decision is still current.
        // Activated, committed, and online candidates remain owned by whichever
        // failure transition already claimed them.
        try
        {
            // An attempt that has been superseded or disposed does not touch mode state and only
            // reports recoveryRequired.
            if (!OwnsInstallationAttempt(attempt)) return Recovery();
            // Checks first whether the origin already sees a local return for this prepared owner.
            // Only if it does not, and the revision is unchanged, is the online step cancelled
            // explicitly.
            var returned = attempt.Origin.ReturnedLocal(prepared);
            if (returned is null)
            {
                if (attempt.Mode.Current.Revision != attempt.Revision) return Recovery();
                returned = await attempt.Mode.CancelOnlineAsync(
                    attempt.Revision, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
            }
            // Only a "local" or "offline" state counts as a return; anything else requires
            // recovery.
            if (returned.State is not ("local" or "offline") || !OwnsInstallationAttempt(attempt))
                return Recovery();
            // The origin must still agree that this exact observation is the local return.
            if (attempt.Origin.ReturnedLocal(prepared) != returned) return Recovery();
            // If the native drain never started, the callbacks were never closed and nothing needs
            // restoring.
            if (!nativeDrainStarted || prepared is null) return returned;
            // Restoration is tied to the local-mode epoch; without local mode there is nothing to
            // restore.
            var (localMode, epoch) = attempt.Mode.LocalMode(); if (!localMode) return Recovery();
            var localSources = _root.HasCurrentFirstUseLocalSources(epoch);
            // Already restored when the local sources match the epoch and the root owns the
            // callbacks again.
            localSources = localSources && Read(owner => ReferenceEquals(owner, _root), false);
            if (localSources) return returned;
            // Reuses the attempt's own retirement task when there is one, so restoration works
            // against the same source exit.
            sources ??= _root.RetireFirstUseLocalSourcesAsync();
            await sources.ConfigureAwait(false);
            // Sources are restored before callbacks, and each step runs only if the one before it
            // succeeded.
            var restored = OwnsInstallationAttempt(attempt) &&
                await _root.RestoreFirstUseLocalSourcesAsync(sources, epoch).ConfigureAwait(false) &&
                await RestoreLocalCallbacksAsync(prepared, epoch).ConfigureAwait(false);
            return !restored || !OwnsInstallationAttempt(attempt) ||
                attempt.Origin.ReturnedLocal(prepared) != returned
                ? Recovery()
                : returned;
        }
        catch { return Recovery(); }
        // Observation reported at the mode's current revision whenever restoration cannot be
        // proven.
        FirstUseModeObservation Recovery() => new("recoveryRequired", attempt.Mode.Current.Revision, null, false);
    }
    // The exact prepared candidate must have stopped and drained every account-local
    // consumer. Restoration is owned by the existing native binding rather than by the
    // prepared object: candidate owners remain global single-use tombstones.
    internal async Task<bool> RestoreLocalCallbacksAsync(
        AccountBridgeRuntime.PreparedFirstUseBusinessOwner abandoned,
        long localGeneration,
        CancellationToken token = default)
    {
        // Restoration is allowed only for the exact prepared owner that started the current
        // preparation.
        ArgumentNullException.ThrowIfNull(abandoned);
        token.ThrowIfCancellationRequested();
        Slot stopped;
        Task<PreparedNativeCallbacks?> drain;
        lock (_gate)
        {
            if (_disposed || !ReferenceEquals(_pending, abandoned) || _preparation is null ||
                !CanRestore(_current, localGeneration) || !_root.HasCurrentFirstUseLocalSources(localGeneration)) return false;
            // Snapshot of the stopped slot and the drain, taken under the lock and then awaited
            // outside it.
            stopped = _current; drain = _preparation;
        }
        // The token limits only this wait; the drain itself continues.
        await drain.WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Failure rollback can install a native-authenticated owner after the
            // candidate drain. That owner must close and exit too before anonymous
            // prelogin callbacks become live again. Only the original stopped slot
            // can be restored by a candidate preparation receipt.
            if (_disposed || token.IsCancellationRequested || !ReferenceEquals(_current, stopped) ||
                !ReferenceEquals(_pending, abandoned) ||
                !ReferenceEquals(_preparation, drain) || !stopped.Work.IsClosed ||
                !drain.IsCompletedSuccessfully || !CanRestore(stopped, localGeneration) ||
                !_root.HasCurrentFirstUseLocalSources(localGeneration)) return false;
            // The new root slot has no installation, so it is active at once. Clearing _pending
            // and _preparation allows a later handoff to prepare again.
            var restored = new Slot(_root); restored.Handler = envelope => Publish(restored, envelope);
            restored.Subscribe(); _current = restored; _pending = null; _preparation = null; return true;
        }
    }
    /// <summary>
    /// Decides whether the stopped slot may be replaced by a fresh root slot for this local
    /// generation.
    /// </summary>
    private bool CanRestore(Slot slot, long localGeneration)
    {
        // A root slot is always restorable once drained.
        if (ReferenceEquals(slot.Owner, _root)) return true;
        // Only the success phase may cross this boundary. Candidate-exit failure
        // leaves the completed receipt terminal; rollback cannot resurrect the
        // old context without its own transaction.
        if (slot is { Installation.HasCompletedCandidateExit: true, Receipt.HasExitedSuccessfully: true }) return true;
        // An installed slot whose receipt exited successfully is also restorable if the mode still
        // owns it as a preserved offline or resume installation for this generation.
        if (slot is { Installation: { } installation, Receipt.HasExitedSuccessfully: true } &&
            (_root.FirstUseMode?.OwnsPreservedOfflineInstallation(installation, localGeneration) == true ||
             _root.FirstUseMode?.OwnsPreservedResumeInstallation(installation, localGeneration) == true)) return true;
        return false;
    }
    /// <summary>
    /// Reads _disposed without the lock, so the answer may already be outdated when it is used.
    /// </summary>
    internal bool OwnsRoot(AccountBridgeRuntime root) => !_disposed && ReferenceEquals(root, _root);
    /// <summary>
    /// The local read model is published only while the root itself owns the callbacks.
    /// </summary>
    internal bool CanPublishLocalReadModel => Read(owner => ReferenceEquals(owner, _root), false);
    /// <summary>
    /// Returns null after disposal or when the root has no first-use mode.
    /// </summary>
    public IBridgeRequestDispatcher? CreateModeDispatcher() => !_disposed && _root.FirstUseMode is { } mode
        ? new FirstUseModeBridgeDispatcher(mode, this) : null;
    /// <summary>
    /// Changes no binding state by itself; the transfer starts only when the returned handle's
    /// DrainAsync runs.
    /// </summary>
    internal RootOfflineCallbacks? CaptureRootOnlineCallbacks(AccountBridgeRuntime root, long generation)
    {
        lock (_gate)
        {
            // Only the original pre-activation owner may be transferred, and only
            // after its exact same-runtime online context has been double-confirmed.
            if (_disposed || !ReferenceEquals(root, _root) || !ReferenceEquals(_current.Owner, root) ||
                _current.Installation is not null || _current.Work.IsClosed || _pending is not null ||
                _rootOffline is not null || root.NativeNotificationOwner.Item1 is not { } context ||
                !root.CanPreserveRootSession(generation, context)) return null;
            // The handle is bound to the current root slot and the confirmed generation and
            // context.
            return new(this, _current, generation, context);
        }
    }
    /// <summary>
    /// Turns a synchronous throw into a failed task, so disposal's Task.WhenAll records it together
    /// with the other retirement.
    /// </summary>
    internal static Task RetireBusinessConsumers(AccountBridgeRuntime owner)
    {
        try { return owner.RetireNativeBusinessConsumersAsync(); }
        catch (Exception error) { return Task.FromException(error); }
    }

    /// <summary>
    /// One ownership period: an owner, its work tracker, and an optional business installation that
    /// takes over dispatch and events.
    /// </summary>
    internal sealed class Slot
    {
        public Slot(
            AccountBridgeRuntime owner,
            AccountBridgeRuntime.FirstUseBusinessInstallation? installation = null)
        {
            Owner = owner;
            Work = new();
            Installation = installation;
        }
        internal AccountBridgeRuntime Owner { get; }
        internal AsyncWorkRetirement Work { get; }
        internal AccountBridgeRuntime.FirstUseBusinessInstallation? Installation { get; }
        /// <summary>
        /// Root slots are always active. Installed slots need an active installation and a receipt
        /// with transaction authority, so an installed slot without a receipt is inactive.
        /// </summary>
        internal bool Active => Installation is null ||
            (Installation.IsActive && Receipt?.HasTransactionAuthority == true);
        /// <summary>
        /// Assigned after construction and before the slot becomes current.
        /// </summary>
        internal InstalledNativeCallbacks? Receipt;
        /// <summary>
        /// Must be assigned before Subscribe. Unsubscribe removes the same delegate instance.
        /// </summary>
        internal Action<BridgeEnvelope>? Handler;
        /// <summary>
        /// Requests go to the installation when there is one, otherwise to the owner.
        /// </summary>
        internal IBridgeRequestDispatcher Dispatcher => Installation ?? (IBridgeRequestDispatcher)Owner;
        internal void Subscribe()
        {
            if (Installation is null) Owner.EventReady += Handler;
            else Installation.EventReady += Handler;
        }
        internal void Unsubscribe()
        {
            if (Installation is null) Owner.EventReady -= Handler;
            else Installation.EventReady -= Handler;
        }
    }
    /// <summary>
    /// Proof that a specific slot was closed and drained for a specific prepared owner. Each check
    /// reads live binding state under the binding's gate.
    /// </summary>
    internal sealed class PreparedNativeCallbacks
    {
        private readonly NativeAccountRuntimeBinding _binding;
        private readonly Slot _slot;
        private readonly AccountBridgeRuntime.PreparedFirstUseBusinessOwner _prepared;
        private readonly Task _drained;
        private PreparedNativeCallbacks(
            NativeAccountRuntimeBinding binding,
            Slot slot,
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
            Task drained)
        {
            _binding = binding; _slot = slot; _prepared = prepared; _drained = drained;
        }
        internal AccountBridgeRuntime Root => _binding._root;
        /// <summary>
        /// True only once the slot's work is closed and the drain task finished without failing.
        /// </summary>
        internal bool HasExitedSuccessfully => _slot.Work.IsClosed && _drained.IsCompletedSuccessfully;
        /// <summary>
        /// Also requires that this object is the successful result of the stored preparation, so a
        /// proof from an earlier preparation does not match.
        /// </summary>
        internal bool OwnsOriginalStoppedSlot(AccountBridgeRuntime.PreparedFirstUseBusinessOwner original)
        {
            lock (_binding._gate) return !_binding._disposed && ReferenceEquals(_prepared, original) &&
                ReferenceEquals(_binding._pending, original) && ReferenceEquals(_binding._current, _slot) &&
                _binding._preparation is { IsCompletedSuccessfully: true, Result: var preparationResult } &&
                ReferenceEquals(preparationResult, this) && HasExitedSuccessfully;
        }
        internal Task<bool> RestoreLocalAsync(
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner original,
            long epoch) => ReferenceEquals(_prepared, original)
            ? _binding.RestoreLocalCallbacksAsync(original, epoch)
            : Task.FromResult(false);
        internal static PreparedNativeCallbacks Create(
            NativeAccountRuntimeBinding binding,
            Slot slot,
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
            Task drained)
        {
            var result = new PreparedNativeCallbacks(binding, slot, prepared, drained);
            // Returns null (forced past nullability) when the state has already moved on;
            // PrepareHandoffAsync passes this null on to its callers.
            return result.IsCurrent ? result : null!;
        }

        /// <summary>
        /// Current while the preparation's slot is still current and drained and the mode still
        /// owns the preparation.
        /// </summary>
        internal bool IsCurrent
        {
            get
            {
                lock (_binding._gate) return !_binding._disposed &&
                    ReferenceEquals(_binding._current, _slot) &&
                    ReferenceEquals(_binding._pending, _prepared) &&
                    _slot.Work.IsClosed && _drained.IsCompletedSuccessfully &&
                    _binding._root.FirstUseMode?.OwnsBusinessPreparation(_prepared) == true;
            }
        }
        /// <summary>
        /// Additionally requires that the local-source exit task is the one the root recognises as
        /// its successful exit.
        /// </summary>
        internal bool Authorizes(
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
            Task localSourcesExit) =>
            ReferenceEquals(_prepared, prepared) && IsCurrent &&
            _binding._root.OwnsSuccessfulFirstUseSourcesExit(localSourcesExit);
        /// <summary>
        /// Takes no lock itself. InstallCore calls it while holding the binding's gate, and it
        /// requires the activated-preparation ownership rather than the plain preparation
        /// ownership.
        /// </summary>
        internal bool AuthorizesActivated(
            NativeAccountRuntimeBinding binding,
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared,
            Task sources)
        {
            return ReferenceEquals(_binding, binding) && ReferenceEquals(_prepared, prepared) &&
                ReferenceEquals(binding._current, _slot) && ReferenceEquals(binding._pending, prepared) &&
                binding._preparation is { IsCompletedSuccessfully: true, Result: var preparationResult } &&
                ReferenceEquals(preparationResult, this) && _slot.Work.IsClosed && _drained.IsCompletedSuccessfully &&
                binding._root.OwnsSuccessfulFirstUseSourcesExit(sources) &&
                binding._root.FirstUseMode?.OwnsActivatedBusinessPreparation(prepared) == true;
        }
    }

    /// <summary>
    /// Receipt for an installed business slot. It records the slot's exit and provides the
    /// transaction authority that Slot.Active depends on.
    /// </summary>
    internal sealed class InstalledNativeCallbacks
    {
        private readonly NativeAccountRuntimeBinding _binding;
        private readonly Slot _slot;
        private readonly AccountBridgeRuntime.PreparedFirstUseBusinessOwner _prepared;
        private Task? _exit;

        public InstalledNativeCallbacks(
            NativeAccountRuntimeBinding binding,
            Slot slot,
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared)
        {
            _binding = binding; _slot = slot; _prepared = prepared;
        }
        internal AccountBridgeRuntime Root => _binding._root;
        /// <summary>
        /// Proves that the installation still holds the original slot, even if that slot has
        /// closed.
        /// </summary>
        internal bool HasOriginalSlotProof(
            AccountBridgeRuntime.FirstUseBusinessInstallation installation)
        {
            lock (_binding._gate) return !_binding._disposed &&
                ReferenceEquals(_binding._current, _slot) &&
                ReferenceEquals(_slot.Receipt, this) &&
                ReferenceEquals(_slot.Installation, installation);
        }
        /// <summary>
        /// Also requires that the slot's work is open and the installation active.
        /// </summary>
        internal bool HasLiveSlotProof(
            AccountBridgeRuntime.FirstUseBusinessInstallation installation)
        {
            lock (_binding._gate) return !_binding._disposed &&
                ReferenceEquals(_binding._current, _slot) &&
                ReferenceEquals(_slot.Receipt, this) &&
                ReferenceEquals(_slot.Installation, installation) &&
                !_slot.Work.IsClosed && installation.IsActive;
        }
        internal Task<bool> RestoreLocalAsync(
            AccountBridgeRuntime.PreparedFirstUseBusinessOwner original,
            long epoch) => ReferenceEquals(_prepared, original)
            ? _binding.RestoreLocalCallbacksAsync(original, epoch)
            : Task.FromResult(false);
        /// <summary>
        /// Slot.Active reads this, so the installed slot stops taking work as soon as the mode no
        /// longer owns the activated preparation.
        /// </summary>
        internal bool HasTransactionAuthority =>
            _binding._root.FirstUseMode?.OwnsActivatedBusinessPreparation(_prepared) == true;
        internal bool IsFor(NativeAccountRuntimeBinding candidate) => ReferenceEquals(_binding, candidate);
        internal bool IsCurrent
        {
            get
            {
                lock (_binding._gate) return !_binding._disposed &&
                    ReferenceEquals(_binding._current, _slot) &&
                    ReferenceEquals(_slot.Receipt, this) && _slot.Active &&
                    !_slot.Work.IsClosed;
            }
        }
        /// <summary>
        /// Volatile read, because _exit is set with Interlocked from RetireAsync, which can run on
        /// another thread.
        /// </summary>
        internal bool HasExitedSuccessfully => Volatile.Read(ref _exit)?.IsCompletedSuccessfully == true;
        internal Task RetireAsync()
        {
            // Any native-bypass authority must be retired before this live slot's
            // Core clients are closed; even a later canonical complete exit does
            // not revive the same candidate session.
            var exit = CloseSlot(_slot);
            // Only the first retirement task is recorded, and HasExitedSuccessfully follows that
            // task.
            Interlocked.CompareExchange(ref _exit, exit, null);
            return exit;
        }
    }
    /// <summary>
    /// One online installation decision, identified by its revision and its configure delegate
    /// instance.
    /// </summary>
    private sealed record OnlineInstallationAttempt(
        long Revision,
        FirstUseModeRuntime Mode,
        FirstUseModeRuntime.InstallationOrigin Origin,
        Action<AccountBridgeRuntime> Configure)
    {
        /// <summary>
        /// Continuations run asynchronously, so setting the result does not run a waiter's code
        /// while the installation thread is still inside it.
        /// </summary>
        internal readonly TaskCompletionSource<FirstUseModeObservation> Completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Written before Completion is set, so a completed observation sees the final failure.
        /// </summary>
        internal OnlineInstallationFailure? Failure;
    }
    /// <summary>
    /// Stage names the last installation step reached; Kind is one of the categories assigned in
    /// CompleteOnlineInstallationAsync.
    /// </summary>
    internal sealed record OnlineInstallationFailure(string Stage, string Kind);
    internal sealed record OnlineInstallationObservation(
        string Phase,
        long Revision,
        FirstUseModeObservation Mode,
        long ControlGeneration,
        OnlineInstallationFailure? Failure = null);
    /// <summary>
    /// Handle for moving the root slot into an offline transfer: draining it and later reinstalling
    /// a fresh root slot under the same epoch.
    /// </summary>
    internal sealed class RootOfflineCallbacks
    {
        private readonly NativeAccountRuntimeBinding _binding;
        private readonly Slot _slot;
        private readonly object _exitGate = new();
        private Task? _exit;
        internal long Generation { get; }
        internal BridgeAccountContext Context { get; }
        internal AccountBridgeRuntime Root => _binding._root;
        internal RootOfflineCallbacks(
            NativeAccountRuntimeBinding binding, Slot slot, long generation,
            BridgeAccountContext context)
        {
            _binding = binding; _slot = slot; Generation = generation; Context = context;
        }
        /// <summary>
        /// Evaluated without the binding's lock, so it is only a snapshot.
        /// </summary>
        internal bool IsLive =>
            !_binding._disposed && ReferenceEquals(_binding._current, _slot) &&
            !_slot.Work.IsClosed && _binding._pending is null &&
            (_binding._rootOffline is null || ReferenceEquals(_binding._rootOffline, this)) &&
            Root.CanPreserveRootSession(Generation, Context);
        /// <summary>
        /// Requires both that the recorded drain succeeded and that the slot's work is closed.
        /// </summary>
        internal bool HasExited => _exit?.IsCompletedSuccessfully == true && _slot.Work.IsClosed;
        internal Task DrainAsync()
        {
            TaskCompletionSource completion;
            lock (_exitGate)
            {
                // Idempotent: every call returns the first drain task.
                if (_exit is not null) return _exit;
                completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _exit = completion.Task;
            }
            _ = CompleteAsync(completion);
            return completion.Task;
        }
        private async Task CompleteAsync(TaskCompletionSource completion)
        {
            try
            {
                lock (_binding._gate)
                {
                    if (!ReferenceEquals(_binding._current, _slot) ||
                        _binding._pending is not null ||
                        _binding._rootOffline is not null && !ReferenceEquals(_binding._rootOffline, this))
                        throw new LocalFirstUseException("firstUse.context_changed");
                    // Publish before waiting for internal endpoints so endpoint
                    // dispatch and nested diagnostics deny root-user fallback.
                    _binding._rootOffline = this;
                }
                // The slot is closed only after _rootOffline is published, so PrepareHandoffAsync
                // already refuses during the drain.
                await CloseSlot(_slot).ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (Exception error) { completion.TrySetException(error); }
        }
        /// <summary>
        /// Succeeds only after a completed drain of the still-current slot, and only while the root
        /// confirms both the preserved exit and the current local sources.
        /// </summary>
        internal bool RestoreLocal(long epoch)
        {
            lock (_binding._gate)
            {
                if (_binding._disposed || !HasExited || !ReferenceEquals(_binding._current, _slot) ||
                    !ReferenceEquals(_binding._rootOffline, this) ||
                    !Root.HasPreservedRootSessionExit(Generation, Context) ||
                    !Root.HasCurrentFirstUseLocalSources(epoch)) return false;
                // Preserve the same account epoch so a later identical-contract
                // cancellation may repeat this exact safe restoration.
                var restored = new Slot(Root);
                // The new slot's handler captures the restored slot, so events from the drained
                // slot stay rejected.
                restored.Handler = envelope => _binding.Publish(restored, envelope);
                restored.Subscribe(); _binding._current = restored;
                _binding._rootOffline = null;
                return true;
            }
        }
    }
}
