using System.Globalization;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Browser;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;
using GarreRa.HostRuntime.Support;
using GarreRa.HostRuntime.Tools;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// One dispatcher of the start, the exact request names it takes and the capabilities it
/// advertises.
/// </summary>
internal sealed record HostRoute(IBridgeRequestDispatcher Dispatcher, Func<string, bool> Handles, IReadOnlyList<string> Capabilities);

/// <summary>
/// Creates the real classes under the data root and owns them; disposal runs in reverse order.
/// </summary>
internal sealed class HostComposition : IAsyncDisposable
{
    private readonly List<HostRoute> _routes = [];
    private readonly List<object> _owned = [];

    internal IReadOnlyList<HostRoute> Routes => _routes;
    internal Func<long> Generation { get; private set; } = static () => -1;
    internal IReadOnlyList<string> Capabilities => [.. _routes.SelectMany(static route => route.Capabilities)];

    /// <summary>
    /// <paramref name="desktop"/> holds what the Windows desktop part brings (its cards, hotkey and
    /// dialogs); without it the owners report those unavailable.
    /// </summary>
    internal static HostComposition Create(HostSettings settings, DesktopParts? desktop = null)
    {
        desktop ??= DesktopParts.None;
        var composition = new HostComposition();
        var root = Path.GetFullPath(settings.DataRoot);
        NativeAccountRuntimeBinding? native = null;
        long Generation() => native?.Generation ?? -1;

        var application = composition.Own(new ApplicationPreferencesBridgeDispatcher(root, Generation));
        var notifications = composition.Own(new NotificationSettingsBridgeDispatcher(root, Generation));
        var overlay = composition.Own(new OverlayBridgeDispatcher(root, Generation, desktop.Overlay));
        var reminder = composition.Own(new ContinuousPlayReminderRuntime(root, Generation, Presence.SharedGameProcesses.Startup,
            desktop.Notifications is { } cards ? new ContinuousPlayDesktopSink(notifications, cards, () => native) : null));
        composition.Own(new ContinuousPlayReminderDriver(reminder));
        // The account host signs in to the platform at the settings' API base and claims the relay
        // session at its origin; sign-in pages open in the browser the settings name.
        var environment = FenlariaEnvironmentSettings.For(settings.ApiBase, settings.RelayOrigin);
        var openUrl = settings.OpenUrl ?? ExternalBrowser.Opener(settings.BrowserCommand);
        var account = composition.Own(AccountBridgeRuntime.CreateRoot(root,
            new FirstUseOwners(application, overlay, notifications, reminder),
            () => new FenlariaAccountBridgeHost(root, environment, openUrl, settings.RsiProfileUrl)));
        native = composition.Own(new NativeAccountRuntimeBinding(account));
        var mode = account.FirstUseMode!;
        composition.Generation = Generation;

        // The front end's executable is not known to this host, so no installer source is read.
        var startup = new FirstUseStartupReader(root, static () => null);
        // An installed business owner gets the services of this host; there are none to add yet.
        var business = new AccountBridgeRuntime.NativeBusinessComposition(static _ => { });
        composition.Route(new FirstUseStartupBridgeDispatcher(startup, Generation),
            static name => name == FirstUseStartupBridgeDispatcher.ReadRequest, FirstUseStartupBridgeDispatcher.Capability);
        composition.Route(new FirstUseBridgeDispatcher(root, account, native, startup, desktop.LogPicker ?? new NoDialogLogPicker(), business.Configure,
            static () => CultureInfo.CurrentUICulture.Name), FirstUseBridgeDispatcher.Handles, FirstUseBridgeDispatcher.Capability);
        composition.Route(native.CreateModeDispatcher()!, FirstUseModeBridgeDispatcher.Handles,
            FirstUseModeBridgeDispatcher.Capability, FirstUseModeBridgeDispatcher.OrganizationsCapability);
        composition.Route(native.CreateOnlineInstallationDispatcher(business)!, FirstUseOnlineInstallationBridgeDispatcher.Handles,
            FirstUseOnlineInstallationBridgeDispatcher.Capability);
        composition.Route(new LocalDeviceReviewBridgeDispatcher(account.DeviceReview!, Generation),
            static name => name is LocalDeviceReviewBridgeDispatcher.ReadRequest or LocalDeviceReviewBridgeDispatcher.ConfirmRequest,
            LocalDeviceReviewBridgeDispatcher.Capability);
        composition.Route(new LocalStatisticsChoiceBridgeDispatcher(() => account.FirstUseStatistics, Generation,
                new InstalledSetupStatisticsChoice(root, mode)), LocalStatisticsChoiceBridgeDispatcher.Handles,
            LocalStatisticsChoiceBridgeDispatcher.Capability, LocalStatisticsChoiceBridgeDispatcher.HistoryCapability,
            LocalStatisticsChoiceBridgeDispatcher.ResetCapability, LocalStatisticsChoiceBridgeDispatcher.RecognitionCapability);
        composition.Route(new GuideStateBridgeDispatcher(root, () => mode.CaptureGuideScope(), Generation),
            GuideStateBridgeDispatcher.Handles, GuideStateBridgeDispatcher.Capability);
        composition.Route(new NativeOverlayObservationBridgeDispatcher(desktop.OverlayObservation ?? new UnavailableNativeOverlayReader(), Generation),
            static name => name == NativeOverlayObservationBridgeDispatcher.ReadRequest, NativeOverlayObservationBridgeDispatcher.Capability);
        composition.Route(application, ApplicationPreferencesBridgeDispatcher.Handles, ApplicationPreferencesBridgeDispatcher.Capability);
        composition.Route(notifications, NotificationSettingsBridgeDispatcher.Handles, NotificationSettingsBridgeDispatcher.Capability);
        composition.Route(native.CreateNotificationPolicyDispatcher(notifications), NotificationPolicyBridgeDispatcher.Handles,
            NotificationPolicyBridgeDispatcher.Capability);
        composition.Route(overlay, OverlayBridgeDispatcher.Handles, OverlayBridgeDispatcher.Capability);
        composition.Route(reminder, ContinuousPlayReminderRuntime.Handles, ContinuousPlayReminderRuntime.Capability);
        // The global hotkey runtime comes with the desktop part on Windows; a press raises the intent.
        MenuHotkeyBridgeDispatcher? menu = null;
        menu = new MenuHotkeyBridgeDispatcher(root, native, desktop.MenuHotkey is { } hotkey ? composition.Own(hotkey(r => menu!.Pressed(r))) : null);
        composition.Route(menu, MenuHotkeyBridgeDispatcher.Handles, MenuHotkeyBridgeDispatcher.Capability);
        // The usage heartbeat to the relay every 30 seconds while the device may use the network;
        // this host draws no overlay, so it reports the overlay closed.
        composition.Own(new AppStatsHeartbeatRuntime(settings.RelayOrigin, desktop.OverlayUsage ?? new ClosedOverlayUsageMeter(), account.DeviceNetwork,
            typeof(HostComposition).Assembly.GetName().Version!.ToString(3), TimeProvider.System, root));
        // The application update check against the manifest the settings name.
        composition.Route(new Updates.ApplicationUpdatesBridgeDispatcher(settings.UpdateManifest, root, native, Generation),
            Updates.ApplicationUpdatesBridgeDispatcher.Handles, Updates.ApplicationUpdatesBridgeDispatcher.Capability);
        // The overlay workspace's own requests, advertised under their own capability.
        composition.Route(overlay, static name => name is OverlayBridgeDispatcher.WorkspaceReadRequest or OverlayBridgeDispatcher.WorkspaceMutateRequest,
            OverlayBridgeDispatcher.WorkspaceCapability);
        // Tools that read the game on this device: the key bindings beside the selected game log.
        composition.Route(new KeyBindingsBridgeDispatcher(root, () => SelectedGameLog(root), Generation),
            static name => KeyBindingsBridgeDispatcher.Capabilities.Contains(name), [.. KeyBindingsBridgeDispatcher.Capabilities]);
        // The executive hangar schedule from the game web API; its notices show as desktop cards and
        // its pinned in-game card over the game, both from the Windows desktop: without them the
        // notices have nowhere to show and the overlay requests answer unavailable.
        var execHangar = composition.Own(new ExecHangarRuntime(root, composition.Own(new ExecHangarConfigClient(settings.ApiBase)),
            new ExecHangarNoticeSender(desktop.Notifications).DeliverAsync, game: Presence.SharedGameProcesses.Session, network: account.DeviceNetwork));
        composition.Own(new ExecHangarDriver(execHangar));
        var gameOverlay = desktop.ExecHangarOverlay is { } inGame
            ? composition.Own(new ExecHangarGameOverlay(token => execHangar.ReadAsync(false, token), inGame, Generation)) : null;
        if (gameOverlay is not null) composition.Own(new ExecHangarGameOverlayDriver(gameOverlay));
        composition.Route(new ExecHangarBridgeDispatcher(execHangar, Generation, gameOverlay),
            static name => ExecHangarBridgeDispatcher.Capabilities.Contains(name), [.. ExecHangarBridgeDispatcher.Capabilities]);
        // Mission records of the signed-in account, imported from the selected game log and its
        // backups for the account's verified game handle; the root account has neither.
        composition.Route(new MissionRecordsRuntime(new LocalMissionRecords(root),
                () => (account.CurrentOverlaySourceScope.Context!, Generation()),
                () => account.CurrentOverlaySourceScope.Context is null ? "signedOut" : null,
                static () => null, () => SelectedGameLog(root)),
            MissionRecordsRuntime.Handles);
        // Game log events: the journal of the running game, fed every two seconds from the selected
        // game log while listening to it was not stopped.
        var journal = composition.Own(new LocalGameEventJournal(new GarreRa.Core.Parsing.GameLogEventParser()));
        composition.Own(new LocalGameEventFeed(journal, Presence.SharedGameProcesses.Session, () => SelectedGameLog(root, listening: true)));
        // The online review of first use: the online candidate's sign-in, identity review and game
        // identity steps, v1 and v2.
        composition.Route(new FirstUseOnlineReviewBridgeDispatcher(mode, Generation), FirstUseOnlineReviewBridgeDispatcher.Handles,
            [.. FirstUseOnlineReviewBridgeDispatcher.AdvertisedCapabilities]);
        // The remote image cache of the signed-in account, kept in its offline account store; no
        // account signed in, no cache.
        composition.Route(new Images.RemoteImageCacheBridge(new OfflineAccountStore(root), () =>
                account.CurrentOverlaySourceScope is ({ } owner, var generation)
                    ? new Images.RemoteImageCacheOwner(owner, null, generation, () => account.CurrentOverlaySourceScope == (owner, generation))
                    : null),
            static name => Images.RemoteImageCacheBridge.Requests.Contains(name));
        // The account itself: the requests of the account areas that work.
        composition.Route(native, static name => FenlariaAccountBridgeHost.EnabledRequests.Contains(name),
            FenlariaAccountBridgeHost.Capabilities);
        return composition;
    }

