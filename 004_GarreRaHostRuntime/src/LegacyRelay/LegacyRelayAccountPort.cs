/*
 * A port to the legacy relay that establishes access for a session against an expected legacy
 * account id, reads the player's own profile, and resets.
 */
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.LegacyRelay;

internal interface ILegacyRelayAccountPort
{
    Task<LegacyRelayAccessState> EstablishAsync(
        FenlariaOAuthSession session,
        string expectedLegacyAccountId,
        CancellationToken cancellationToken);

    Task<LegacyRelayProfileReadResult> ReadOwnProfileAsync(
        FenlariaOAuthSession session,
        string expectedLegacyAccountId,
        CancellationToken cancellationToken);

    void Reset();
}

/// <summary>
/// Ready is 0, so an unset access state reads as Ready.
/// </summary>
internal enum LegacyRelayAccessState
{
    Ready,
    Unavailable,
    AuthorizationRequired,
    AccountMismatch,
    NotEstablished,
    Migrated
}
