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
using GarreRa.PrivateAppearances.GaldaLia.Client;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// One dispatcher of the start, the exact request names it takes and the capabilities it
/// advertises.
/// </summary>
internal sealed record HostRoute(IBridgeRequestDispatcher Dispatcher, Func<string, bool> Handles, IReadOnlyList<string> Capabilities);

/// <summary>
/// Creates the real classes under the data root and owns them; disposal runs in reverse order.
/// </summary>
internal sealed partial class HostComposition : IAsyncDisposable
{
    private readonly List<HostRoute> _routes = [];
    private readonly List<object> _owned = [];

    internal IReadOnlyList<HostRoute> Routes => _routes;
    internal Func<long> Generation { get; private set; } = static () => -1;

    /// <summary>
    /// The journal of the running game's events, for the parts that read them.
    /// </summary>
    internal Support.LocalGameEventJournal Journal { get; private set; } = null!;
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
        LocalGameEventFeed? feed = null;
        long Generation() => native?.Generation ?? -1;

        var application = composition.Own(new ApplicationPreferencesBridgeDispatcher(root, Generation));
        var notifications = composition.Own(new NotificationSettingsBridgeDispatcher(root, Generation));
        var overlay = composition.Own(new OverlayBridgeDispatcher(root, Generation, desktop.Overlay));
        var reminder = composition.Own(new ContinuousPlayReminderRuntime(root, Generation, Presence.SharedGameProcesses.Startup,
            desktop.Notifications is { } cards ? new ContinuousPlayDesktopSink(notifications, cards, () => native) : null));
        composition.Own(new ContinuousPlayReminderDriver(reminder));
        // The account host signs in to the platform at the settings' API base and claims the relay
        // session at its origin; sign-in pages open in the browser the settings name. It publishes the
        // running game's session as the game event feed reads it from the selected game log.
        var environment = FenlariaEnvironmentSettings.For(settings.ApiBase, settings.RelayOrigin);
        var openUrl = settings.OpenUrl ?? ExternalBrowser.Opener(settings.BrowserCommand);
        var account = composition.Own(AccountBridgeRuntime.CreateRoot(root,
            new FirstUseOwners(application, overlay, notifications, reminder),
            () => new FenlariaAccountBridgeHost(root, environment, openUrl, settings.RsiProfileUrl) { LogoPicker = desktop.LogoPicker?.Invoke(),
                GameSession = () => feed?.Session ?? Presence.GameLogSessionSnapshot.Empty }));
        native = composition.Own(new NativeAccountRuntimeBinding(account));
        var mode = account.FirstUseMode!;
        composition.Generation = Generation;
        // The rosters of the overlay's module sources (the official fleet, the communities) are read
        // for the signed-in account from its account host, and read again when the account changes.
        overlay.Modules = new OverlayModuleSourceReader(() => account.CurrentOverlaySourceScope, account.Host, account.Host, account.Host);
        if (account.Host is { } overlayAccount) overlayAccount.AccountChanged += _ => overlay.Resync();
        // Its own location is the confirmed profile's live game-log session, from the local sources.
        overlay.Local = account.LocalOverlaySource;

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
        // The usage heartbeat to the relay every 30 seconds while the device may use the network,
        // with the overlay's use as the desktop part reports it (a host without the overlay reports
        // it closed). It counts the player online as the presence visibility chosen on this device allows.
        var privacy = new Privacy.LocalPrivacyStore(root);
        composition.Own(new AppStatsHeartbeatRuntime(settings.RelayOrigin, desktop.OverlayUsage ?? new ClosedOverlayUsageMeter(), account.DeviceNetwork,
            typeof(HostComposition).Assembly.GetName().Version!.ToString(3), TimeProvider.System, root,
            visibility: () => privacy.ReadVisibility().Visibility));
        // The pet decoration progress of the signed-in account on the relay, fed by the overlay's
        // eligible use as the desktop part reports it (none on a host without the overlay).
        var appearance = composition.Own(new ElteroInstalledAppearanceProgress(composition.Own(new ElteroAccountProgress(
            new NordeZoClient(settings.RelayOrigin, (scope, request, token) =>
                account.Host?.SendAppearanceProgressAsync(scope.Account, request, token) ?? throw new InvalidOperationException("No account host.")),
            () => account.CurrentOverlaySourceScope is ({ } owner, var scope) ? new ProgressScope(owner, scope) : null, Guid.NewGuid()))));
        composition.Own(new AppearanceProgressDriver(appearance, desktop.AppearanceUse));
        // The application update check against the manifest the settings name, and the install of
        // its verified installer for the front end the settings name.
        composition.Route(new Updates.ApplicationUpdatesBridgeDispatcher(settings.UpdateManifest, root, native, Generation, settings.ClientExecutable),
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
            new ExecHangarNoticeSender(desktop.Notifications, () => notifications.InspectLocalSetup()).DeliverAsync, game: Presence.SharedGameProcesses.Session, network: account.DeviceNetwork));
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
        var journal = composition.Journal = composition.Own(new LocalGameEventJournal(new GarreRa.Core.Parsing.GameLogEventParser()));
        feed = composition.Own(new LocalGameEventFeed(journal, Presence.SharedGameProcesses.Session, () => SelectedGameLog(root, listening: true)));
        // The desktop's own health reading takes its life context from the journal.
        if (desktop.HealthReading is { } health) composition.Own(health(journal));
        // The signed-in account's achievements, awarded from the journal's rows.
        composition.ComposeAchievements(root, settings, account, account.Host, journal, desktop.Celebrations, desktop.LogoPicker?.Invoke());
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
        // The signed-in account's hangar: its local inventory, the RSI hangar scan, the account copy and
        // the legacy hangar file, from the desktop file dialog or, without one, the one the request names,
        // and ship names and specifications.
        var shipNames = Ships.ShipNameIndex.Parse(Hangar.HangarShipNames.Resource("GarreRa.ShipNamePack.json"),
            Hangar.HangarShipNames.Resource("GarreRa.ShipDisplayCatalog.tsv"));
        composition.Route(new Hangar.HangarReaderDispatcher(root, () => account.CurrentOverlaySourceScope, () => account.Host,
                path => desktop.LegacyHangarPicker ?? new Hangar.RequestedLegacyHangarFile(path))
            {
                Names = shipNames,
                Ships = composition.Own(new Ships.FenlariaShipSpecificationReader(settings.ApiBase, names: shipNames)),
            },
            static name => Hangar.HangarReaderDispatcher.Requests.Contains(name), Hangar.HangarReaderDispatcher.Capability);
        // Its ship images, published at the relay; the image comes from the desktop file dialog or,
        // without one, is the file a pick request names.
        composition.Route(new Hangar.HangarImageDraftBridge(desktop.LogoPicker?.Invoke() ?? new Communities.RequestPathLogoPicker(""),
                () => account.CurrentOverlaySourceScope is var (owner, generation) ? (owner!, generation) : default,
                owner => new Hangar.LocalHangarStore(root).Read(owner), new Hangar.LocalHangarStore(root))
            {
                PickerFor = desktop.LogoPicker is null ? static path => new Communities.RequestPathLogoPicker(path) : null,
                Media = composition.Own(new Hangar.HangarMediaClient(settings.RelayOrigin)),
                Bearer = () => account.Host?.CurrentSession?.AccessToken,
            },
            static name => Hangar.HangarImageDraftBridge.Requests.Contains(name), Hangar.HangarImageDraftBridge.Capability);
        // Community notifications: with a desktop to show them on, the signed-in account's community
        // feed is read every 15 seconds and a new announcement, chat message or admission request
        // becomes a card under the notification settings and each community's policy.
        // A directory read confirms the communities it follows and leaving one revokes it.
        if (desktop.Notifications is { } desktopCards && account.Host is { } communities)
        {
            var communityNotifications = composition.Own(new CommunityNotificationRuntime(communities, () => account.NativeNotificationOwner!,
                new CommunityDesktopSink(notifications, new NotificationCardPreferencesStore(root), desktopCards, Generation).PresentAsync,
                announcements: new AnnouncementNotificationObserver(new AnnouncementObservationStore(root),
                    policies: notifications.Policies.Read)));
            communities.CommunityDirectoryRead += communityNotifications.ConfirmCommunityDirectory;
            communities.CommunityLeft += communityNotifications.RevokeCommunity;
            communityNotifications.Start();
        }
        // The missions and blueprints catalogue: public reads on the game web API while the device
        // is online. Its reader takes an HTTPS origin only; under any other API base it has none.
        var catalog = settings.ApiBase.Scheme == Uri.UriSchemeHttps
            ? composition.Own(new Catalog.FenlariaCatalogReader(settings.ApiBase, network: () => account.DeviceNetwork)) : null;
        composition.Route(new Catalog.CatalogBridgeDispatcher(catalog, Generation), Catalog.CatalogBridgeDispatcher.Handles,
            Catalog.CatalogBridgeDispatcher.Capabilities);
        // The marketplace: its public reads on the game web API (HTTPS, or this machine), and the
        // signed-in trader's listings, contracts, trades and records through the account host, the
        // local preferences and trade notices (in-app, and desktop cards) under the notification settings.
        var market = settings.ApiBase.Scheme == Uri.UriSchemeHttps || settings.ApiBase.IsLoopback
            ? composition.Own(new Marketplace.FenlariaMarketplaceReader(settings.ApiBase)) : null;
        composition.Route(new Marketplace.MarketplaceBridgeDispatcher(market, Generation, new(settings.ApiBase, () => account.Host,
                new Marketplace.MarketplacePreferencesStore(root), () => notifications.InspectLocalSetup(), native.SocialNotification,
                static () => CultureInfo.CurrentUICulture.Name, desktop.Notifications)),
            Marketplace.MarketplaceBridgeDispatcher.Handles, [.. Marketplace.MarketplaceBridgeDispatcher.Capabilities]);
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
        // The host stops: friends are told the account went offline and both privacy lanes are
        // withdrawn while the account host still runs.
        if (_owned.OfType<NativeAccountRuntimeBinding>().FirstOrDefault() is { } native)
            await native.StopPrivacyPublicationAsync().ConfigureAwait(false);
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            if (_owned[i] is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else if (_owned[i] is IDisposable disposable) disposable.Dispose();
        }
        _owned.Clear();
    }
}
