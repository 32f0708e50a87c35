namespace GarreRa.Core.Identity;

public static class IdentityBindingPolicy
{
    /// <summary>
    /// A game name is 2 to 64 characters of ASCII letters, digits, '-' or '_', so it can hold no
    /// whitespace, quotes or control characters. Null fails.
    /// </summary>
    public static bool IsValidGameName(string? value) =>
        value is { Length: >= 2 and <= 64 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Binds the account's game identity to the handle this device knows. Only a verified identity
    /// binds, and then only to the same handle; with no local handle the account alone is bound.
    /// </summary>
    public static IdentityBindingDecision Evaluate(FenlariaGameIdentitySnapshot identity, string? localHandle) =>
        new(identity.Status switch
        {
            FenlariaGameIdentityStatus.Verified when localHandle is null
                || string.Equals(identity.CanonicalHandle, localHandle.Trim().ToLowerInvariant(), StringComparison.Ordinal)
                => IdentityVerificationState.Verified,
            FenlariaGameIdentityStatus.Verified => IdentityVerificationState.Mismatched,
            FenlariaGameIdentityStatus.Pending => IdentityVerificationState.Pending,
            FenlariaGameIdentityStatus.ReverifyRequired => IdentityVerificationState.ReverifyRequired,
            FenlariaGameIdentityStatus.Revoked => IdentityVerificationState.Revoked,
            FenlariaGameIdentityStatus.Unverified or FenlariaGameIdentityStatus.Missing => IdentityVerificationState.NotChecked,
            _ => IdentityVerificationState.Unavailable,
        });
}
