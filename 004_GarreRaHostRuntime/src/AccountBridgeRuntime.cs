using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

/// <summary>
/// The account owner graph behind <see cref="NativeAccountRuntimeBinding"/>. The root instance also
/// owns this device's first-use controls (mode, completion, local statistics) and the local sources
/// they read. Account requests go to the account dispatcher when an account host is configured;
/// without one no account can sign in and the account reports itself signed out.
/// </summary>
public sealed partial class AccountBridgeRuntime : IBridgeRequestDispatcher, IDisposable
{
    private readonly object _gate = new();
    private long _generation = 1;
    private bool _accountBlocked;
    private bool _accountStopped;
    private long _stoppedGeneration = -1;
    private Func<LocalSources>? _createSources;
    private LocalSources? _sources;
    private Task? _sourcesExit;
    private bool _disposed;
    private readonly FenlariaAccountBridgeHost? _host;
    private readonly AccountBridgeDispatcher? _dispatcher;
    private readonly Func<FenlariaAccountBridgeHost>? _createHost;
    private OfflineAccountStore? _offline;
    private (long Generation, BridgeAccountContext Context, Task<bool> Exit)? _rootExit;

    private AccountBridgeRuntime(bool deviceOnly, Func<FenlariaAccountBridgeHost>? createHost)
    {
        IsDeviceOnlyFirstUseStopped = deviceOnly;
        _createHost = createHost;
        // A device-only root never starts its account owner.
        if (deviceOnly || createHost is null) return;
        var host = createHost();
        var dispatcher = new AccountBridgeDispatcher(host, FenlariaAccountBridgeHost.EnabledRequests);
        dispatcher.EventReady += Publish;
        host.SessionReplaced += generation => dispatcher.PublishDomainEvent("session.replaced", generation, new { schemaVersion = 1 });
        _host = host;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Builds the root runtime of this device under <paramref name="root"/>. A device whose stored
    /// first-use mode already left the online account behind starts device-only: its account owner
    /// is never started. <paramref name="createHost"/> builds an account host; without one no
    /// account can sign in.
    /// </summary>
    internal static AccountBridgeRuntime CreateRoot(string root, FirstUseOwners owners,
        Func<FenlariaAccountBridgeHost>? createHost = null)
    {
        var modeStore = new FirstUseModeStore(root);
        var deviceOnly = modeStore.Read().Phase is not ("unchosen" or "online");
        var runtime = new AccountBridgeRuntime(deviceOnly, createHost) { _offline = new OfflineAccountStore(root) };
        var identities = new LocalFirstUseStore(root);
        var mode = new FirstUseModeRuntime(modeStore, identities, runtime, deviceOnly);
        mode.Initialize();
        mode.ColdCompletionHistory = new FirstUseCompletionStore(root);
        runtime.FirstUseMode = mode;
        var reader = new LocalDeviceSetupReader(identities, () => runtime.FirstUseMode?.ControlGeneration ?? -1,
            owners.Application, owners.Overlay, owners.Notifications, owners.Reminder);
        runtime.DeviceReview = new LocalDeviceSetupReviewRuntime(reader, new LocalDeviceReviewStore(root));
        runtime.FirstUseCompletion = new FirstUseCompletionRuntime(root, mode, runtime.DeviceReview);
        runtime._createSources = () => LocalSources.Start(root, identities, mode);
        runtime._sources = runtime._createSources();
        return runtime;
    }

    public long Generation => _host?.Generation ?? Interlocked.Read(ref _generation);

    public event Action<BridgeEnvelope>? EventReady;

    internal FirstUseModeRuntime? FirstUseMode { get; private set; }
    internal FirstUseCompletionRuntime? FirstUseCompletion { get; private set; }
    internal LocalGameplayTimeRuntime? FirstUseStatistics => _sources?.Statistics;
    internal LocalDeviceSetupReviewRuntime? DeviceReview { get; private set; }

    /// <summary>The overlay's view of the confirmed profile's live game-log session, from the local sources now running.</summary>
    internal Overlay.IInformationOverlayLocalSource LocalOverlaySource => new LocalOverlaySourceBinding(() => _sources?.Overlay);

    /// <summary>The account host of this runtime; a device-only root has none.</summary>
    internal FenlariaAccountBridgeHost? Host => _host;

    /// <summary>
    /// Host peer-network work follows the first-use mode; a runtime without one admits none.
    /// </summary>
    internal DeviceNetworkAdmission DeviceNetwork => FirstUseMode?.DeviceNetwork ?? DeviceNetworkAdmission.Unavailable;

    /// <summary>
    /// The account and generation that overlay sources and native notifications belong to. With no
    /// signed-in account there is no context.
    /// </summary>
    internal (BridgeAccountContext? Context, long Generation) CurrentOverlaySourceScope => Scope();
    internal (BridgeAccountContext? Context, long Generation) NativeNotificationOwner => Scope();

    /// <summary>
    /// The context and the generation it belongs to, read so that a sign-in between the two reads
    /// cannot pair one account with another's generation.
    /// </summary>
    private (BridgeAccountContext? Context, long Generation) Scope()
    {
        while (true)
        {
            var generation = Generation;
            var context = _host?.CurrentContext;
            if (generation == Generation) return (context, generation);
        }
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        bool blocked, exited;
        lock (_gate)
        {
            blocked = _disposed || _accountBlocked;
            exited = _rootExit is not null;
        }
        if (!blocked && request.Name is FirstUseModeBridgeDispatcher.OfflineRequest or FirstUseModeBridgeDispatcher.ProfileRequest
            or FirstUseModeBridgeDispatcher.AchievementsRequest or FirstUseModeBridgeDispatcher.FenlariaAchievementsRequest)
            return ValueTask.FromResult(DispatchOfflineRead(request));
        // A root that went offline keeping its account no longer serves it: like a root started
        // offline, it has no account capability.
        if (_dispatcher is not null && !exited)
            return !blocked && FenlariaAccountBridgeHost.EnabledRequests.Contains(request.Name)
                ? DispatchAccountAsync(_dispatcher, _host!, request, cancellationToken)
                : ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.ErrorResponse(request,
                    new BridgeError("bridge.capability_unavailable", $"No account capability handles {request.Name}.")), []));
        // Without an account host the account is signed out: getCurrent says so, and every other
        // account request has no capability behind it.
        if (!blocked && request.Name == "account.getCurrent")
        {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (request.SessionGeneration != Generation)
                throw new BridgeStaleGenerationException(request.SessionGeneration, Generation);
            return ValueTask.FromResult(new BridgeDispatchBatch(
                BridgeEnvelope.Response(request, new { schemaVersion = 1, state = "signedOut" }, null, false), []));
        }
        return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.ErrorResponse(request,
            new BridgeError("bridge.capability_unavailable", $"No account capability handles {request.Name}.")), []));
    }

    /// <summary>
    /// Runs one request through the account dispatcher. A full read that asks to see the restore
    /// (restoreDisplayProgress) gets account.restoreDisplay while a stored session is restored.
    /// </summary>
    private static async ValueTask<BridgeDispatchBatch> DispatchAccountAsync(AccountBridgeDispatcher dispatcher,
        FenlariaAccountBridgeHost host, BridgeEnvelope request, CancellationToken cancellationToken)
    {
        Action<long, object>? display = null;
        if (request.Name == "account.getCurrent" && request.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
            && request.Payload.TryGetProperty("restoreDisplayProgress", out var progress) && progress.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            display = (generation, payload) => dispatcher.PublishRestoreDisplayProgress(generation, payload,
                () => !cancellationToken.IsCancellationRequested && generation == host.Generation);
            host.RestoreDisplay += display;
        }
        // A friends read that asks to see it (displayProgress) gets friends.readDisplay with the
        // listing kept from before while the relay is read.
        Action<long, object>? friends = null;
        if (request.Name == "friends.read" && request.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
            && request.Payload.TryGetProperty("displayProgress", out var shown) && shown.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            friends = (generation, payload) => dispatcher.PublishFriendsDisplayProgress(generation, payload,
                () => !cancellationToken.IsCancellationRequested && generation == host.Generation);
            host.FriendsDisplay += friends;
        }
        try
        {
            var result = await dispatcher.DispatchAsync(request, cancellationToken).ConfigureAwait(false);
            return new BridgeDispatchBatch(result.Response, result.Events);
        }
        finally
        {
            if (display is not null) host.RestoreDisplay -= display;
            if (friends is not null) host.FriendsDisplay -= friends;
        }
    }

    internal BridgeEnvelope NotificationActivation(long generation, object payload) => BridgeEnvelope.Event("notificationSettings.activated", generation, 0, payload);
    internal BridgeEnvelope SocialNotification(long generation, object payload) => BridgeEnvelope.Event("social.notification", generation, 0, payload);
    internal BridgeEnvelope MenuHotkeyIntent(long generation, object payload) => BridgeEnvelope.Event("menuHotkey.intent", generation, 0, payload);
    internal BridgeEnvelope UpdateProgress(long generation, object payload) => BridgeEnvelope.Event("applicationUpdates.progress", generation, 0, payload);
    internal BridgeEnvelope HostEvent(long generation, string name, object payload) => BridgeEnvelope.Event(name, generation, 0, payload);

    /// <summary>
    /// Raises an event of this owner; the binding forwards it while this owner is current.
    /// </summary>
    internal void Publish(BridgeEnvelope envelope) => EventReady?.Invoke(envelope);

    /// <summary>
    /// Privacy publication runs only for a signed-in account; with none there is nothing to stop.
    /// Stopping it tells the relay the account went offline.
    /// </summary>
    internal Task<bool> StopPrivacyPublicationAsync(CancellationToken token) =>
        _host?.StopSharingAsync(token, shutdown: true) ?? Task.FromResult(true);

    internal Task RetireNativeBusinessConsumersAsync() => Task.CompletedTask;

    /// <summary>
    /// A root session can be preserved across offline only for the signed-in account of this
    /// generation, and only once: after its stop has begun it is no longer online.
    /// </summary>
    internal bool CanPreserveRootSession(long generation, BridgeAccountContext context)
    {
        lock (_gate) if (_disposed || _accountBlocked || _rootExit is not null) return false;
        return _host?.IsSignedIn(context, generation) == true;
    }

    /// <summary>
    /// True once the preserving stop of <paramref name="context"/> at <paramref name="generation"/>
    /// has completed with its session stopped online and kept.
    /// </summary>
    internal bool HasPreservedRootSessionExit(long generation, BridgeAccountContext context)
    {
        lock (_gate)
            return _rootExit is { } exit && exit.Generation == generation && exit.Context == context
                && exit.Exit.IsCompletedSuccessfully && exit.Exit.Result;
    }

    /// <summary>
    /// Stops the root's signed-in account online for offline use, keeping its session (the
    /// credential stays in the vault). A repeat for the same session shares the first stop; any
    /// other session, or one no longer signed in, is not stopped and gives false.
    /// </summary>
    internal Task<bool> StopRootOnlinePreservingSessionAsync(NativeAccountRuntimeBinding.RootOfflineCallbacks callbacks)
    {
        lock (_gate)
        {
            if (_rootExit is { } started)
                return started.Generation == callbacks.Generation && started.Context == callbacks.Context
                    ? started.Exit : Task.FromResult(false);
            if (_disposed || _accountBlocked || _host is not { } host || !host.IsSignedIn(callbacks.Context, callbacks.Generation))
                return Task.FromResult(false);
            var exit = Task.Run(() => host.StopOnlinePreservingSessionAsync(callbacks.Context, callbacks.Generation));
            _rootExit = (callbacks.Generation, callbacks.Context, exit);
            return exit;
        }
    }

    // ---- the account as first use sees it ----

    /// <summary>
    /// True for a device-only root: its account owner never started, so it is stopped.
    /// </summary>
    internal bool IsDeviceOnlyFirstUseStopped { get; }

    /// <summary>
    /// A restored signed-in account from an earlier run; without an account host there is none.
    /// </summary>
    internal bool HasColdFirstUseAccount => CurrentColdFirstUseFacts() is not null;
    internal FirstUseFenlariaIdentityFacts? CurrentColdFirstUseFacts() => _host?.RestoredFacts();

    /// <summary>
    /// True while <paramref name="facts"/> are those of the restored session that is still signed in
    /// at the same generation with the same credential.
    /// </summary>
    internal bool IsRestoredColdFirstUseSession(FirstUseFenlariaIdentityFacts? facts) =>
        facts is not null && CurrentColdFirstUseFacts() is { } current && current.Context == facts.Context
        && current.Generation == facts.Generation && current.Session.CredentialVersion == facts.Session.CredentialVersion;

    /// <summary>
    /// From now on account requests are refused; local mode is being entered.
    /// </summary>
    internal void BlockFirstUseAccountRequests()
    {
        lock (_gate) _accountBlocked = true;
    }

    internal bool IsLocalAccountStopped(long generation)
    {
        lock (_gate) return _accountStopped && generation == _stoppedGeneration && generation == Generation;
    }

    /// <summary>
    /// Stops the account of <paramref name="generation"/> so local mode can start. With no signed-in
    /// session there is no credential to clear, no publication and no session loop: stopping only
    /// drains requests, which are already blocked. A signed-in session releases its relay session
    /// and retires its credential; the checkpoint records that retirement before the stop counts.
    /// </summary>
    internal async Task<LocalAccountStopObservation> StopAccountForLocalModeAsync(long generation, CancellationToken token,
        Action<LocalAccountStopObservation, FenlariaCredentialRetirementStamp, Func<bool>> checkpoint)
    {
        token.ThrowIfCancellationRequested();
        var changed = new LocalAccountStopObservation("contextChanged", generation, false, false, false, false);
        var stopped = new LocalAccountStopObservation("sessionStopped", generation, true, true, true, true);
        lock (_gate)
            if (_disposed || generation != Generation || !_accountBlocked) return changed;
        if (_host?.CurrentSession is not null)
        {
            if (await _host.StopForLocalModeAsync(generation).ConfigureAwait(false) is not { } stamp) return changed;
            checkpoint(stopped, stamp, () => { lock (_gate) return !_disposed && generation == Generation && _accountBlocked; });
        }
        lock (_gate)
        {
            if (_disposed || generation != Generation || !_accountBlocked) return changed;
            _accountStopped = true;
            _stoppedGeneration = generation;
        }
        return stopped;
    }

    internal FenlariaCredentialRetirementStamp? ReadRetainedCredentialVersion(BridgeAccountContext context, long generation) =>
        _host?.RetiredCredential(context, generation);

    // ---- the offline account (a signed-in account kept for offline use) ----

    // The offline account store keeps one owner record: what this device stored of the signed-in
    // account. Pinned to an offline revision it no longer takes online updates and serves the
    // reads of that revision, also after a restart, when no account host runs.

    /// <summary>
    /// Pins the record of <paramref name="context"/> to the offline <paramref name="revision"/>,
    /// with the credential version it was retained under, while <paramref name="current"/> holds.
    /// </summary>
    internal void PinOfflineAccount(BridgeAccountContext context, long revision, Func<bool> current, FenlariaCredentialRetirementStamp? stamp) =>
        _offline?.Pin(context, revision, current, stamp);

    /// <summary>
    /// Moves the pin from <paramref name="fromRevision"/> to <paramref name="toRevision"/>, only if
    /// the record is still pinned at the former.
    /// </summary>
    internal void ReturnOfflineAccount(long fromRevision, long toRevision, Func<bool> current) =>
        _offline?.ReturnToOffline(fromRevision, toRevision, current);

    internal OfflineAccountDisplay? ReadOfflineAccount(long revision) => _offline?.ReadDisplay(revision);
    internal LocalHangarSnapshot? ReadOfflineHangar(long revision) => _offline?.ReadHangar(revision);
    internal LocalProfileSnapshot? ReadOfflineProfile(long revision) => _offline?.ReadProfile(revision);
    internal OfflineAchievementDisplay? ReadOfflineAchievements(long revision) => _offline?.ReadAchievements(revision);
    internal FenlariaAchievementCatalog? ReadOfflineFenlariaAchievements(long revision) => _offline?.ReadFenlariaAchievements(revision);
    internal OfflinePersonalProfileDisplay? ReadOfflineRemoteProfile(long revision) => _offline?.ReadRemoteProfile(revision);
    internal OfflineOrganizationDirectory? ReadOfflineOrganizations(long revision, Func<bool> current) =>
        _offline?.ReadOfflineOrganizations(revision, current);

    /// <summary>
    /// Answers the offline account reads of first use from what this device stored for the
    /// offline account of the current offline revision; a read of what was never stored answers
    /// empty. The mode dispatcher has checked the state and revision; a change since answers
    /// firstUse.context_changed.
    /// </summary>
    private BridgeDispatchBatch DispatchOfflineRead(BridgeEnvelope request)
    {
        var mode = FirstUseMode;
        var observed = mode?.Current;
        var revision = request.Name == FirstUseModeBridgeDispatcher.OfflineRequest ? observed?.Revision
            : request.Payload.GetProperty("revision").GetInt64();
        if (mode is null || observed is not { State: "offline" } || observed.Revision != revision)
            return new(BridgeEnvelope.ErrorResponse(request, new BridgeError("firstUse.context_changed", "The offline account is not current.", true)), []);
        var at = observed.Revision;
        object? payload = request.Name switch
        {
            FirstUseModeBridgeDispatcher.OfflineRequest => mode.OfflineAccount is { } account
                ? new { schemaVersion = 1, revision = at, account.DisplayName, cachedAt = account.CachedAtUtc, account.AvatarImageData, avatarCachedAt = account.AvatarCachedAtUtc }
                : null,
            FirstUseModeBridgeDispatcher.ProfileRequest => new
            {
                schemaVersion = 1, revision = at, editable = false,
                local = mode.OfflineProfile(at) is { } local ? new { local.Revision, local.SavedAt, local.Content } : null,
                remote = mode.OfflineRemoteProfile(at) is { } remote ? new { profile = remote.Payload, cachedAt = remote.CachedAtUtc } : null,
            },
            FirstUseModeBridgeDispatcher.AchievementsRequest => mode.OfflineAchievements(at) is var achievements
                ? new
                {
                    schemaVersion = 1, revision = at,
                    earnedAt = achievements?.Collection.EarnedAt ?? [],
                    progress = achievements?.Collection.Progress,
                    cachedAt = achievements?.CachedAtUtc,
                } : null,
            _ => mode.OfflineFenlariaAchievements(at) is var catalog
                ? new { schemaVersion = 1, revision = at, readAt = catalog?.ReadAtUtc, items = catalog?.Items ?? [] }
                : null,
        };
        // The read is served only while the same offline revision is still current.
        if (mode.Current != observed)
            return new(BridgeEnvelope.ErrorResponse(request, new BridgeError("firstUse.context_changed", "The offline account is not current.", true)), []);
        return payload is null
            ? new(BridgeEnvelope.ErrorResponse(request, new BridgeError("offlineAccount.unavailable", "No offline account is kept.", true)), [])
            : new(BridgeEnvelope.Response(request, payload), []);
    }

    // ---- first-use local sources (the game log and statistics readers of local mode) ----

    /// <summary>
    /// Local sources are current while they run and the mode lets local sources be owned at
    /// <paramref name="epoch"/>: local mode at that epoch, or a change to local or offline at that
    /// epoch that proved its exit.
    /// </summary>
    internal bool HasCurrentFirstUseLocalSources(long epoch)
    {
        lock (_gate) if (_disposed || _sources is null) return false;
        return FirstUseMode?.AllowsLocalSourceReconstruction(epoch) == true;
    }

    /// <summary>
    /// Stops the local sources; the returned exit completes once they have stopped.
    /// </summary>
    internal Task RetireFirstUseLocalSourcesAsync()
    {
        lock (_gate)
        {
            var sources = _sources;
            _sources = null;
            return _sourcesExit = sources?.RetireAsync() ?? Task.CompletedTask;
        }
    }

    internal bool OwnsSuccessfulFirstUseSourcesExit(Task exit)
    {
        lock (_gate) return !_disposed && _sources is null && ReferenceEquals(exit, _sourcesExit) && exit.IsCompletedSuccessfully;
    }

    /// <summary>
    /// Starts local sources again, only after the exact retirement <paramref name="sources"/> has
    /// completed and while the mode lets local sources be owned at <paramref name="epoch"/>.
    /// </summary>
    internal async Task<bool> RestoreFirstUseLocalSourcesAsync(Task sources, long epoch)
    {
        await sources.ConfigureAwait(false);
        lock (_gate)
        {
            if (_disposed || _createSources is null || _sources is not null || !ReferenceEquals(sources, _sourcesExit)) return false;
            if (FirstUseMode?.AllowsLocalSourceReconstruction(epoch) != true) return false;
            _sources = _createSources();
            return true;
        }
    }

    /// <summary>
    /// The game log reader of local mode and its play-time statistics, sampled every two seconds
    /// until retired, and the overlay's view of its session.
    /// </summary>
    private sealed class LocalSources
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
        private readonly CancellationTokenSource _stop = new();
        private readonly LocalGameLogRuntime _game;
        private Task _sampling = Task.CompletedTask;

        private LocalSources(LocalGameLogRuntime game, LocalGameplayTimeRuntime statistics, LocalOverlaySourceRuntime overlay)
        {
            _game = game;
            Statistics = statistics;
            Overlay = overlay;
        }

        internal LocalGameplayTimeRuntime Statistics { get; }
        internal LocalOverlaySourceRuntime Overlay { get; }

        internal static LocalSources Start(string root, LocalFirstUseStore identities, FirstUseModeRuntime mode)
        {
            var game = new LocalGameLogRuntime(identities, () => mode.LocalMode());
            var statistics = new LocalGameplayTimeRuntime(identities, new LocalGameplayTimeStore(root), game, () => mode.LocalMode());
            game.AttachStatistics(statistics);
            var sources = new LocalSources(game, statistics, new LocalOverlaySourceRuntime(identities, game, () => mode.LocalMode()));
            sources._sampling = sources.SampleAsync();
            return sources;
        }

        private async Task SampleAsync()
        {
            using var timer = new PeriodicTimer(Interval);
            try
            {
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false)) _game.Sample();
            }
            catch (OperationCanceledException) { }
        }

        internal async Task RetireAsync()
        {
            await _stop.CancelAsync().ConfigureAwait(false);
            await _sampling.ConfigureAwait(false);
            await _game.RetireAsync().ConfigureAwait(false);
            await Statistics.RetireAsync().ConfigureAwait(false);
            await Overlay.RetireAsync().ConfigureAwait(false);
            _stop.Dispose();
        }
    }

    internal Task RetireFirstUseControlsAsync()
    {
        FirstUseMode?.Close();
        return Task.WhenAll(FirstUseCompletion?.RetireAsync() ?? Task.CompletedTask, DeviceReview?.RetireAsync() ?? Task.CompletedTask);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        FirstUseMode?.Close();
        _ = RetireFirstUseLocalSourcesAsync();
        _dispatcher?.Dispose();
        _host?.Dispose();
    }
}

/// <summary>
/// The device settings owners that the first-use device review reads.
/// </summary>
internal sealed record FirstUseOwners(
    Settings.ApplicationPreferencesBridgeDispatcher Application,
    Overlay.OverlayBridgeDispatcher Overlay,
    Notifications.NotificationSettingsBridgeDispatcher Notifications,
    Reminders.ContinuousPlayReminderRuntime Reminder);
