/*
 * Status values for a game identity check, with Unverified as the zero default.
 */
namespace GarreRa.Core.Identity;

public enum FenlariaGameIdentityStatus
{
    Unverified,
    Pending,
    Verified,
    ReverifyRequired,
    Revoked,
    Missing,
    Malformed,
    ProviderError,
    Unknown
}
