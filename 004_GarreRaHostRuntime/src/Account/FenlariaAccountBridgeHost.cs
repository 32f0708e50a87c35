using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Sessions;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The account host of one platform environment. It signs in through <see cref="OAuthPkceClient"/>
/// (the browser, the loopback redirect and the token exchange), keeps the refresh token in the
/// environment's <see cref="WindowsTokenVault"/>, restores that session after a restart on the
/// first account read, and claims the relay's one-active-device session for the signed-in account.
/// Every sign-in, restore and sign-out advances the generation and raises
/// <see cref="AccountChanged"/>. Areas this host does not serve yet answer
/// bridge.capability_unavailable.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IAccountBridgeHost, IAccountBridgeCurrentProjection, IDisposable
{
    private readonly object _gate = new();
    private readonly AccountGenerationSequence _generations = new();
    private readonly OAuthPkceClient _client;
    private readonly WindowsTokenVault _vault;
    private readonly LegacyRelay.LegacyRelayClient _legacy;
    private readonly LegacyPasswordRecoveryClient _recovery;
    private readonly LegacyMigrationCredentialStore _legacyCredentials;
    private readonly Action<Uri> _openBrowser;
    private readonly Uri _rsiProfile;
    private readonly RelayDeviceSession _device;
    private readonly AchievementIdeaClient _ideas;
    private readonly SemaphoreSlim _restoreGate = new(1, 1);
    private long _generation;
    private FenlariaSignedInAccount? _account;
    private BridgeAccountContext? _context;
    private bool _restoreSettled;
    private bool _restored;
    private FenlariaCredentialRetirementStamp? _retired;
    private CancellationTokenSource? _login;
    private bool _disposed;

    /// <summary>
    /// <paramref name="openBrowser"/> opens the sign-in pages and <paramref name="rsiProfile"/>,
    /// the RSI profile settings page where the player puts an identity code.
    /// </summary>
    internal FenlariaAccountBridgeHost(string root, FenlariaEnvironmentSettings settings, Action<Uri> openBrowser, Uri rsiProfile,
        HttpMessageHandler? handler = null)
    {
        Settings = settings;
        _openBrowser = openBrowser;
        _rsiProfile = rsiProfile;
        _vault = new WindowsTokenVault(Path.Combine(root, settings.TokenVaultFileName));
        _client = new(settings, _vault, openBrowser, handler);
        // The device identifier belongs to this process only: another run is another device.
        _device = new(settings.RelayOrigin, Guid.NewGuid().ToString("N"));
        _legacy = new(settings.RelayOrigin, _device.CreateHandler());
        _social = new(settings.RelayOrigin, _device.CreateHandler());
        _realtime = new(settings.RelayOrigin);
        // The live activity goes to friends as the player's presence visibility on this device
        // allows; the relay's friend sharing settings choose its fields.
        var privacy = new Privacy.LocalPrivacyStore(root);
        _sharing = new(this, PublicationInput, static () => true, () => privacy.ReadVisibility().Visibility);
        StartPrivacyPublication(privacy);
        _recovery = new(_legacy.Http);
        _ideas = new(settings.RelayOrigin, _device.CreateHandler());
        _legacyCredentials = new(root);
        _imports = new(new Profiles.LocalPersonalProfileStore(root), new Hangar.LocalHangarStore(root));
        _offline = new(root);
        _hangar = new(root);
        _aliases = new(root);
        _generation = 1;
        _generations.Observe(_generation);
        StartGameplayTimePublication(root);
    }

    internal FenlariaEnvironmentSettings Settings { get; }
    internal OAuthPkceClient Client => _client;

    public long Generation => Interlocked.Read(ref _generation);

    public BridgeAccountContext? CurrentContext
    {
        get { lock (_gate) return _context; }
    }

    /// <summary>
    /// The signed-in session, or null.
    /// </summary>
    internal FenlariaOAuthSession? CurrentSession
    {
        get { lock (_gate) return _account?.Session; }
    }

    public event Action<long>? AccountChanged;

    /// <summary>
    /// Raised with the generation that is ending when another device claimed this account's relay
    /// session; this device is signed out right after.
    /// </summary>
    internal event Action<long>? SessionReplaced;

    /// <summary>
    /// Raised when a read that asked to see the restore waits for a stored session to be restored,
    /// with the account this device last showed as the offline account store kept it.
    /// </summary>
    internal event Action<long, object>? RestoreDisplay;

    public bool SupportsConcurrentReads => false;

    internal const string SessionCapability = "account.session.v1";

    /// <summary>
    /// The requests of the areas this host serves; the start routes these names to the account and
    /// no other name reaches the dispatcher.
    /// </summary>
    internal static readonly IReadOnlySet<string> EnabledRequests = new HashSet<string>(StringComparer.Ordinal)
    {
        "account.getCurrent", "account.login", "account.cancelLogin", "account.logout",
        GameIdentityBridge.RequestCode, GameIdentityBridge.Verify, GameIdentityBridge.OpenProfile, "gameIdentity.getPolicy",
        "gameIdentity.prepareHandleChange", "gameIdentity.confirmHandleChange", "gameIdentity.cancelHandleChange", "account.refreshRsiData",
        "account.loginLegacy", "account.sendPasswordResetCode", "account.confirmPasswordReset", "account.getCompatibilityState",
        "account.linkLegacyAccount", "account.createCompatibilityIdentity", "account.redeemLegacyEntitlements",
        "account.migration.status", "account.migration.retry", "account.migration.acknowledge",
        "personalProfile.migrationPreview", "personalProfile.migrationConfirm", "personalProfile.migrationStatus",
        "profile.getSelf", "profile.getDisplayData", "profile.readDisplayCache", "profile.getTimeZoneDirectory",
        "profile.patchPreferences", "profile.clearLocalCache", "personalProfile.getSelf", "personalProfile.updateSelf",
        "personalProfile.updatePresentation", "personalProfile.readAccountFacts", "personalProfile.readVisibility",
        "personalProfile.saveVisibility", "personalProfile.readBackground", "personalProfile.saveBackground",
        "account.readAvatar", "account.updateAvatar", "account.updateCallSign",
        "users.profile", "users.social", "communities.memberPersonalProfile",
        "notificationInbox.read", "notificationInbox.markRead", "accountSafety.read", "accountSafety.appeal",
        "account.supportRead", "account.supportClaim", "account.achievementIdeaSubmit",
        "officialFleet.getCurrent", "officialFleet.getIdentity", "officialFleet.getPublicProfile", "officialFleet.getMembers",
        "officialFleet.getRuntimeMembers", "officialFleet.readGovernanceContext", "officialFleet.governance.activate",
        "officialFleet.governance.revokeActivation", "officialFleet.updateRolePermissions", "officialFleet.readGovernanceOutcome",
        "officialFleet.writeRankPolicy", "officialFleet.readMemberRoles", "officialFleet.readRankPolicy", "officialFleet.assignRole",
        "officialFleet.revokeRole", "officialFleet.readGovernanceAudit", "officialFleet.readRoleTemplates", "officialFleet.manageRoleTemplates",
        "officialFleet.readRoleTemplateOutcome", "officialFleet.readAnnouncementEditor", "officialFleet.manageAnnouncements",
        "officialFleet.readAnnouncementOutcome", "officialFleet.communication", "officialFleet.rally", "officialFleet.wait",
        "officialFleet.waitRuntimeActivity", "officialFleet.ships", "officialFleet.shipImage", "officialFleet.reportShipImage",
        "officialFleet.shipImageReportStatus", "officialFleet.hangarSharing", "officialFleet.hangarSharingPage", "officialFleet.saveHangarSharing",
        "communities.read", "communities.execute", "communities.creationOptions", "communities.create", "communities.workspace",
        "communities.logs", "communities.deleteLog", "communities.disbandPreview", "communities.disband", "communities.chat",
        "communities.chatDetail", "communities.sendChat", "communities.markChatRead", "communities.announcements",
        "communities.announcementDetail", "communities.manageAnnouncements", "communities.ships", "communities.hangarSharing",
        "communities.saveHangarSharing", "communities.shipImage", "communities.reportShipImage", "communities.media",
        "communities.profile", "communities.saveProfile", "communities.admissions", "communities.manageAdmissions",
        "communities.roles", "communities.saveRoles", "communities.memberRole", "communities.saveMemberRole",
        "communities.memberRemoval", "communities.removeMember", "communities.ownershipTransfer", "communities.transferOwnership",
        "communities.ownershipExit", "communities.leaveWithSuccessor", "communities.previewInvite", "communities.acceptInvite",
        "communities.sendInvite", "communities.resumeInvite", "communities.invitationOutbox", "communities.wait",
        "friends.read", "friends.execute",
        "directMessages.read", "directMessages.send", "directMessages.markRead", "directMessages.privacyRead",
        "directMessages.privacyWrite", "friendRequests.privacyRead", "friendRequests.privacyWrite",
        "recentlyPlayed.privacyRead", "recentlyPlayed.privacyWrite", "social.wait",
        "partyRooms.getDirectory", "partyRooms.execute",
    };

    internal const string LegacyCapability = "account.legacy.v1";
    internal const string SocialCapability = "account.social.v1";
    internal const string PartyRoomsCapability = "account.partyRooms.v1";

    /// <summary>
    /// The capabilities of those areas, in the order the start advertises them.
    /// </summary>
    internal const string CommunitiesCapability = "communities.v1";

    internal static readonly string[] Capabilities = [SessionCapability, GameIdentityBridge.Capability, LegacyCapability,
        ProfileCapability, VisitorCapability, SafetyCapability, SupportCapability, IdeasCapability,
        OfficialFleetCapability, CommunitiesCapability, SocialCapability, PartyRoomsCapability,
    ];

    // ---- current ----

    /// <summary>
    /// Answers from memory once the stored session has been dealt with; before that the full
    /// read restores it.
    /// </summary>
    internal AccountBridgeSessionProjection? TryProjectCurrent(out CurrentProjectionReason reason)
    {
        lock (_gate)
        {
            reason = _disposed ? CurrentProjectionReason.hostDisposed
                : !_restoreSettled ? CurrentProjectionReason.restoreNotAttempted
                : CurrentProjectionReason.none;
            return reason == CurrentProjectionReason.none ? ProjectLocked() : null;
        }
    }

    AccountBridgeSessionProjection IAccountBridgeCurrentProjection.TryProjectCurrent() => TryProjectCurrent(out _)!;

    public async Task<AccountBridgeSessionProjection> GetCurrentAsync(CancellationToken token)
    {
        await RestoreAsync(token).ConfigureAwait(false);
        lock (_gate) return ProjectLocked();
    }

    private AccountBridgeSessionProjection ProjectLocked() => _account is { } account && _context is { } context
        ? new("signedIn", account.Session.DisplayName, account.AvatarUrl, null, account.MaskedAccount, context)
        : AccountBridgeSessionProjection.SignedOut;

    /// <summary>
    /// Restores the vault's active session once. A credential the platform refuses is gone, and
    /// this read reports account.reauthorization_required; an unreachable platform reports
    /// account.credential_temporarily_unavailable and the next read tries again.
    /// </summary>
    private async Task RestoreAsync(CancellationToken token)
    {
        lock (_gate) if (_restoreSettled || _disposed) return;
        await _restoreGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_gate) if (_restoreSettled || _disposed) return;
            if (_vault.LoadActiveAccountKey() is { } key)
                RestoreDisplay?.Invoke(Generation, RestoreDisplayPayload(key));
            var (outcome, account) = await _client.RestoreAsync(token).ConfigureAwait(false);
            FenlariaAuthDiagnostics.Write("oauth", "restore", outcome.ToString(), "environment=" + Settings.Environment);
            switch (outcome)
            {
                case FenlariaSessionRestoreOutcome.Restored:
                    await SignInAsync(account!, restored: true).ConfigureAwait(false);
                    return;
                case FenlariaSessionRestoreOutcome.CredentialTemporarilyUnavailable:
                    throw new FenlariaRefreshTemporarilyUnavailableException("The stored session could not be restored yet.");
                case FenlariaSessionRestoreOutcome.ReauthorizationRequired:
                    lock (_gate) _restoreSettled = true;
                    throw new AccountBridgeHostException("account.reauthorization_required");
                default:
                    lock (_gate) _restoreSettled = true;
                    return;
            }
        }
        finally { _restoreGate.Release(); }
    }

    // ---- sign-in and sign-out ----

    /// <summary>
    /// Signs in through the browser. account.cancelLogin, a declined authorization and the
    /// request's own cancellation all end it as a cancelled sign-in.
    /// </summary>
    public async Task<AccountBridgeSessionProjection> LoginAsync(CancellationToken token)
    {
        using var login = CancellationTokenSource.CreateLinkedTokenSource(token);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _login = login;
        }
        FenlariaSignedInAccount account;
        try
        {
            account = await _client.AuthorizeAsync(login.Token).ConfigureAwait(false);
        }
        catch (OAuthAuthorizationDeniedException)
        {
            throw new OperationCanceledException("The authorization was declined.");
        }
        finally
        {
            lock (_gate) if (ReferenceEquals(_login, login)) _login = null;
        }
        await SignInAsync(account, restored: false).ConfigureAwait(false);
        lock (_gate) return ProjectLocked();
    }

    public Task CancelLoginAsync()
    {
        CancellationTokenSource? login;
        lock (_gate) login = _login;
        try { login?.Cancel(); }
        catch (ObjectDisposedException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the session of <paramref name="context"/>: the relay session is released, the local
    /// credential retired and the remote one revoked. The device is signed out even when the
    /// platform could not be told; only a local credential that could not be retired fails the
    /// request.
    /// </summary>
    public async Task LogoutAsync(BridgeAccountContext context, CancellationToken token)
    {
        FenlariaSignedInAccount account;
        lock (_gate)
        {
            if (_account is null || _context != context) throw new AccountBridgeHostException("account.context_changed");
            account = _account;
        }
        await StopSharingAsync(token).ConfigureAwait(false);
        await _device.ReleaseAsync(token).ConfigureAwait(false);
        try
        {
            await _client.LogoutAsync(account.Session, token).ConfigureAwait(false);
        }
        catch (FenlariaRemoteRevocationException error)
        {
            FenlariaAuthDiagnostics.Write("oauth", "logout", "remote-revocation-failed", "status=" + (int?)(error.InnerException as HttpRequestException)?.StatusCode);
        }
        finally
        {
            SignOut(account);
        }
    }

    /// <summary>
    /// Adopts <paramref name="account"/> as the signed-in account and claims the relay session for
    /// it before the sign-in is reported, so this device owns the session from then on. A relay
    /// that cannot be reached does not keep the account from signing in; the session monitor
    /// claims it later.
    /// </summary>
    private async Task SignInAsync(FenlariaSignedInAccount account, bool restored)
    {
        var session = account.Session;
        var context = new BridgeAccountContext(Settings.Environment, session.AuthorityId, session.Subject);
        long generation;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _account = account;
            _context = context;
            _restoreSettled = true;
            _restored = restored;
            _retired = null;
            generation = _generations.Next(_generation);
            Interlocked.Exchange(ref _generation, generation);
        }
        RememberDisplay(account, context);
        _device.Start("account", () => _client.Current?.Session.AccessToken ?? "", () => OnReplaced(account));
        await _device.CheckAsync().ConfigureAwait(false);
        AccountChanged?.Invoke(generation);
    }

    private void SignOut(FenlariaSignedInAccount account)
    {
        long generation;
        lock (_gate)
        {
            if (!ReferenceEquals(_account, account)) return;
            _account = null;
            _context = null;
            _restored = false;
            _retired = null;
            generation = _generations.Next(_generation);
            Interlocked.Exchange(ref _generation, generation);
        }
        _device.Stop();
        _realtime.Stop();
        AccountChanged?.Invoke(generation);
    }

    /// <summary>
    /// Another device claimed this account's relay session: session.replaced is raised at the
    /// generation that ends, then this device signs out. The stored credential stays, so a later
    /// sign-in on this device claims the session back.
    /// </summary>
    private void OnReplaced(FenlariaSignedInAccount account) => _ = Task.Run(() =>
    {
        if (!IsCurrent(account)) return;
        FenlariaAuthDiagnostics.Write("relay", "device-session", "replaced", "");
        SessionReplaced?.Invoke(Generation);
        _client.Forget(account.Session);
        SignOut(account);
    });

    /// <summary>
    /// The identity facts of a session restored from an earlier run, at the current generation;
    /// null when no account is signed in or it was signed in during this run.
    /// </summary>
    internal FirstUseFenlariaIdentityFacts? RestoredFacts()
    {
        lock (_gate) return _restored && _account is { } account && _context is { } context
            ? new(context, Generation, account.Session) : null;
    }

    /// <summary>
    /// Stops the signed-in session of <paramref name="generation"/> for local mode: the relay session
    /// is released and the credential is retired in the vault, where it stays for the offline
    /// account; the session is not revoked. Returns the retirement stamp, or null when that session
    /// is no longer current.
    /// </summary>
    internal async Task<FenlariaCredentialRetirementStamp?> StopForLocalModeAsync(long generation)
    {
        FenlariaSignedInAccount account;
        lock (_gate)
        {
            if (_account is null || generation != Generation) return null;
            account = _account;
        }
        _gameplayTime.Invalidate();
        await StopSharingAsync(CancellationToken.None, shutdown: true).ConfigureAwait(false);
        await _device.ReleaseAsync().ConfigureAwait(false);
        var stamp = _vault.Retire(OAuthPkceClient.AccountKey(account.Session.AuthorityId, account.Session.Subject),
            () => IsCurrent(account) && generation == Generation);
        lock (_gate)
        {
            if (!ReferenceEquals(_account, account) || generation != Generation) return null;
            return _retired = stamp;
        }
    }

    /// <summary>
    /// The retirement stamp of the credential that local mode retired for <paramref name="context"/>
    /// at <paramref name="generation"/>.
    /// </summary>
    internal FenlariaCredentialRetirementStamp? RetiredCredential(BridgeAccountContext context, long generation)
    {
        lock (_gate) return _context == context && generation == Generation ? _retired : null;
    }

    private bool IsCurrent(FenlariaSignedInAccount account)
    {
        lock (_gate) return !_disposed && ReferenceEquals(_account, account);
    }

    /// <summary>
    /// The session of <paramref name="context"/>, or account.context_changed when another (or no)
    /// account is signed in.
    /// </summary>
    private FenlariaOAuthSession RequireSession(BridgeAccountContext context)
    {
        lock (_gate)
            return _account is { } account && _context == context
                ? account.Session
                : throw new AccountBridgeHostException("account.context_changed");
    }

    private static Task<T> Unavailable<T>() =>
        Task.FromException<T>(new AccountBridgeHostException("bridge.capability_unavailable"));

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _login?.Cancel();
        }
        _sharing.Dispose();
        _publication.Dispose();
        _gameplayTime.Dispose();
        _legacy.Dispose();
        _ideas.Dispose();
        _appearanceProgress?.Dispose();
        _communities?.Dispose();
        _social.Dispose();
        _realtime.Dispose();
        _device.Dispose();
        _client.Dispose();
    }
}