    /// <summary>
    /// The game log selected in first use, or null when none is selected or the store cannot be read;
    /// with <paramref name="listening"/>, also null when listening to it was stopped.
    /// </summary>
    private static string? SelectedGameLog(string root, bool listening = false)
    {
        try
        {
            var snapshot = new LocalFirstUseStore(root).Read();
            return snapshot.Sources.SingleOrDefault(source => source.SourceKey == snapshot.SelectedSourceKey
                && !(listening && source.ListeningEnabled == false))?.LogPath;
        }
        catch (LocalFirstUseException)
        {
            return null;
        }
    }

    private T Own<T>(T value) where T : class { _owned.Add(value); return value; }

    /// <summary>
    /// Routes <paramref name="handles"/> to <paramref name="dispatcher"/>; a dispatcher this
    /// composition already owns is not owned twice.
    /// </summary>
    private void Route(IBridgeRequestDispatcher dispatcher, Func<string, bool> handles, params string[] capabilities)
    {
        if (!_owned.Contains(dispatcher)) Own(dispatcher);
        _routes.Add(new(dispatcher, handles, capabilities));
    }

    public async ValueTask DisposeAsync()
    {
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            if (_owned[i] is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else if (_owned[i] is IDisposable disposable) disposable.Dispose();
        }
        _owned.Clear();
    }
}
