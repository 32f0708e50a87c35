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
    /// <paramref name="celebrations"/> shows the achievement cards; the Windows desktop passes its
    /// own, a host without it none.
    /// </summary>
    internal static HostComposition Create(HostSettings settings, Achievements.IAchievementCelebrationSink? celebrations = null)
    {
        var composition = new HostComposition();
        var root = Path.GetFullPath(settings.DataRoot);
        NativeAccountRuntimeBinding? native = null;
        long Generation() => native?.Generation ?? -1;

        var application = composition.Own(new ApplicationPreferencesBridgeDispatcher(root, Generation));
        var notifications = composition.Own(new NotificationSettingsBridgeDispatcher(root, Generation));
        var overlay = composition.Own(new OverlayBridgeDispatcher(root, Generation));
        var reminder = composition.Own(new ContinuousPlayReminderRuntime(root, Generation, Presence.SharedGameProcesses.Startup));
        composition.Own(new ContinuousPlayReminderDriver(reminder));
        // The account host signs in to the platform at the settings' API base and claims the relay
        // session at its origin; sign-in pages open in the browser the settings name.
        var environment = FenlariaEnvironmentSettings.For(settings.ApiBase, settings.RelayOrigin);
        var openUrl = settings.OpenUrl ?? ExternalBrowser.Opener(settings.BrowserCommand);
        FenlariaAccountBridgeHost? accountHost = null;
        var account = composition.Own(AccountBridgeRuntime.CreateRoot(root,
            new FirstUseOwners(application, overlay, notifications, reminder),
            () => accountHost = new FenlariaAccountBridgeHost(root, environment, openUrl, settings.RsiProfileUrl)));
        native = composition.Own(new NativeAccountRuntimeBinding(account));
        var mode = account.FirstUseMode!;
        composition.Generation = Generation;

        // The front end's executable is not known to this host, so no installer source is read.
        var startup = new FirstUseStartupReader(root, static () => null);
        // An installed business owner gets the services of this host; there are none to add yet.
        var business = new AccountBridgeRuntime.NativeBusinessComposition(static _ => { });
        composition.Route(new FirstUseStartupBridgeDispatcher(startup, Generation),
            static name => name == FirstUseStartupBridgeDispatcher.ReadRequest, FirstUseStartupBridgeDispatcher.Capability);
        composition.Route(new FirstUseBridgeDispatcher(root, account, native, startup, new NoDialogLogPicker(), business.Configure,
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
        composition.Route(new NativeOverlayObservationBridgeDispatcher(new UnavailableNativeOverlayReader(), Generation),
            static name => name == NativeOverlayObservationBridgeDispatcher.ReadRequest, NativeOverlayObservationBridgeDispatcher.Capability);
        composition.Route(application, ApplicationPreferencesBridgeDispatcher.Handles, ApplicationPreferencesBridgeDispatcher.Capability);
        composition.Route(notifications, NotificationSettingsBridgeDispatcher.Handles, NotificationSettingsBridgeDispatcher.Capability);
        composition.Route(native.CreateNotificationPolicyDispatcher(notifications), NotificationPolicyBridgeDispatcher.Handles,
            NotificationPolicyBridgeDispatcher.Capability);
        composition.Route(overlay, OverlayBridgeDispatcher.Handles, OverlayBridgeDispatcher.Capability);
        composition.Route(reminder, ContinuousPlayReminderRuntime.Handles, ContinuousPlayReminderRuntime.Capability);
        // No global hotkey runtime on this host: the desktop part brings one on Windows.
        composition.Route(new MenuHotkeyBridgeDispatcher(root, native), MenuHotkeyBridgeDispatcher.Handles, MenuHotkeyBridgeDispatcher.Capability);
        // The overlay workspace's own requests, advertised under their own capability.
        composition.Route(overlay, static name => name is OverlayBridgeDispatcher.WorkspaceReadRequest or OverlayBridgeDispatcher.WorkspaceMutateRequest,
            OverlayBridgeDispatcher.WorkspaceCapability);
        // Tools that read the game on this device: the key bindings beside the selected game log.
        composition.Route(new KeyBindingsBridgeDispatcher(root, () => SelectedGameLog(root), Generation),
            static name => KeyBindingsBridgeDispatcher.Capabilities.Contains(name), [.. KeyBindingsBridgeDispatcher.Capabilities]);
        // The executive hangar schedule from the game web API; this start has no desktop card sink
        // and no in-game overlay sink (those come with the Windows desktop), so its notices have
        // nowhere to show and the overlay requests answer unavailable.
        var execHangar = composition.Own(new ExecHangarRuntime(root, composition.Own(new ExecHangarConfigClient(settings.ApiBase)),
            new ExecHangarNoticeSender(null).DeliverAsync, game: Presence.SharedGameProcesses.Session, network: account.DeviceNetwork));
        composition.Own(new ExecHangarDriver(execHangar));
        composition.Route(new ExecHangarBridgeDispatcher(execHangar, Generation),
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
        composition.Own(new LocalGameEventFeed(journal, Presence.SharedGameProcesses.Session, () => SelectedGameLog(root, listening: true)));
        // The signed-in account's achievements, awarded from the journal's rows.
        composition.ComposeAchievements(root, settings, account, accountHost, journal, celebrations);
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
