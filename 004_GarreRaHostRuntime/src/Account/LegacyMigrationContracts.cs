/*
 * Holds the results of a legacy password login and an entitlement lookup. Each result pairs a
 * string outcome with optional data, and the attempt class wraps a login result together with
 * whatever account data came with it.
 */
namespace GarreRa.HostRuntime.Account;

using GarreRa.Core.Identity;
using GarreRa.HostRuntime.Auth;

/// <summary>
/// RetryAfterSeconds is zero when the caller does not give a value.
/// </summary>
internal sealed record LegacyPasswordLoginResult(
    int SchemaVersion,
    string Outcome,
    int RetryAfterSeconds = 0);

internal sealed class LegacyPasswordLoginAttempt
{
    /// <summary>
    /// Only the result is required; every other argument defaults to null, so an attempt can carry
    /// just its result.
    /// </summary>
    public LegacyPasswordLoginAttempt(
        LegacyPasswordLoginResult result,
        LegacyMigrationCredential? credential = null,
        string? displayName = null,
        FenlariaGameIdentitySnapshot? identity = null,
        string? avatarImageData = null,
        FenlariaOverlayEntitlementSnapshot? entitlements = null)
    {
        Result = result;
        Credential = credential;
        DisplayName = displayName;
        Identity = identity;
        AvatarImageData = avatarImageData;
        Entitlements = entitlements;
    }

    internal LegacyPasswordLoginResult Result { get; }
    internal LegacyMigrationCredential? Credential { get; }
    internal string? DisplayName { get; }
    internal FenlariaGameIdentitySnapshot? Identity { get; }
    internal string? AvatarImageData { get; }
    internal FenlariaOverlayEntitlementSnapshot? Entitlements { get; }
}

/// <summary>
/// Snapshot defaults to null, so an outcome can be built without entitlement data.
/// </summary>
internal sealed record LegacyEntitlementResult(
    string Outcome,
    FenlariaOverlayEntitlementSnapshot? Snapshot = null);
