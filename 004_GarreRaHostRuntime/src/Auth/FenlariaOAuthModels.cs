using GarreRa.Core.Identity;

namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// Internal ownership sentinel for reliable OAuth cancellation-during-exchange handling.
/// </summary>
internal sealed class OAuthAuthorizationDeniedException
    : InvalidOperationException
{
    /// <summary>
    /// Initializes a new instance of the OAuthAuthorizationDeniedException class.
    /// </summary>
    public OAuthAuthorizationDeniedException()
        : base("FENLARIA authorization was declined.")
    {
    }
}

/// <summary>
/// Final logout failure after remote revocation attempted local persistence compensation.
/// </summary>
public sealed class FenlariaLocalCredentialRetirementException
    : Exception
{
    /// <summary>
    /// Initializes a new instance of the FenlariaLocalCredentialRetirementException class.
    /// </summary>
    /// <param name="inner">Underlying exception.</param>
    public FenlariaLocalCredentialRetirementException(Exception inner)
        : base("Local credential retirement did not complete.", inner)
    {
    }
}

/// <summary>
/// Remote revocation was not accepted. For placeholder mode or serialized 501, local removal still succeeds.
/// </summary>
public sealed class FenlariaRemoteRevocationException
    : HttpRequestException
{
    /// <summary>
    /// Initializes a new instance of the FenlariaRemoteRevocationException class.
    /// </summary>
    /// <param name="inner">Remote HTTP failure.</param>
    public FenlariaRemoteRevocationException(HttpRequestException inner)
        : base("Remote revocation failed after local retirement committed.", inner)
    {
    }
}

/// <summary>
/// Refresh failed transiently (backend/network) without proving revocation.
/// </summary>
public sealed class FenlariaRefreshTemporarilyUnavailableException
    : HttpRequestException
{
    /// <summary>
    /// Initializes a new instance of the FenlariaRefreshTemporarilyUnavailableException class.
    /// </summary>
    /// <param name="message">Context message.</param>
    public FenlariaRefreshTemporarilyUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Authenticated fenlaria-OS session used by GarreRa Fusion IPC.
/// </summary>
public sealed record FenlariaOAuthSession(
    string AuthorityId,
    string Subject,
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string[] Capabilities,
    bool GameIdentityVerified = false,
    string? CorrelationId = null,
    string? GameIdentityHandle = null,
    FenlariaGameIdentityStatus GameIdentityStatus = FenlariaGameIdentityStatus.Missing,
    string? GameIdentityNormalizedHandle = null,
    string? GameIdentityVerificationMethod = null,
    DateTimeOffset? GameIdentityVerifiedAt = null,
    FenlariaOverlayEntitlementSnapshot? OverlayEntitlements = null)
{
    /// <summary>
    /// Gets session-local credential identity used to guard compare-and-swap mutations.
    /// </summary>
    public Guid CredentialVersion { get; internal init; } = Guid.NewGuid();

    /// <summary>
    /// Gets the identity state that maps a pre-`v0.7.4` session to safe first-use reauthorization.
    /// </summary>
    public FenlariaGameIdentitySnapshot AuthoritativeGameIdentity
        => new(
            GameIdentityStatus != FenlariaGameIdentityStatus.Missing
                ? GameIdentityStatus
                : GameIdentityVerified
                    ? FenlariaGameIdentityStatus.Verified
                    : FenlariaGameIdentityStatus.Missing,
            GameIdentityHandle,
            GameIdentityNormalizedHandle);

    /// <summary>
    /// True only when the resolved status is Unverified, Malformed or ProviderError and the session
    /// lacks the "game_identity.verify" capability; the `or` pattern binds tighter than
    /// `&amp;&amp;`, so the capability check applies to all three statuses. Missing and Verified
    /// never trigger it. Because the status comes from AuthoritativeGameIdentity, a session with
    /// status Missing but GameIdentityVerified set resolves to Verified, and one with neither set
    /// stays Missing, so neither case asks for reauthorization. The capability match is ordinal, so
    /// a differently cased entry does not count.
    /// </summary>
    internal bool RequiresFirstUseGameIdentityReauthorization =>
        AuthoritativeGameIdentity.Status is
            FenlariaGameIdentityStatus.Unverified or
            FenlariaGameIdentityStatus.Malformed or
            FenlariaGameIdentityStatus.ProviderError &&
        !Capabilities.Contains("game_identity.verify", StringComparer.Ordinal);

    /// <summary>
    /// Gets active fail-closed overlay entitlements from the session snapshot.
    /// </summary>
    public IReadOnlyList<string> ActiveOverlayEntitlements =>
        OverlayEntitlements?.ResolveActive(DateTimeOffset.UtcNow) ?? Array.Empty<string>();
}
