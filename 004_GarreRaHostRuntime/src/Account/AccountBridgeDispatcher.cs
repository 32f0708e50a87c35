/*
 * Routes account bridge requests by name to an account host and turns each outcome, success or
 * failure, into a response envelope along with any events raised while the request ran. Requests
 * not routed elsewhere go through DispatchAsync. It enters a dispatch gate with an access mode
 * chosen from read priority and host concurrency support, then validates and routes in
 * DispatchCoreAsync, which maps host exceptions to coded errors. Activity waits, login
 * cancellation, game identity calls and some profile projections take shorter paths that skip the
 * gate. Domain and account-change events share one sequence counter under _eventGate. They are
 * queued while collecting dispatches run and are returned by the last one to finish; otherwise
 * they go straight to EventReady. Requests whose session generation differs from the host's are
 * rejected, and an account change cancels activity waits from other generations.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using GarreRa.HostRuntime.OfficialFleet;
using GarreRa.NativeBridge;
using GarreRa.HostRuntime.Auth;
using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class AccountBridgeDispatcher : IDisposable
{
    /// <summary>
    /// The host performs every account operation. Its Generation and CurrentContext are read on
    /// each request so that stale or mismatched requests can be refused.
    /// </summary>
    private readonly IAccountBridgeHost _host;
    /// <summary>
    /// Used only to build the advertised action lists in profile and time zone responses. It holds
    /// the subset of the two profile actions named in enabledRequests, in this fixed order, and is
    /// empty when no collection is given.
    /// </summary>
    private readonly string[] _profileActions;
    /// <summary>
    /// Gated dispatches enter this gate through EnterAsync with an access mode from Access, and
    /// TryProjectCurrent probes it without waiting. It is disposed with this dispatcher.
    /// </summary>
    private readonly AccountDispatchGate _dispatchGate = new();
    /// <summary>
    /// Guards _pendingEvents, _eventSequence and _activeDispatches together. This lets a sequence
    /// number be taken and the queue-or-deliver choice be made as one atomic step.
    /// </summary>
    private readonly object _eventGate = new();
    /// <summary>
    /// Events held back while dispatches are collecting. Result hands them to the last dispatch to
    /// finish, and BeginDispatchEventCollection clears them when a collection starts from zero.
    /// </summary>
    private readonly List<BridgeEnvelope> _pendingEvents = [];
    /// <summary>
    /// Guards _activityCancellations only. OnAccountChanged takes it before _eventGate and releases
    /// it first, so the two locks are never held together here.
    /// </summary>
    private readonly object _activityGate = new();
    /// <summary>
    /// Holds one entry per wait request name: the waiting request's correlation id, its session
    /// generation and the linked token source that cancels it. While an entry exists, another wait
    /// with the same name is refused.
    /// </summary>
    private readonly Dictionary<string, (string Id, long Generation, CancellationTokenSource Cancellation)> _activityCancellations = [];
    /// <summary>
    /// Incremented under _eventGate for each event built, so sequence numbers rise in creation
    /// order starting at 1. The size probe in PublishLiveEvent uses 0 and does not consume a
    /// number.
    /// </summary>
    private long _eventSequence;
    /// <summary>
    /// Counts dispatches between BeginDispatchEventCollection and Result. While it is above zero,
    /// domain and account-change events are queued rather than delivered.
    /// </summary>
    private int _activeDispatches;
    /// <summary>
    /// Set once by Dispose. Publishing methods read it under _eventGate and drop their event once
    /// it is set.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The host is required, and the subscriptions made here are removed again in Dispose. Example:
    /// enabledRequests of ["profile.clearLocalCache"] gives _profileActions
    /// ["profile.clearLocalCache"]. A null collection gives none, because the null-conditional
    /// Contains yields null and the `== true` test treats that as false.
    /// </summary>
    internal AccountBridgeDispatcher(IAccountBridgeHost host, IReadOnlyCollection<string>? enabledRequests = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _profileActions = new[] { "profile.patchPreferences", "profile.clearLocalCache" }
            .Where(name => enabledRequests?.Contains(name) == true).ToArray();
        // Account changes drive two things: cancelling activity waits from other generations and
        // emitting the account.changed event.
        _host.AccountChanged += OnAccountChanged;
        // Only a FenlariaAccountBridgeHost exposes GameIdentityChanged. Its notifications are
        // republished as gameIdentity.changed invalidations.
        if (_host is FenlariaAccountBridgeHost fenlaria)
        {
            fenlaria.GameIdentityChanged += OnGameIdentityChanged;
        }
    }

    /// <summary>
    /// Receives events that are delivered immediately; queued events travel inside a dispatch
    /// result instead. Handlers run on the publishing thread, after _eventGate has been released.
    /// </summary>
    internal event Action<BridgeEnvelope>? EventReady;

    /// <summary>
    /// Builds an invalidation envelope with the next sequence number but neither queues nor
    /// delivers it. It also skips the generation and disposal checks, so the caller decides where
    /// the envelope goes.
    /// </summary>
    internal BridgeEnvelope DomainInvalidation(string name, long generation)
    {
        lock (_eventGate)
        {
            return BridgeEnvelope.Event(name, generation, ++_eventSequence, new { schemaVersion = 1 });
        }
    }

    /// <summary>
    /// Publishes an invalidation whose payload carries only the schema version. It follows
    /// PublishDomainEvent's generation check and queuing rules.
    /// </summary>
    internal void PublishDomainInvalidation(string name, long generation)
    {
        PublishDomainEvent(name, generation, new { schemaVersion = 1 });
    }

    /// <summary>
    /// Delivers a live event unless it is too large, stale or the dispatcher is disposed. Queuing
    /// here depends on whether events are already pending, not on the active dispatch count. A live
    /// event raised during a dispatch with an empty queue therefore goes straight to EventReady.
    /// </summary>
    internal void PublishLiveEvent(string name, long generation, object payload)
    {
        // A probe with sequence 0 measures the serialized size before a real sequence number is
        // taken. An oversized event is therefore rejected without using up a number.
        var probe = BridgeEnvelope.Event(name, generation, 0, payload);
        // 1048576 bytes is 1 MiB. Larger events are dropped without any error reaching the caller.
        if (JsonSerializer.SerializeToUtf8Bytes(probe, BridgeProtocol.JsonOptions).Length >
            1048576) return;
        BridgeEnvelope? envelope;
        Action<BridgeEnvelope>? ready = null;
        lock (_eventGate)
        {
            // The event's generation is compared with the host's under the lock, so an event built
            // for an earlier account is dropped.
            if (_disposed || generation != _host.Generation) return;
            envelope = BridgeEnvelope.Event(name, generation, ++_eventSequence, payload);
            // Appending behind already-queued events keeps delivery in sequence order. Otherwise
            // the handler list is captured here and invoked after the lock is released.
            if (_pendingEvents.Count != 0) _pendingEvents.Add(envelope);
            else ready = EventReady;
        }
        // The handlers run outside _eventGate, so slow handlers do not hold up other publishers or
        // dispatch bookkeeping.
        if (ready != null) ready(envelope!);
    }

    /// <summary>
    /// Progress events for account restoration display. The current callback lets the caller
    /// withdraw progress that no longer applies.
    /// </summary>
    internal void PublishRestoreDisplayProgress(long generation, object payload, Func<bool> current) =>
        PublishDisplayProgress("account.restoreDisplay", generation, payload, current);

    /// <summary>
    /// Progress events for the friends display, with the same rules as restoration progress.
    /// </summary>
    internal void PublishFriendsDisplayProgress(long generation, object payload, Func<bool> current) =>
        PublishDisplayProgress("friends.readDisplay", generation, payload, current);

    /// <summary>
    /// Progress is never queued. If events are pending, the generation has moved or the callback
    /// reports it outdated, the progress is simply not sent.
    /// </summary>
    private void PublishDisplayProgress(string name, long generation, object payload, Func<bool> current)
    {
        // The callback is checked before the lock and again after serialization, so progress that
        // becomes outdated while it is being built is not sent.
        if (!current()) return;
        BridgeEnvelope? envelope;
        lock (_eventGate)
        {
            // Pending events mean a dispatch result will carry ordered events. Progress is dropped
            // in that case rather than queued behind them.
            if (_disposed || generation != _host.Generation || _pendingEvents.Count != 0) return;
            // The sequence number is taken before the size and freshness checks. A progress event
            // dropped by those checks therefore leaves its number unused.
            envelope = BridgeEnvelope.Event(name, generation, ++_eventSequence, payload);
        }
        // Uses the same 1 MiB limit as PublishLiveEvent. The generation is read again outside the
        // lock, after serialization.
        if (JsonSerializer.SerializeToUtf8Bytes(envelope, BridgeProtocol.JsonOptions).Length >
            1048576 || !current() || generation != _host.Generation) return;
        // Invoked directly through the multicast delegate, without the per-subscriber exception
        // handling that PublishDomainEvent uses.
        EventReady?.Invoke(envelope);
    }

    /// <summary>
    /// Queues the event while any collecting dispatch is active, so it reaches the caller inside
    /// that collection's final result. Otherwise it calls every subscriber immediately.
    /// </summary>
    internal void PublishDomainEvent(string name, long generation, object payload)
    {
        BridgeEnvelope? envelope;
        Action<BridgeEnvelope>? ready = null;
        lock (_eventGate)
        {
            if (_disposed || generation != _host.Generation) return;
            envelope = BridgeEnvelope.Event(name, generation, ++_eventSequence, payload);
            // Example: during UpdateAvatarAsync the counter is at least 1. account.avatarChanged
            // is therefore queued and returned in the dispatch result rather than sent through
            // EventReady.
            if (_activeDispatches > 0) _pendingEvents.Add(envelope);
            else ready = EventReady;
        }
        // Each subscriber is invoked separately and its exceptions are swallowed. A failing
        // handler does not stop later handlers, and its error never reaches the publisher.
        if (ready is not null) foreach (var subscriber in ready.GetInvocationList().Cast<Action<BridgeEnvelope>>())
        {
            try { subscriber(envelope!); } catch {}
        }
    }

    /// <summary>
    /// Entry point for all requests. It picks a route before touching the gate and returns a
    /// response plus collected events. Host and validation failures become error responses. A
    /// failure while waiting for the gate is rethrown after any slot is released.
    /// </summary>
    internal async Task<AccountBridgeDispatchResult> DispatchAsync(BridgeEnvelope request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        // Diagnostics are gathered only for account.getCurrent. The outer finally disposes them on
        // every path, including early returns.
        var diagnostic = request.Name == "account.getCurrent" ? new AccountCurrentDiagnostics() : null;
        try
        {
        // Cancellation of an activity wait is handled by CancelActivityWait directly, without the
        // gate or event collection, so it can reach a wait that is still running.
        if (request.Name == "bridge.cancel")
        {
            return CancelActivityWait(request);
        }
        // Long-poll waits take their own path with per-name bookkeeping and no gate. A wait that
        // blocks for a long time never holds a dispatch slot.
        if (request.Name is "social.wait" or "communities.wait"
            or "officialFleet.wait" or "officialFleet.waitRuntimeActivity")
        {
            return await DispatchActivityWaitAsync(request, cancellationToken);
        }
        // account.login has no read priority and enters the gate as a Barrier. Routing the cancel
        // here keeps it from being ordered behind that login on the gate.
        if (request.Name == "account.cancelLogin")
        {
            return await DispatchLoginCancellationAsync(request);
        }
        // Game identity requests collect events but do not enter the gate.
        if (GameIdentityBridge.IsRequest(request.Name))
        {
            return await DispatchGameIdentityAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // && binds tighter than ||. The test therefore means: getPublicProfile with a fleet
        // profile reader, or one of the two staged reads with a staged profile reader. Without the
        // matching interface these names continue to the gated path, where DispatchCoreAsync
        // rejects them as unsupported.
        if (request.Name == "officialFleet.getPublicProfile" &&
            _host is IAccountBridgeOfficialFleetProfileReader ||
            (request.Name is "profile.readDisplayCache" or "profile.getTimeZoneDirectory") &&
            _host is IAccountBridgeStagedProfileReader)
        {
            // These projections run without the gate and without event collection. Their results
            // never carry queued events.
            return await DispatchIndependentProjectionAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // Only the listed reads can run concurrently, and only when the host allows concurrent
        // reads in general or, for the four resource reads, allows concurrent resource reads.
        // Example: friends.read on a host with SupportsConcurrentReads false but
        // SupportsConcurrentResourceReads true is concurrent, while account.getCurrent on the same
        // host is not.
        var concurrentRead = IsIndependentRead(request.Name) && (_host.SupportsConcurrentReads ||
            IsResourceRead(request.Name) && _host is IAccountBridgeConcurrentResourceReads
                { SupportsConcurrentResourceReads: true });
        bool draining;
        // Snapshot taken under the lock. If events are queued, the request enters as a Barrier and
        // the getCurrent projection shortcut is skipped.
        lock (_eventGate) draining = _pendingEvents.Count > 0;
        if (diagnostic is not null)
        {
            // The diagnostic is passed to the gate before any attempt to enter it.
            _dispatchGate.Observe(diagnostic);
            if (draining) diagnostic.Reason = CurrentProjectionReason.pendingEvents;
        }
        // Fast path: answers account.getCurrent without waiting on the gate. A busy gate or a null
        // projection returns null and falls through to the full path below.
        if (request.Name == "account.getCurrent" && !draining &&
            _host is IAccountBridgeCurrentProjection projectionHost &&
            TryProjectCurrent(request, projectionHost, diagnostic!) is { } projected)
        {
            return projected;
        }
        // Times the whole gated dispatch. The phase measurements below may be null, which is why
        // they are used with null-conditional calls.
        using var total = AccountReadTiming.Begin(request.Name);
        // The slot is released after the try, both when the work ran and when the wait itself
        // threw.
        IAsyncDisposable? slot = null;
        Exception? exception = null;
        AccountBridgeDispatchResult? result = null;
        try
        {
            using (var wait = AccountReadTiming.Measure(AccountReadPhase.DispatchWait))
            {
                diagnostic?.Waiting();
                // The access mode comes from Access. Example: communities.media with no pending
                // events gets a non-Barrier Background access, while any request made while events
                // are queued gets Barrier.
                slot = await _dispatchGate.EnterAsync(Access(request.Name, concurrentRead, draining), cancellationToken);
                diagnostic?.Working();
                wait?.Returned();
            }
            var work = AccountReadTiming.Measure(AccountReadPhase.DispatchWork);
            try
            {
                // Begun only once the slot is held. Every path through the catch clauses below
                // calls Result exactly once, which keeps _activeDispatches balanced.
                BeginDispatchEventCollection();
                var response = await DispatchCoreAsync(request, cancellationToken);
                // DispatchCoreAsync checks the generation before calling the host. For concurrent
                // reads it is checked again after the host returns, and a mismatch is reported
                // through the catch clauses. account.getCurrent is exempt from this second check.
                if (concurrentRead && request.Name != "account.getCurrent" &&
                    request.SessionGeneration != _host.Generation)
                {
                    throw new BridgeStaleGenerationException(request.SessionGeneration, _host.Generation);
                }
                // Result ends this dispatch's share of event collection. If this was the last
                // active dispatch, it also attaches the queued events.
                result = Result(response);
                work?.Returned();
            }
            catch (AccountBridgeHostException hostException)
            {
                // Only the host exception's code and retry flag reach the caller; the message is
                // fixed. For membershipEvidenceStale with a known MembershipUpdatedAt, the payload
                // repeats the code and timestamp; otherwise the payload is empty.
                var error = BridgeEnvelope.ErrorResponse(request,
                    new(hostException.Code, "Account operation failed.", hostException.Retryable)) with
                {
                    Payload = hostException.Code == "membershipEvidenceStale" && hostException.MembershipUpdatedAt is not null
                        ? JsonSerializer.SerializeToElement(new { schemaVersion = 1,
                            code = hostException.Code, membershipUpdatedAt = hostException.MembershipUpdatedAt })
                        : BridgePayload.Empty,
                };
                result = Result(error);
            }
            catch (BridgeProtocolException protocolException)
            {
                // Protocol rejections, including validation failures from DispatchCoreAsync, are
                // reported with their code and are never marked retryable.
                result = Result(BridgeEnvelope.ErrorResponse(request,
                    new(protocolException.Code,
                        "Bridge request was rejected.", false)));
            }
            catch (OperationCanceledException) when (request.Name == "account.login")
            {
                // The filtered clause comes first. Cancelling account.login yields the error
                // account.login_cancelled, while any other cancelled request gets a plain
                // cancelled response from the next clause.
                result = Result(BridgeEnvelope.ErrorResponse(request, new("account.login_cancelled",
                    "Sign-in was cancelled.", false)));
            }
            catch (OperationCanceledException)
            {
                result = Result(BridgeEnvelope.CancelledResponse(request));
            }
            catch (FenlariaRefreshTemporarilyUnavailableException)
            {
                // This exception type is reported as a retryable credential error, not as a host
                // error.
                result = Result(BridgeEnvelope.ErrorResponse(request,
                    new("account.credential_temporarily_unavailable",
                        "Session is temporarily unavailable.", true)));
            }
            catch (Exception)
            {
                // Any other exception becomes a non-retryable bridge.host_error. No exception
                // details are exposed.
                result = Result(BridgeEnvelope.ErrorResponse(request,
                    new("bridge.host_error", "Account operation failed.", false)));
            }
            finally { work?.Dispose(); }
        }
        catch (Exception caught)
        {
            // Reached only by failures outside the inner try, such as the gate wait being
            // cancelled or failing. The exception is held until the slot has been released.
            exception = caught;
        }
        // The slot is released before returning or rethrowing, so a failed dispatch does not keep
        // its place on the gate.
        if (slot is not null) await slot.DisposeAsync();
        if (exception is not null)
        {
            // Rethrows with the original stack trace preserved.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        // result is set on every path that reaches here, because each inner catch assigns it and
        // any other failure was rethrown above.
        return result!;
        }
        finally { diagnostic?.Dispose(); }
    }

    /// <summary>
    /// Runs a long-poll wait under a linked token, so the caller, an account change or Dispose can
    /// each end it. The result never carries events, and every failure becomes a response rather
    /// than an exception.
    /// </summary>
    private async Task<AccountBridgeDispatchResult> DispatchActivityWaitAsync(BridgeEnvelope request,
        CancellationToken token)
    {
        // Disposed when the method returns, after the finally has removed the entry that refers to
        // it.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        lock (_activityGate)
        {
            // Only one wait per name may be pending. The refusal is retryable and returns before
            // the try, so the finally below cannot remove the other wait's entry.
            if (_activityCancellations.ContainsKey(request.Name))
                return new(BridgeEnvelope.ErrorResponse(request,
                    new("bridge.backpressure", "Activity wait already pending.", true)),
                    Array.Empty<BridgeEnvelope>());
            // The generation is stored so OnAccountChanged can cancel waits that belong to a
            // different generation. The token source is stored so cancellation can reach this
            // call.
            _activityCancellations.Add(request.Name,
                (request.CorrelationId, request.SessionGeneration, lifetime));
        }
        try
        {
            // DispatchCoreAsync validates the request and calls the matching host wait method with
            // the linked token.
            var response = await DispatchCoreAsync(request, lifetime.Token);
            // The wait can outlast an account change. An answer for a generation that is no longer
            // current is turned into an error by the catch clauses below.
            if (request.SessionGeneration != _host.Generation)
                throw new BridgeStaleGenerationException(request.SessionGeneration, _host.Generation);
            return new(response, Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any source (caller token, account change or Dispose) yields a
            // plain cancelled response.
            return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>());
        }
        catch (AccountBridgeHostException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Activity unavailable.", exception.Retryable)),
                Array.Empty<BridgeEnvelope>());
        }
        catch (BridgeProtocolException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Activity rejected.", false)), Array.Empty<BridgeEnvelope>());
        }
        catch (Exception)
        {
            // Any other failure, for every wait name, maps to the retryable code
            // friends.read_unavailable.
            return new(BridgeEnvelope.ErrorResponse(request,
                new("friends.read_unavailable", "Activity unavailable.", true)), Array.Empty<BridgeEnvelope>());
        }
        finally
        {
            // Removed under the lock so a later wait with the same name can start.
            lock (_activityGate) _activityCancellations.Remove(request.Name);
        }
    }

    /// <summary>
    /// Reads that may skip exclusive access when the host supports concurrent reads. Example:
    /// communities.read qualifies, communities.chat does not.
    /// </summary>
    private static bool IsIndependentRead(string name) => name is "account.getCurrent" or
        "gameIdentity.getPolicy" or "friends.read" or "communities.read" or
        "communities.workspace" or "communities.media";
    /// <summary>
    /// A subset of the independent reads. These four are also concurrent when the host allows only
    /// concurrent resource reads.
    /// </summary>
    private static bool IsResourceRead(string name) => name is "friends.read" or
        "communities.read" or "communities.workspace" or "communities.media";

    /// <summary>
    /// Tries to answer account.getCurrent from the host's projection without waiting on the gate.
    /// It returns null to make the caller take the full path, and records in the diagnostic why the
    /// projection was not used.
    /// </summary>
    private AccountBridgeDispatchResult? TryProjectCurrent(BridgeEnvelope request, IAccountBridgeCurrentProjection host,
        AccountCurrentDiagnostics diagnostic)
    {
        // Entry is attempted without waiting. If the gate refuses, the gate's reason is recorded
        // and the full path runs instead.
        if (!_dispatchGate.TryEnterProjection(out var slot, out var reason)) { diagnostic.Reason = reason; return null; }
        try
        {
            diagnostic.Working();
            // Only FenlariaAccountBridgeHost supplies a reason through its out parameter; other
            // hosts use the parameterless overload.
            var projection = host is FenlariaAccountBridgeHost fenlaria
                ? fenlaria.TryProjectCurrent(out reason) : host.TryProjectCurrent();
            // Only the FENLARIA host reports a reason. For other hosts a miss is recorded as
            // unsupported.
            diagnostic.Reason = host is FenlariaAccountBridgeHost ? reason : CurrentProjectionReason.projectionUnsupported;
            // A null projection leaves the reason set above in place and sends the request down
            // the full path.
            if (projection is null) return null;
            diagnostic.Projected = true;
            diagnostic.Reason = CurrentProjectionReason.none;
            // Begin followed directly by Result keeps _activeDispatches balanced. If no other
            // dispatch is active, Begin clears the queue and Result returns whatever arrived in
            // between, usually nothing, since this path requires that no events were pending.
            BeginDispatchEventCollection();
            return Result(ToSessionResponse(request, projection));
        }
        finally { slot.DisposeAsync(); }
    }

    /// <summary>
    /// Example: any request while events are queued, or account.login with no read priority, gets
    /// Barrier. gameIdentity.getPolicy gets a Foreground access whose concurrency flag follows
    /// concurrentRead.
    /// </summary>
    private static AccountDispatchAccess Access(string name, bool concurrentRead, bool drainEvents) =>
        drainEvents || ReadPriority(name) is not { } priority
            ? AccountDispatchAccess.Barrier
            : new(concurrentRead, true, priority);

    /// <summary>
    /// Assigns each listed read to a priority tier. Writes and any unlisted name return null, which
    /// makes Access choose Barrier. directMessages.read is Foreground but is not an independent
    /// read, so it never runs with concurrentRead set.
    /// </summary>
    private static AccountDispatchPriority? ReadPriority(string name) => name switch
    {
        "account.getCurrent" or "account.readAvatar" or "gameIdentity.getPolicy" or
            "friends.read" or "communities.read" or "communities.workspace" or
            "directMessages.read" =>
            AccountDispatchPriority.Foreground,
        "notificationInbox.read" or "communities.chat" or "officialFleet.getIdentity" or
            "partyRooms.getDirectory" or "directMessages.privacyRead" or
            "friendRequests.privacyRead" or "recentlyPlayed.privacyRead" =>
            AccountDispatchPriority.Normal,
        "communities.media" =>
            AccountDispatchPriority.Background,
        _ => null,
    };

    /// <summary>
    /// Runs fleet public profile and staged profile reads without the gate or event collection.
    /// Errors are mapped much as on the gated path, but without the login cancellation case. After
    /// Dispose, the ObjectDisposedException falls to the last clause and becomes bridge.host_error.
    /// </summary>
    private async Task<AccountBridgeDispatchResult> DispatchIndependentProjectionAsync(
        BridgeEnvelope request, CancellationToken token)
    {
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var response = await DispatchCoreAsync(request, token);
            // The generation is checked again after the host call, since it may have changed while
            // the read ran unguarded.
            if (request.SessionGeneration != _host.Generation)
                throw new BridgeStaleGenerationException(request.SessionGeneration, _host.Generation);
            return new(response, Array.Empty<BridgeEnvelope>());
        }
        catch (AccountBridgeHostException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Account operation failed.", exception.Retryable)),
                Array.Empty<BridgeEnvelope>());
        }
        catch (BridgeProtocolException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Bridge request was rejected.", false)),
                Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException)
        {
            return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>());
        }
        catch (FenlariaRefreshTemporarilyUnavailableException)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new("account.credential_temporarily_unavailable", "Session is temporarily unavailable.", true)),
                Array.Empty<BridgeEnvelope>());
        }
        catch (Exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new("bridge.host_error", "Account operation failed.", false)), Array.Empty<BridgeEnvelope>());
        }
    }

    /// <summary>
    /// Because this route bypasses DispatchCoreAsync, it checks only wire shape, protocol version,
    /// schema version 1 and generation before calling the host. Protocol failures keep their code.
    /// Any other failure, including one from the host, becomes retryable bridge.disconnected.
    /// </summary>
    private async Task<AccountBridgeDispatchResult> DispatchLoginCancellationAsync(BridgeEnvelope request)
    {
        try
        {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            RequireSchemaVersion(request.Payload);
            if (request.SessionGeneration != _host.Generation)
                throw new BridgeStaleGenerationException(request.SessionGeneration, _host.Generation);
            return new(await CancelLoginAsync(request), Array.Empty<BridgeEnvelope>());
        }
        catch (BridgeProtocolException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Bridge request was rejected.", false)),
                Array.Empty<BridgeEnvelope>());
        }
        catch (Exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request,
                new("bridge.disconnected", "Account host is unavailable.", true)), Array.Empty<BridgeEnvelope>());
        }
    }

    /// <summary>
    /// Validation and routing shared by every path except login cancellation. Checks run in a fixed
    /// order: wire shape, protocol version, message type, schema version, display option,
    /// generation, then account context. The first failure throws, and the caller maps it to an
    /// error response.
    /// </summary>
    private async Task<BridgeEnvelope> DispatchCoreAsync(BridgeEnvelope request,
        CancellationToken cancellationToken)
    {
        BridgeEnvelopeValidator.ValidateWireShape(request);
        BridgeEnvelopeValidator.RequireCurrentVersion(request);
        // Only request envelopes are dispatched. Events or responses sent here are rejected as
        // invalid.
        if (request.MessageType != "request")
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Account dispatcher only accepts requests.");
        }
        // The two runtime fleet names require schema version 2 and everything else requires 1.
        // Example: officialFleet.getRuntimeMembers with schemaVersion 1 is rejected.
        RequireSchemaVersion(request.Payload,
            request.Name is "officialFleet.getRuntimeMembers"
                or "officialFleet.waitRuntimeActivity" ? 2 : 1);
        // The restore display option is checked before the generation, so a malformed option is
        // reported even when the request is also stale.
        if (request.Name == "account.getCurrent") ValidateRestoreDisplayOption(request);
        // A request made under an earlier account generation is rejected before any host call.
        if (request.SessionGeneration != _host.Generation)
        {
            throw new BridgeStaleGenerationException(request.SessionGeneration, _host.Generation);
        }
        // The validator applies the per-name account context rule before routing.
        BridgeEnvelopeValidator.RequireAccountContext(request.Name, request.AccountContext);
        // Each case forwards the payload to one host method. Names that break out of the switch or
        // match no case reach the final throw as unsupported.
        switch (request.Name)
        {
            case "account.gameIdentity.requestCode":
            case "account.gameIdentity.verify":
            case "account.gameIdentity.openRsiProfile":
                // Only the FENLARIA host supports these. Other hosts report capability_unavailable.
                if (_host is not FenlariaAccountBridgeHost fenlaria)
                    throw new AccountBridgeHostException("bridge.capability_unavailable");
                // The host receives the context checked against the active account, the request
                // generation, the request name and the raw payload.
                return BridgeEnvelope.Response(request, await fenlaria.GameIdentityAsync(
                    RequireCurrentContext(request), request.SessionGeneration, request.Name, request.Payload,
                    cancellationToken));
            case "account.redeemLegacyEntitlements":
                // This call passes the claimed context straight through without
                // RequireCurrentContext matching it to the host's active account.
                return BridgeEnvelope.Response(request,
                    await _host.RedeemLegacyEntitlementsAsync(request.AccountContext, request.Payload, cancellationToken));
            case "account.loginLegacy":
                // Legacy sign-in happens without an account context. One that arrives with a
                // context is rejected as a malformed envelope.
                if (request.AccountContext is not null)
                {
                    throw new BridgeProtocolException("bridge.invalid_envelope",
                        "Legacy login must not carry an FENLARIA context.");
                }
                return BridgeEnvelope.Response(request,
                    await _host.LoginLegacyAsync(request.Payload, request.SessionGeneration, cancellationToken));
            case "account.sendPasswordResetCode":
            case "account.confirmPasswordReset":
                // Password recovery likewise runs without a signed-in context. The request name is
                // passed so one host method serves both steps.
                if (request.AccountContext is not null)
                    throw new BridgeProtocolException("bridge.invalid_envelope",
                        "Password recovery must not carry an account context.");
                return BridgeEnvelope.Response(request,
                    await _host.RecoverPasswordAsync(request.Name, request.Payload, cancellationToken));
            case "personalProfile.migrationPreview":
            case "personalProfile.migrationConfirm":
            case "personalProfile.migrationStatus":
                return await DispatchMigrationAsync(request, cancellationToken);
            case "account.getCurrent":
            {
                // The full host read, used whenever the projection shortcut in DispatchAsync was
                // not taken or returned nothing.
                var projection = await _host.GetCurrentAsync(cancellationToken);
                return ToSessionResponse(request, projection);
            }
            case "account.achievementIdeaSubmit":
                return BridgeEnvelope.Response(request,
                    await _host.SubmitAchievementIdeaAsync(RequireCurrentContext(request), request.Payload,
                        cancellationToken));
            case "account.supportRead":
            case "account.supportClaim":
                // The last flag is true only for supportClaim, so one host method serves both the
                // read and the claim.
                return BridgeEnvelope.Response(request, await _host.DailySupportAsync(
                    RequireCurrentContext(request), request.Payload,
                    request.Name == "account.supportClaim", cancellationToken));
            case "account.updateAvatar":
                return await UpdateAvatarAsync(request, cancellationToken);
            case "account.updateCallSign":
                return await UpdateCallSignAsync(request, cancellationToken);
            case "account.refreshRsiData":
                return BridgeEnvelope.Response(request,
                    await _host.RefreshRsiDataAsync(RequireCurrentContext(request), request.Payload,
                        cancellationToken));
            case "account.readAvatar":
                return BridgeEnvelope.Response(request,
                    await _host.ReadAvatarAsync(RequireCurrentContext(request), cancellationToken));
            case "account.login":
            {
                // The session response carries the context returned by the host along with the
                // sign-in state.
                var projection = await _host.LoginAsync(cancellationToken);
                return ToSessionResponse(request, projection);
            }
            case "account.cancelLogin":
                return await CancelLoginAsync(request);
            case "account.logout":
                return await LogoutAsync(request, cancellationToken);
            case "profile.getSelf":
            {
                var projection = await _host.GetProfileAsync(RequireCurrentContext(request), cancellationToken);
                return ToProfileResponse(request, projection);
            }
            case "profile.getTimeZoneDirectory":
            case "profile.getDisplayData":
            case "profile.readDisplayCache":
                // Without a staged profile reader these names break out of the switch and are
                // reported as unsupported.
                if (_host is IAccountBridgeStagedProfileReader staged)
                    return await DispatchStagedProfileAsync(request, staged, cancellationToken);
                break;
            case "personalProfile.getSelf":
            {
                // Read for the signed-in user. The response marks the profile as editable.
                var profile = await _host.GetPersonalProfileAsync(
                    RequireCurrentContext(request), cancellationToken);
                return ToPersonalProfileResponse(request, profile);
            }
            case "personalProfile.readAccountFacts":
                return BridgeEnvelope.Response(request, await _host.ReadAccountFactsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "personalProfile.readVisibility":
            case "personalProfile.saveVisibility":
                // The flag is true only for saveVisibility; the read and save share one host call.
                return BridgeEnvelope.Response(request, await _host.ProfileVisibilityAsync(
                    RequireCurrentContext(request), request.Payload,
                    request.Name == "personalProfile.saveVisibility", cancellationToken));
            case "personalProfile.readBackground":
            case "personalProfile.saveBackground":
                // The flag is true only for saveBackground.
                return BridgeEnvelope.Response(request, await _host.ProfileBackgroundAsync(
                    RequireCurrentContext(request), request.Payload,
                    request.Name == "personalProfile.saveBackground", cancellationToken));
            case "communities.memberPersonalProfile":
                // The host call is wrapped in a delegate so ToVisitorProfileResponseAsync can
                // catch a restricted-profile exception from it. A context mismatch still
                // propagates as a protocol error.
                return await ToVisitorProfileResponseAsync(request, () => _host.ReadMemberPersonalProfileAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "users.profile":
                return await ToVisitorProfileResponseAsync(request, () => _host.ReadUserProfileAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "users.social":
            {
                var projection = await _host.ReadUserSocialAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken);
                return BridgeEnvelope.Response(request, projection);
            }
            case "personalProfile.updateSelf":
            {
                // The payload is parsed and validated before the host is called, so a malformed
                // update never reaches it.
                var profile = await _host.UpdatePersonalProfileAsync(RequireCurrentContext(request),
                    ParsePersonalProfileUpdate(request.Payload), cancellationToken);
                return ToPersonalProfileResponse(request, profile);
            }
            case "personalProfile.updatePresentation":
            {
                var profile = await _host.UpdatePagePresentationAsync(RequireCurrentContext(request),
                    PageEditBridgeContract.Read(request.Payload), cancellationToken);
                return ToPersonalProfileResponse(request, profile);
            }
            case "officialFleet.getCurrent":
            {
                var projection = await _host.GetOfficialFleetAsync(
                    RequireCurrentContext(request), cancellationToken);
                return ToOfficialFleetResponse(request, projection);
            }
            case "officialFleet.getIdentity":
            {
                var projection = await _host.GetOfficialFleetIdentityAsync(
                    RequireCurrentContext(request), cancellationToken);
                return ToOfficialFleetResponse(request, projection);
            }
            case "officialFleet.getPublicProfile":
                // Reached on the gated path only when the host lacks the reader interface; in that
                // case the break below reports the name as unsupported.
                if (_host is IAccountBridgeOfficialFleetProfileReader publicProfileReader)
                    return ToOfficialFleetPublicProfileResponse(request, await publicProfileReader
                        .GetOfficialFleetPublicProfileAsync(RequireCurrentContext(request), request.Payload,
                            cancellationToken));
                break;
            case "officialFleet.communication":
                return BridgeEnvelope.Response(request,
                    await _host.OfficialFleetCommunicationAsync(
                        RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.updateRolePermissions":
            case "officialFleet.readGovernanceOutcome":
            case "officialFleet.writeRankPolicy":
            case "officialFleet.readMemberRoles":
            case "officialFleet.readRankPolicy":
            case "officialFleet.assignRole":
            case "officialFleet.revokeRole":
            case "officialFleet.readGovernanceAudit":
                // The operation name is the request name with its prefix cut off. Example:
                // officialFleet.assignRole passes assignRole, since "officialFleet." is 14
                // characters.
                return BridgeEnvelope.Response(request, await _host
                    .OfficialFleetGovernanceManagementAsync(RequireCurrentContext(request), request.Payload,
                        request.Name["officialFleet.".Length..], cancellationToken));
            case "officialFleet.readRoleTemplates":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetRoleTemplatesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.manageRoleTemplates":
                return BridgeEnvelope.Response(request, await _host.ManageOfficialFleetRoleTemplatesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.readRoleTemplateOutcome":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetRoleTemplateOutcomeAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.readGovernanceContext":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetGovernanceContextAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.governance.activate":
                return BridgeEnvelope.Response(request, await _host.ActivateOfficialFleetGovernanceAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.governance.revokeActivation":
                return BridgeEnvelope.Response(request, await _host.RevokeOfficialFleetGovernanceActivationAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.readAnnouncementEditor":
                return BridgeEnvelope.Response(request, await _host
                    .ReadOfficialFleetAnnouncementEditorAsync(RequireCurrentContext(request),
                        request.Payload, cancellationToken));
            case "officialFleet.manageAnnouncements":
                return BridgeEnvelope.Response(request, await _host
                    .ManageOfficialFleetAnnouncementsAsync(RequireCurrentContext(request),
                        request.Payload, cancellationToken));
            case "officialFleet.readAnnouncementOutcome":
                return BridgeEnvelope.Response(request, await _host
                    .ReadOfficialFleetAnnouncementOutcomeAsync(RequireCurrentContext(request),
                        request.Payload, cancellationToken));
            case "officialFleet.rally":
                return BridgeEnvelope.Response(request, await _host.OfficialFleetRallyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.wait":
                // This case and the other wait cases are normally reached through
                // DispatchActivityWaitAsync, which supplies the linked cancellation token.
                return BridgeEnvelope.Response(request, await _host.WaitOfficialFleetActivityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.shipImage":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetShipImageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.reportShipImage":
                return BridgeEnvelope.Response(request, await _host.ReportOfficialFleetShipImageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.shipImageReportStatus":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetShipImageReportStatusAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.ships":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetShipsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.hangarSharing":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetHangarSharingAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.hangarSharingPage":
                return BridgeEnvelope.Response(request, await _host.ReadOfficialFleetHangarSharingPageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.saveHangarSharing":
                return BridgeEnvelope.Response(request, await _host.SaveOfficialFleetHangarSharingAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "officialFleet.waitRuntimeActivity":
                return BridgeEnvelope.Response(request,
                    await _host.WaitOfficialFleetRuntimeActivityAsync(RequireCurrentContext(request),
                        request.Payload, cancellationToken));
            case "officialFleet.getRuntimeMembers":
                return BridgeEnvelope.Response(request,
                    await _host.GetOfficialFleetRuntimeMembersAsync(RequireCurrentContext(request),
                        request.Payload, cancellationToken));
            case "officialFleet.getMembers":
                return BridgeEnvelope.Response(request,
                    await _host.GetOfficialFleetMembersAsync(RequireCurrentContext(request), request.Payload,
                        cancellationToken));
            case "partyRooms.getDirectory":
                return BridgeEnvelope.Response(request, await _host.GetPartyRoomsAsync(
                    RequireCurrentContext(request), cancellationToken));
            case "friends.execute":
                return BridgeEnvelope.Response(request, await _host.ExecuteFriendAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "directMessages.read":
                return BridgeEnvelope.Response(request, await _host.ReadDirectMessagesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "social.wait":
                return BridgeEnvelope.Response(request, await _host.WaitSocialActivityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.wait":
                return BridgeEnvelope.Response(request, await _host.WaitCommunityActivityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "directMessages.privacyRead":
                return BridgeEnvelope.Response(request, await _host.ReadDirectMessagePrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "directMessages.privacyWrite":
                return BridgeEnvelope.Response(request, await _host.SaveDirectMessagePrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "friendRequests.privacyRead":
                return BridgeEnvelope.Response(request, await _host.ReadFriendRequestPrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "friendRequests.privacyWrite":
                return BridgeEnvelope.Response(request, await _host.SaveFriendRequestPrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "recentlyPlayed.privacyRead":
                return BridgeEnvelope.Response(request, await _host.ReadRecentlyPlayedPrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "recentlyPlayed.privacyWrite":
                return BridgeEnvelope.Response(request, await _host.SaveRecentlyPlayedPrivacyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "directMessages.markRead":
                return BridgeEnvelope.Response(request, await _host.MarkDirectMessagesReadAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "directMessages.send":
                return BridgeEnvelope.Response(request, await _host.SendDirectMessageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "friends.read":
                return BridgeEnvelope.Response(request, await _host.ReadFriendsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "accountSafety.read":
                return BridgeEnvelope.Response(request, await _host.ReadAccountSafetyAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "notificationInbox.read":
                return BridgeEnvelope.Response(request, await _host.ReadNotificationInboxAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "notificationInbox.markRead":
                return BridgeEnvelope.Response(request, await _host.MarkNotificationInboxReadAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "accountSafety.appeal":
                return BridgeEnvelope.Response(request, await _host.SubmitAccountAppealAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.read":
                return BridgeEnvelope.Response(request, await _host.ReadCommunitiesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.execute":
                return BridgeEnvelope.Response(request, await _host.ExecuteCommunityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.creationOptions":
                return BridgeEnvelope.Response(request, await _host.GetCommunityCreationOptionsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.create":
                return BridgeEnvelope.Response(request, await _host.CreateCommunityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.workspace":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityWorkspaceAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.logs":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityLogsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.deleteLog":
                return BridgeEnvelope.Response(request, await _host.DeleteCommunityLogAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.disbandPreview":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityDisbandAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.chat":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityChatAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.announcements":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityAnnouncementsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.ships":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityShipsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.hangarSharing":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityHangarSharingAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.saveHangarSharing":
                return BridgeEnvelope.Response(request, await _host.SaveCommunityHangarSharingAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.shipImage":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityShipImageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.reportShipImage":
                return BridgeEnvelope.Response(request, await _host.ReportCommunityShipImageAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.announcementDetail":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityAnnouncementDetailAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.manageAnnouncements":
                return BridgeEnvelope.Response(request, await _host.ManageCommunityAnnouncementsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.chatDetail":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityChatDetailAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.markChatRead":
                return BridgeEnvelope.Response(request, await _host.MarkCommunityChatReadAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.sendChat":
                return BridgeEnvelope.Response(request, await _host.SendCommunityChatAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.disband":
                return BridgeEnvelope.Response(request, await _host.DisbandCommunityAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.media":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityMediaAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.profile":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityProfileAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.admissions":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityAdmissionsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.manageAdmissions":
                return BridgeEnvelope.Response(request, await _host.ManageCommunityAdmissionsAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.saveProfile":
                return BridgeEnvelope.Response(request, await _host.SaveCommunityProfileAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.roles":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityRolesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.memberRole":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityMemberRoleAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.saveMemberRole":
                return BridgeEnvelope.Response(request, await _host.SaveCommunityMemberRoleAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.memberRemoval":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityMemberRemovalAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.removeMember":
                return BridgeEnvelope.Response(request, await _host.RemoveCommunityMemberAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.ownershipTransfer":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityOwnershipTransferAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.transferOwnership":
                return BridgeEnvelope.Response(request, await _host.TransferCommunityOwnershipAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.ownershipExit":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityOwnershipExitAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.leaveWithSuccessor":
                return BridgeEnvelope.Response(request, await _host.LeaveCommunityWithSuccessorAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.saveRoles":
                return BridgeEnvelope.Response(request, await _host.SaveCommunityRolesAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.previewInvite":
                return BridgeEnvelope.Response(request, await _host.PreviewCommunityInviteAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.acceptInvite":
                return BridgeEnvelope.Response(request, await _host.AcceptCommunityInviteAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.sendInvite":
                return BridgeEnvelope.Response(request, await _host.SendCommunityInviteAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.resumeInvite":
                return BridgeEnvelope.Response(request, await _host.ResumeCommunityInviteAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "communities.invitationOutbox":
                return BridgeEnvelope.Response(request, await _host.ReadCommunityInvitationOutboxAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "partyRooms.execute":
                return BridgeEnvelope.Response(request, await _host.ExecutePartyRoomAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "account.getCompatibilityState":
            {
                var projection = await _host.GetCompatibilityStateAsync(
                    RequireCurrentContext(request), cancellationToken);
                return ToCompatibilityResponse(request, projection);
            }
            case "account.linkLegacyAccount":
            {
                // A missing or null credential is passed to the host as null. A malformed one is
                // rejected before the host is called.
                var legacy = ParseLegacyCredential(request.Payload);
                var projection = await _host.LinkLegacyAccountAsync(
                    RequireCurrentContext(request), legacy, cancellationToken);
                return ToCompatibilityResponse(request, projection);
            }
            case "account.migration.status":
                return BridgeEnvelope.Response(request,
                    await _host.ReadLegacyMigrationAsync(RequireCurrentContext(request), request.Payload,
                        cancellationToken));
            case "account.migration.retry":
                return BridgeEnvelope.Response(request, await _host.RetryLegacyMigrationAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "account.migration.acknowledge":
                return BridgeEnvelope.Response(request, await _host.AcknowledgeLegacyMigrationAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "account.createCompatibilityIdentity":
                return await CreateCompatibilityIdentityAsync(request, cancellationToken);
            case "profile.patchPreferences":
            {
                // The patch is parsed fully before the host is called. Unknown or mistyped fields
                // are rejected without any change being made.
                var patch = ParsePatch(request.Payload);
                var projection = await _host.PatchPreferencesAsync(
                    RequireCurrentContext(request), patch, cancellationToken);
                // The patch response carries locales but an empty time zone list, and
                // includesDirectory is false.
                return ToProfileResponse(request, projection, includesDirectory: false);
            }
            case "profile.clearLocalCache":
            {
                var changed = await _host.ClearProfileCacheAsync(RequireCurrentContext(request), cancellationToken);
                // changed comes straight from the host.
                return BridgeEnvelope.Response(request, new { schemaVersion = 1, changed });
            }
            case "gameIdentity.getPolicy":
            {
                var identity = await _host.GetGameIdentityPolicyAsync(
                    RequireCurrentContext(request), cancellationToken);
                return ToIdentityResponse(request, identity);
            }
            case "gameIdentity.prepareHandleChange":
                return await PrepareHandleChangeAsync(request, cancellationToken);
            case "gameIdentity.confirmHandleChange":
                return BridgeEnvelope.Response(request, await _host.ConfirmHandleChangeAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
            case "gameIdentity.cancelHandleChange":
                return BridgeEnvelope.Response(request, await _host.CancelHandleChangeAsync(
                    RequireCurrentContext(request), request.Payload, cancellationToken));
        }
        // Reached by unknown names and by the staged or public profile names whose host interface
        // is missing.
        throw new BridgeProtocolException("bridge.invalid_envelope", "Unsupported account request.");
    }

    /// <summary>
    /// The payload must be exactly {"schemaVersion": …}. Example: {"schemaVersion":1,"x":2} is
    /// rejected because it has two properties.
    /// </summary>
    private async Task<BridgeEnvelope> PrepareHandleChangeAsync(BridgeEnvelope request,
        CancellationToken token)
    {
        var properties = request.Payload.EnumerateObject();
        if (properties.Count() != 1 || properties.Single().Name != "schemaVersion")
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Unsupported identity handling fields.");
        }
        return BridgeEnvelope.Response(request, await _host.PrepareHandleChangeAsync(
            RequireCurrentContext(request), token));
    }

    /// <summary>
    /// The host call takes no token and no context. The response always reports accepted once the
    /// host call completes.
    /// </summary>
    private async Task<BridgeEnvelope> CancelLoginAsync(BridgeEnvelope request)
    {
        await _host.CancelLoginAsync();
        return BridgeEnvelope.Response(request, new { schemaVersion = 1, accepted = true }, null, false);
    }

    /// <summary>
    /// The context must match the active account before the host signs out. The response reports
    /// signedOut whenever the host call completes.
    /// </summary>
    private async Task<BridgeEnvelope> LogoutAsync(BridgeEnvelope request,
        CancellationToken cancellationToken)
    {
        await _host.LogoutAsync(RequireCurrentContext(request), cancellationToken);
        return BridgeEnvelope.Response(request, new { schemaVersion = 1, state = "signedOut" }, null, false);
    }

    /// <summary>
    /// Only schemaVersion may appear in the payload. The host builds the identity for the matched
    /// context.
    /// </summary>
    private async Task<BridgeEnvelope> CreateCompatibilityIdentityAsync(BridgeEnvelope request,
        CancellationToken cancellationToken)
    {
        RejectUnknownProperties(request.Payload, "schemaVersion");
        var projection = await _host.CreateCompatibilityIdentityAsync(
            RequireCurrentContext(request), cancellationToken);
        return ToCompatibilityResponse(request, projection);
    }

    /// <summary>
    /// The invalidation is published only after the host call succeeds, using the host's generation
    /// at that moment. Because this runs inside a collecting dispatch, the event is queued and
    /// travels in the dispatch result.
    /// </summary>
    private async Task<BridgeEnvelope> UpdateAvatarAsync(BridgeEnvelope request, CancellationToken token)
    {
        var result = await _host.UpdateAvatarAsync(RequireCurrentContext(request), request.Payload, token);
        PublishDomainInvalidation("account.avatarChanged", _host.Generation);
        return BridgeEnvelope.Response(request, result);
    }

    /// <summary>
    /// Works the same way as UpdateAvatarAsync, but publishes account.presentationChanged.
    /// </summary>
    private async Task<BridgeEnvelope> UpdateCallSignAsync(BridgeEnvelope request, CancellationToken token)
    {
        var result = await _host.UpdateCallSignAsync(RequireCurrentContext(request), request.Payload, token);
        PublishDomainInvalidation("account.presentationChanged", _host.Generation);
        return BridgeEnvelope.Response(request, result);
    }

    /// <summary>
    /// Builds the session payload from the projection. The projection's context is attached to the
    /// envelope alongside it.
    /// </summary>
    private static BridgeEnvelope ToSessionResponse(BridgeEnvelope request, AccountBridgeSessionProjection projection) =>
        BridgeEnvelope.Response(request, new
        {
            schemaVersion = 1,
            state = projection.State,
            displayName = projection.DisplayName,
            avatarUrl = projection.AvatarUrl,
            avatarImageData = projection.AvatarImageData,
            maskedAccount = projection.MaskedAccount,
        }, projection.Context, false);

    /// <summary>
    /// allowPreferenceWrite false removes profile.patchPreferences from the advertised actions.
    /// includesDirectory false empties timeZones but keeps locales. Example: actions
    /// ["profile.patchPreferences","profile.clearLocalCache"] with allowPreferenceWrite false
    /// become ["profile.clearLocalCache"].
    /// </summary>
    private BridgeEnvelope ToProfileResponse(BridgeEnvelope request,
        AccountBridgeProfileProjection projection,
        bool allowPreferenceWrite = true,
        bool includesDirectory = true) => BridgeEnvelope.Response(request,
        new
        {
            schemaVersion = 1,
            profile = projection.Profile,
            source = projection.Source,
            cachedAtUtc = projection.CachedAtUtc,
            observedAtUtc = projection.ObservedAtUtc,
            directory = new
            {
                locales = projection.Locales,
                timeZones = includesDirectory ? projection.TimeZones : Array.Empty<AccountBridgeTimeZone>(),
                includesDirectory,
                actions = _profileActions.Where(action => allowPreferenceWrite ||
                    !string.Equals(action, "profile.patchPreferences", StringComparison.Ordinal)).ToArray(),
            },
        });

    /// <summary>
    /// A restricted profile is answered with a normal response carrying the restriction header, not
    /// with an error. Other exceptions propagate to the caller's error mapping.
    /// </summary>
    private static async Task<BridgeEnvelope> ToVisitorProfileResponseAsync(
        BridgeEnvelope request, Func<Task<VisitorPersonalProfileResult>> read)
    {
        try
        {
            var result = await read();
            return ToPersonalProfileResponse(request, result.Profile, editable: false,
                result.AccountFacts, result.TradeWindow);
        }
        catch (PersonalProfileRestrictedException exception)
        {
            return BridgeEnvelope.Response(request, exception.Header.ToBridge());
        }
    }

    /// <summary>
    /// Builds the personal profile payload for both the owner view (editable) and the visitor view.
    /// It uses dictionaries because some keys appear only in the visitor view.
    /// </summary>
    internal static BridgeEnvelope ToPersonalProfileResponse(BridgeEnvelope request,
        PersonalProfileDocumentContract profile, bool editable = true,
        PersonalProfilePublicFacts? accountFacts = null,
        PersonalProfileTradeWindow? tradeWindow = null)
    {
        // For visitors the content copy has AchievementShowcase set to null; the with expression
        // leaves the source record untouched. Hangar ships are passed through
        // HangarShipNames.PresentProfile, and a null hangar stays null.
        var profilePayload = new Dictionary<string, object?>
        {
            ["isPublic"] = profile.IsPublic,
            ["visibility"] = profile.Visibility,
            ["revision"] = profile.Revision,
            ["avatarStyle"] = profile.AvatarStyle,
            ["wallpaperId"] = profile.WallpaperId,
            ["presentation"] = profile.Presentation is { } presentation
                ? new Dictionary<string, object?>
                {
                    ["schemaVersion"] = presentation.SchemaVersion,
                    ["origins"] = presentation.Origins,
                    ["sourceVersion"] = presentation.SourceVersion,
                }
                : null,
            ["identity"] = new
            {
                callsign = profile.Identity.Callsign,
                gameId = profile.Identity.GameId,
                avatarAssetId = profile.Identity.AvatarAssetId,
            },
            ["content"] = editable
                ? profile.Content
                : profile.Content with { AchievementShowcase = null },
            ["fleetAffiliation"] = profile.FleetAffiliation,
            ["fleetAffiliationStatus"] = profile.FleetAffiliationStatus,
            ["hangar"] = profile.Hangar is null ? null
                : new { ships = profile.Hangar.Ships
                    .Select(Hangar.HangarShipNames.PresentProfile).ToArray() },
            ["gameplayStatistics"] = profile.GameplayStatistics,
            ["isGameplayStatisticsPublic"] = profile.IsGameplayStatisticsPublic,
        };
        // The keys below appear only in the visitor view, and each is added only when a value is
        // present.
        if (!editable)
        {
            if (profile.PublicAchievements is not null)
            {
                profilePayload["publicAchievements"] = profile.PublicAchievements;
            }
            // Negative counts are omitted. Example: an AchievementCount of -1 adds no key, while 0
            // adds achievementCount 0.
            if (profile.AchievementCount is { } count && count >= 0)
            {
                profilePayload["achievementCount"] = count;
            }
            if (tradeWindow is not null)
            {
                // Unlike in the main dictionary, where absent values are written as null, a
                // missing trade window leaves the key out entirely.
                profilePayload["tradeWindow"] = tradeWindow.ToPayload();
            }
        }
        // Top-level payload. editable tells the receiver which view it got.
        var payload = new Dictionary<string, object?>
        {
            ["schemaVersion"] = 1,
            ["editable"] = editable,
            ["profile"] = profilePayload,
        };
        // Account facts are attached only for visitors, never to the owner view.
        if (!editable && accountFacts is not null)
        {
            payload["accountFacts"] = accountFacts.ToPayload();
        }
        return BridgeEnvelope.Response(request, payload);
    }

    /// <summary>
    /// A null fleet is sent as null; the state, freshness and version fields are sent either way.
    /// </summary>
    private static BridgeEnvelope ToOfficialFleetResponse(BridgeEnvelope request,
        AccountBridgeOfficialFleetProjection projection) => BridgeEnvelope.Response(request,
        new
        {
            schemaVersion = 1,
            state = projection.State,
            fleet = projection.Fleet is null ? null : new
            {
                sourceRef = projection.Fleet.SourceRef,
                sid = projection.Fleet.Sid,
                name = projection.Fleet.Name,
                logoUrl = projection.Fleet.LogoUrl,
                officialRankName = projection.Fleet.OfficialRankName,
                officialRankValue = projection.Fleet.OfficialRankValue,
                profile = projection.Fleet.Profile,
            },
            freshness = projection.Freshness,
            resourceVersion = projection.ResourceVersion,
            observedAtUtc = projection.ObservedAtUtc,
            profileRead = projection.ProfileRead,
        });

    /// <summary>
    /// Flattens the fleet public profile into a schema version 1 payload.
    /// </summary>
    private static BridgeEnvelope ToOfficialFleetPublicProfileResponse(BridgeEnvelope request,
        AccountBridgeOfficialFleetPublicProfile value) => BridgeEnvelope.Response(request, new
    {
        schemaVersion = 1,
        sourceRef = value.SourceRef,
        sid = value.Sid,
        profile = value.Profile,
        profileRead = value.ProfileRead,
    });

    /// <summary>
    /// Copies the identity policy fields into a schema version 1 payload.
    /// </summary>
    private static BridgeEnvelope ToIdentityResponse(BridgeEnvelope request,
        AccountBridgeIdentityProjection projection) => BridgeEnvelope.Response(request,
        new
        {
            schemaVersion = 1,
            state = projection.State,
            authoritativeHandle = projection.AuthoritativeHandle,
            sensitiveWritesAllowed = projection.SensitiveWritesAllowed,
            detectedHandle = projection.DetectedHandle,
            fenlariaBindingState = projection.FenlariaBindingState,
        });

    /// <summary>
    /// Builds the response shared by compatibility state, legacy linking and identity creation.
    /// </summary>
    private static BridgeEnvelope ToCompatibilityResponse(BridgeEnvelope request,
        AccountBridgeCompatibilityProjection projection) => BridgeEnvelope.Response(request,
        new
        {
            schemaVersion = 1,
            identityState = projection.IdentityState,
            relayState = projection.RelayState,
            storedLegacyCredentialAvailable = projection.StoredLegacyCredentialAvailable,
            legacyFeaturesAvailable = projection.LegacyFeaturesAvailable,
            availableActions = projection.AvailableActions,
        });

    /// <summary>
    /// Matches the claimed context against the host's active account. Environment and authority are
    /// compared ignoring case, and subject ordinally. Example: claims differing only in authority
    /// letter case pass, while a subject differing only in case fails.
    /// </summary>
    private BridgeAccountContext RequireCurrentContext(BridgeEnvelope request)
    {
        var claimed = request.AccountContext;
        var current = _host.CurrentContext;
        if (claimed is null || !claimed.IsComplete || current is null ||
            !claimed.Environment.Equals(current.Environment, StringComparison.OrdinalIgnoreCase) ||
            !claimed.Authority.Equals(current.Authority, StringComparison.OrdinalIgnoreCase) ||
            !claimed.Subject.Equals(current.Subject, StringComparison.Ordinal))
        {
            throw new BridgeProtocolException("bridge.account_context_required",
                "Account context does not match the active account.");
        }
        // Returns the host's context, not the claimed one, so host calls always receive the active
        // account's values.
        return current;
    }

    /// <summary>
    /// Requires an object payload whose schemaVersion is a JSON number that fits Int32 and equals
    /// the expected value. Example: "schemaVersion":"1" fails because it is a string.
    /// </summary>
    private static void RequireSchemaVersion(JsonElement payload, int expected = 1)
    {
        if (payload.ValueKind is not JsonValueKind.Object ||
            !payload.TryGetProperty("schemaVersion", out var version) ||
            version.ValueKind is not JsonValueKind.Number ||
            !version.TryGetInt32(out var value) || value != expected)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Account payload schema is unsupported.");
        }
    }

    /// <summary>
    /// Reads a preferences patch in which locale and timeZone may each be absent, a string or null,
    /// and no other field is allowed.
    /// </summary>
    private static AccountBridgePreferencePatch ParsePatch(JsonElement payload)
    {
        if (!payload.TryGetProperty("patch", out var patch) ||
            patch.ValueKind is not JsonValueKind.Object)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Profile patch body is required.");
        }

        var value = new AccountBridgePreferencePatch(
            ReadPatchField(patch, "locale"),
            ReadPatchField(patch, "timeZone"));
        // An empty patch value is rejected before unknown fields are examined. A patch holding
        // only unknown fields therefore gets the "supported field" message.
        if (value.IsEmpty)
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Profile patch must contain a supported field.");
        // Field names are matched case-sensitively. Example: "Locale" is rejected.
        foreach (var property in patch.EnumerateObject())
        if (property.Name is not "locale" and not "timeZone")
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Profile patch contains an unsupported field.");
        return value;
    }

    /// <summary>
    /// Validates a full profile update before it is built. Required fields: expectedRevision,
    /// visibility, callSign, avatarStyle, wallpaperId, introduction and modules. Any unknown field
    /// at either level is rejected.
    /// </summary>
    private static PersonalProfilePresentationUpdateContract ParsePersonalProfileUpdate(
        JsonElement payload)
    {
        RejectUnknownProperties(payload, "schemaVersion", "patch");
        if (!payload.TryGetProperty("patch", out var patch) || patch.ValueKind is not JsonValueKind.Object)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Personal profile patch body is required.");
        }
        RejectUnknownProperties(patch, "expectedRevision", "visibility", "callSign",
            "avatarStyle", "wallpaperId", "introduction", "modules");
        // expectedRevision must be a JSON number that fits Int64 and is zero or greater.
        if (!patch.TryGetProperty("expectedRevision", out var revision) ||
            revision.ValueKind is not JsonValueKind.Number ||
            !revision.TryGetInt64(out var expectedRevision) || expectedRevision < 0)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "expectedRevision must be a non-negative integer.");
        }
        // Trimmed, at most 32 characters, and one of the four listed values.
        var visibility = ReadRequiredBoundedString(patch, "visibility", 32);
        if (visibility is not ("public" or "friendsAndMainFleet" or "friendsOnly" or "private"))
        {
            throw new BridgeProtocolException("bridge.invalid_envelope", "visibility is unsupported.");
        }
        // avatarStyle must be an integer from 0 to 3. Example: 4 or -1 is rejected.
        if (!patch.TryGetProperty("avatarStyle", out var style) ||
            style.ValueKind is not JsonValueKind.Number || !style.TryGetInt32(out var avatarStyle) ||
            avatarStyle is < 0 or > 3)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "avatarStyle must be between 0 and 3.");
        }
        // modules must be an array of at most three entries. An empty array is accepted.
        if (!patch.TryGetProperty("modules", out var modulesValue) ||
            modulesValue.ValueKind is not JsonValueKind.Array || modulesValue.GetArrayLength() > 3)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "modules must be a bounded array.");
        }
        var modules = new List<PersonalProfileModuleContract>();
        foreach (var item in modulesValue.EnumerateArray())
        {
            if (item.ValueKind is not JsonValueKind.Object)
            {
                throw new BridgeProtocolException("bridge.invalid_envelope",
                    "modules must contain objects.");
            }
            // Each module allows only id, span, isVisible and position, and the last three are
            // required.
            RejectUnknownProperties(item, "id", "span", "isVisible", "position");
            if (!item.TryGetProperty("span", out var span) || !span.TryGetInt32(out var moduleSpan) ||
                !item.TryGetProperty("position", out var modulePosition) ||
                !modulePosition.TryGetInt32(out var position) || !item.TryGetProperty("isVisible", out var visible) ||
                visible.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new BridgeProtocolException("bridge.invalid_envelope", "module layout is invalid.");
            }
            // The order argument is the module's index in the array (0, 1, 2). It is separate from
            // the position read from the payload.
            modules.Add(new(ReadRequiredBoundedString(item, "id", 64), moduleSpan,
                visible.GetBoolean(), modules.Count, position, null));
        }
        // callSign (up to 32) and wallpaperId (up to 80) must be non-empty after trimming.
        // introduction (up to 500) may be empty but must be present as a string.
        return new(expectedRevision, visibility,
            ReadRequiredBoundedString(patch, "callSign", 32), avatarStyle,
            ReadRequiredBoundedString(patch, "wallpaperId", 80),
            ReadBoundedString(patch, "introduction", 500), modules.ToArray());
    }

    /// <summary>
    /// Returns null when credential is absent or JSON null. Otherwise it requires an object with
    /// exactly the allowed fields.
    /// </summary>
    private static AccountBridgeLegacyCredential? ParseLegacyCredential(JsonElement payload)
    {
        RejectUnknownProperties(payload, "schemaVersion", "credential");
        if (!payload.TryGetProperty("credential", out var value) ||
            value.ValueKind is JsonValueKind.Null) return null;
        if (value.ValueKind is not JsonValueKind.Object)
            throw new BridgeProtocolException("bridge.invalid_envelope",
                "Legacy credential must be an object or null.");
        RejectUnknownProperties(value, "accountName", "password");
        // The account name is trimmed and limited to 320 characters.
        var account = ReadRequiredBoundedString(value, "accountName", 320);
        // The password is kept untrimmed, up to 1024 characters. A password that is only
        // whitespace is still rejected by the shared check.
        var password = ReadRequiredBoundedString(value, "password", 1024, trim: false);
        return new(account, password);
    }

    /// <summary>
    /// Reads a required string property and trims it unless asked not to. It rejects a missing or
    /// non-string value, an empty or whitespace-only value, and one longer than the limit. Example:
    /// "  abc  " is trimmed to "abc", of length 3.
    /// </summary>
    private static string ReadRequiredBoundedString(JsonElement source, string name,
        int maximumLength, bool trim = true)
    {
        if (!source.TryGetProperty(name, out var property) ||
            property.ValueKind is not JsonValueKind.String)
        {
            throw new BridgeProtocolException("bridge.invalid_envelope",
                $"{name} must be a string.");
        }
        var value = property.GetString() ?? string.Empty;
        if (trim) value = value.Trim();
        // Length is counted in UTF-16 code units after trimming.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
            throw new BridgeProtocolException("bridge.invalid_envelope",
                $"{name} has an invalid length.");
        return value;
    }

    /// <summary>
    /// Like ReadRequiredBoundedString, but an empty or whitespace-only value is accepted and
    /// returned as an empty string.
    /// </summary>
    private static string ReadBoundedString(JsonElement source, string name, int maximumLength)
    {
        if (!source.TryGetProperty(name, out var property) ||
            property.ValueKind is not JsonValueKind.String)
            throw new BridgeProtocolException("bridge.invalid_envelope",
                $"{name} must be a string.");
        var value = (property.GetString() ?? string.Empty).Trim();
        if (value.Length > maximumLength)
            throw new BridgeProtocolException("bridge.invalid_envelope",
                $"{name} has an invalid length.");
        return value;
    }

    /// <summary>
    /// Rejects any property whose exact, case-sensitive name is not listed. Listed names are not
    /// required to be present.
    /// </summary>
    private static void RejectUnknownProperties(
        JsonElement source, params string[] allowedNames)
    {
        var allowed = allowedNames.ToHashSet(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject())
            if (!allowed.Contains(property.Name))
                throw new BridgeProtocolException("bridge.invalid_envelope",
                    "Account payload contains an unsupported field.");
    }

    /// <summary>
    /// Keeps "absent" distinct from an explicit null. Absent yields Unspecified, while both a
    /// string and a null yield Set. Numbers, booleans, objects and arrays are rejected.
    /// </summary>
    private static AccountBridgePatchField ReadPatchField(JsonElement patch, string name)
    {
        if (!patch.TryGetProperty(name, out var value))
        {
            return AccountBridgePatchField.Unspecified;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => AccountBridgePatchField.Set(value.GetString()),
            JsonValueKind.Null => AccountBridgePatchField.Set(null),
            _ => throw new BridgeProtocolException("bridge.invalid_envelope",
                "Profile patch fields must be strings or null."),
        };
    }

    /// <summary>
    /// Handles an account change in two steps. It cancels activity waits from other generations,
    /// then emits account.changed, queued or delivered by the same rule as domain events.
    /// </summary>
    private void OnAccountChanged(long generation)
    {
        lock (_activityGate)
        {
            // Waits whose stored generation equals the new one are left running. Cancelled waits
            // answer with a cancelled response and remove their own entries.
            foreach (var active in _activityCancellations.Values) if (active.Generation != generation) active.Cancellation.Cancel();
        }
        BridgeEnvelope? envelope;
        Action<BridgeEnvelope>? eventReady;
        lock (_eventGate)
        {
            envelope = BridgeEnvelope.Event("account.changed", generation,
                ++_eventSequence, new { schemaVersion = 1 });
            // While dispatches are collecting, the event is queued and returned by the last of
            // them to finish.
            if (_activeDispatches > 0)
            {
                _pendingEvents.Add(envelope);
                return;
            }
            eventReady = EventReady;
        }

        // Invoked after the lock is released, without per-subscriber exception handling.
        eventReady?.Invoke(envelope);
    }

    /// <summary>
    /// Starts a dispatch's event collection. It must be paired with exactly one later call to
    /// Result.
    /// </summary>
    private void BeginDispatchEventCollection()
    {
        lock (_eventGate)
        {
            // A collection starting from zero discards anything still queued, so each new
            // collection begins empty.
            if (_activeDispatches++ == 0)
            {
                _pendingEvents.Clear();
            }
        }
    }

    /// <summary>
    /// Ends one dispatch's collection. Dispatches that finish while others are still active return
    /// no events, and the last one takes the whole queue. Example: A begins (count 1), B begins
    /// (2), event E is queued, A ends (1) with no events, B ends (0) with [E].
    /// </summary>
    private AccountBridgeDispatchResult Result(BridgeEnvelope response)
    {
        lock (_eventGate)
        {
            if (--_activeDispatches > 0)
            {
                return new(response, Array.Empty<BridgeEnvelope>());
            }

            var events = _pendingEvents.ToArray();
            _pendingEvents.Clear();
            return new(response, events);
        }
    }

    /// <summary>
    /// A second call returns at once. The flag is set before cancelling waits so that events
    /// published from here on are dropped.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Every pending activity wait is cancelled, whatever its generation.
        lock (_activityGate) foreach (var active in _activityCancellations.Values) active.Cancellation.Cancel();
        // Host events stop reaching this dispatcher once the handlers are removed.
        _host.AccountChanged -= OnAccountChanged;
        if (_host is FenlariaAccountBridgeHost fenlaria)
        {
            fenlaria.GameIdentityChanged -= OnGameIdentityChanged;
        }
        _dispatchGate.Dispose();
    }

    /// <summary>
    /// Game identity changes become invalidation events for the reported generation.
    /// </summary>
    private void OnGameIdentityChanged(long generation) =>
        PublishDomainInvalidation("gameIdentity.changed", generation);

    /// <summary>
    /// Collects events for game identity requests without entering the gate. Begin comes before the
    /// try, and each path returns through Result, so the counter stays balanced.
    /// </summary>
    private async Task<AccountBridgeDispatchResult> DispatchGameIdentityAsync(
        BridgeEnvelope request, CancellationToken token)
    {
        BeginDispatchEventCollection();
        try
        {
            // ConfigureAwait(false) lets the continuation resume without capturing the
            // synchronization context.
            var response = await DispatchCoreAsync(request, token).ConfigureAwait(false);
            return Result(response);
        }
        catch (AccountBridgeHostException exception)
        {
            return Result(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Account operation failed.", exception.Retryable)));
        }
        catch (BridgeProtocolException exception)
        {
            return Result(BridgeEnvelope.ErrorResponse(request,
                new(exception.Code, "Bridge request was rejected.", false)));
        }
        catch (OperationCanceledException)
        {
            return Result(BridgeEnvelope.CancelledResponse(request));
        }
        catch (Exception)
        {
            return Result(BridgeEnvelope.ErrorResponse(request,
                new("bridge.host_error", "Account operation failed.", false)));
        }
    }

    /// <summary>
    /// Checks the payload only when restoreDisplayProgress is present. It then requires that only
    /// schemaVersion and that option appear, that the option is a boolean, that no account context
    /// is sent and that no property name repeats. Example:
    /// {"schemaVersion":1,"restoreDisplayProgress":true} with no context passes.
    /// </summary>
    private static void ValidateRestoreDisplayOption(BridgeEnvelope request)
    {
        if (!request.Payload.TryGetProperty("restoreDisplayProgress", out var value)) return;
        RejectUnknownProperties(request.Payload, "schemaVersion",
            "restoreDisplayProgress");
        var names = request.Payload.EnumerateObject().Select(p => p.Name).ToArray();
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            request.AccountContext is not null || names.Length != names.Distinct(StringComparer.Ordinal).Count())
            throw new BridgeProtocolException("bridge.invalid_envelope", "Account display option is invalid.");
    }

    /// <summary>
    /// Serves the three staged profile names from the staged reader. The payload must hold only
    /// schemaVersion, and the context must match the active account.
    /// </summary>
    private async Task<BridgeEnvelope> DispatchStagedProfileAsync(BridgeEnvelope request,
        IAccountBridgeStagedProfileReader reader, CancellationToken token)
    {
        RejectUnknownProperties(request.Payload, "schemaVersion");
        // Requiring exactly one property rejects a repeated schemaVersion, which the unknown-field
        // check alone would accept.
        if (request.Payload.EnumerateObject().Count() != 1)
            throw new BridgeProtocolException("bridge.invalid_envelope", "Invalid staged profile payload.");
        var context = RequireCurrentContext(request);
        if (request.Name == "profile.getTimeZoneDirectory")
        {
            // The time zone response advertises every enabled profile action, including
            // profile.patchPreferences when enabled.
            var directory = await reader.GetProfileTimeZoneDirectoryAsync(context, token);
            return BridgeEnvelope.Response(request,
                new { schemaVersion = 1, timeZones = directory, actions = _profileActions });
        }
        // The display cache is read synchronously. The display data read is awaited.
        var profile = request.Name == "profile.readDisplayCache"
            ? reader.ReadProfileDisplayCache(context, token)
            : await reader.GetProfileDisplayDataAsync(context, token);
        // A missing profile yields source "unavailable" with empty locales and time zones and
        // without profile.patchPreferences. A found profile is answered by ToProfileResponse, also
        // without preference writes, but with its full directory.
        return profile is null
            ? BridgeEnvelope.Response(request, new { schemaVersion = 1, profile = (object?)null,
                source = "unavailable", cachedAtUtc = (DateTimeOffset?)null,
                directory = new { locales = Array.Empty<string>(), timeZones = Array.Empty<AccountBridgeTimeZone>(),
                    actions = _profileActions.Where(action => action != "profile.patchPreferences").ToArray() } })
            : ToProfileResponse(request, profile, false, true);
    }
}
