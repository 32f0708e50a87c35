/*
 * Identity verification states, with AwaitingGameIdentity as the zero default; Mismatch,
 * Mismatched, ReverifyRequired and ReverificationRequired are separate values.
 */
namespace GarreRa.Core.Identity;

public enum IdentityVerificationState
{
    AwaitingGameIdentity,
    BindingRequired,
    VerificationPending,
    Verified,
    Mismatch,
    ReverificationRequired,
    Revoked,
    Unavailable,
    Mismatched,
    NotChecked,
    Pending,
    ReverifyRequired
}
