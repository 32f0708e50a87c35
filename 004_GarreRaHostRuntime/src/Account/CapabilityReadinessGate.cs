/*
 * Declares the shared contracts of the account bridge: a schema version, dispatch priorities, read
 * phases, the reasons a current projection can be withheld, and the interfaces for optional reader
 * capabilities. The capability interfaces cover concurrent resource reads, staged profile reads,
 * fleet profile reads, legacy compatibility and current session projection.
 */
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal static class AccountBridgeSchema
{
    /// <summary>
    /// A const is copied into every assembly that references it at compile time, so those
    /// assemblies must be rebuilt to see a change to this value.
    /// </summary>
    internal const int Version = 1;
}

/// <summary>
/// The members take the values 0 to 2 in declared order, so default(AccountDispatchPriority) is
/// Background.
/// </summary>
internal enum AccountDispatchPriority
{
    Background,
    Normal,
    Foreground
}

internal enum AccountReadPhase
{
    DispatchWait,
    DispatchWork,
    Restore,
    LocalOwner,
    Participation,
    Projection
}

/// <summary>
/// Unlike the other enums, the member names are lowercase. none is 0 and is therefore the default
/// value.
/// </summary>
internal enum CurrentProjectionReason
{
    none,
    pendingEvents,
    projectionUnsupported,
    hostDeclined,
    gateDisposed,
    gateBarrierRunning,
    gateNonReorderableQueued,
    noLastFull,
    hostDisposed,
    businessStartupDeferred,
    restoreNotAttempted,
    reauthRequired,
    credentialTemporary,
    legacyUnavailable,
    participantLoopOff,
    ageNegative,
    ageExpired,
    ownerContextMissing,
    ownerBindingMissing,
    ownerAuthenticationChanged,
    ownerGenerationChanged,
    ownerStale,
    projectionChanged
}

internal interface IAccountBridgeConcurrentResourceReads
{
    bool SupportsConcurrentResourceReads { get; }
}

internal interface IAccountBridgeStagedProfileReader
{
    /// <summary>
    /// This is the only synchronous member of the interface; the profile and time-zone reads below
    /// both return tasks.
    /// </summary>
    AccountBridgeProfileProjection ReadProfileDisplayCache(
        BridgeAccountContext context,
        CancellationToken token);

    Task<AccountBridgeProfileProjection> GetProfileDisplayDataAsync(
        BridgeAccountContext context,
        CancellationToken token);

    Task<IReadOnlyList<AccountBridgeTimeZone>> GetProfileTimeZoneDirectoryAsync(
        BridgeAccountContext context,
        CancellationToken token);
}

internal interface IAccountBridgeOfficialFleetProfileReader
{
    Task<AccountBridgeOfficialFleetPublicProfile> GetOfficialFleetPublicProfileAsync(
        BridgeAccountContext context,
        System.Text.Json.JsonElement payload,
        CancellationToken token);
}

internal interface IAccountCompatibilityCoordinator
{
    Task<AccountBridgeCompatibilityProjection> ReadAsync(
        FenlariaOAuthSession session,
        CancellationToken cancellationToken);

    Task<AccountBridgeCompatibilityProjection> LinkExistingAsync(
        FenlariaOAuthSession session,
        LegacyIdentityLinkPasswordCredential credential,
        CancellationToken cancellationToken);

    Task<AccountBridgeCompatibilityProjection> CreateCompatibilityIdentityAsync(
        FenlariaOAuthSession session,
        CancellationToken cancellationToken);
}

internal interface IAccountBridgeCurrentProjection
{
    AccountBridgeSessionProjection TryProjectCurrent();
}
