/*
 * Holds an environment, authority and subject triple, plus a lease that pairs such an identity
 * with a generation number.
 */
using System;
using System.Collections.Concurrent;

namespace GarreRa.HostRuntime.Auth;

internal readonly record struct FenlariaRuntimeRecoveryIdentity(
    string Environment,
    string AuthorityId,
    string Subject)
{
    /// <summary>
    /// Trims and lower-cases each part with invariant casing, so " Alpha " and "alpha" give equal
    /// records; a null part throws here.
    /// </summary>
    internal FenlariaRuntimeRecoveryIdentity Normalize() => new(
        Environment.Trim().ToLowerInvariant(),
        AuthorityId.Trim().ToLowerInvariant(),
        Subject.Trim().ToLowerInvariant());

    /// <summary>
    /// Needs no normalization, so calling it before Normalize screens out null parts that would
    /// otherwise throw.
    /// </summary>
    internal bool IsValid =>
        !string.IsNullOrWhiteSpace(Environment)
        && !string.IsNullOrWhiteSpace(AuthorityId)
        && !string.IsNullOrWhiteSpace(Subject);
}

/// <summary>Lease bound to one recovered identity.</summary>
internal readonly record struct FenlariaRuntimeRecoveryLease(
    long Generation,
    FenlariaRuntimeRecoveryIdentity Identity);
