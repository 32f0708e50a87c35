/*
 * Immutable records describing organization root eligibility evidence, root activations and role
 * definitions with per-capability and per-rank permission flags; as records, they compare by
 * value.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarreRa.Core.Organizations;

/// <summary>
/// Only State is required; every other field defaults to null, so evidence can carry just a state.
/// </summary>
public sealed record OrganizationRootEligibilityEvidence(
    OrganizationRootEligibilityState State,
    string? Basis = null,
    string? Subject = null,
    OrganizationAuthorizationScope? Scope = null,
    string? MembershipEpoch = null,
    string? ProofDefinition = null,
    DateTimeOffset? ObservedAt = null,
    DateTimeOffset? ValidUntil = null,
    int? RankValue = null,
    string? Reason = null);

/// <summary>
/// Revoked defaults to false, so a new activation starts unrevoked.
/// </summary>
public sealed record OrganizationRootActivation(
    string Id,
    long Version,
    string Subject,
    string MembershipEpoch,
    string Basis,
    string ProofDefinition,
    bool Revoked = false);

public sealed record OrganizationCapabilityPermission(
    string Capability,
    bool CanUse,
    bool CanDelegate);

public sealed record OrganizationRankPermission(
    int RankValue,
    bool Announcements,
    bool Rally,
    bool Audit);

/// <summary>
/// Record equality compares Permissions by list reference, not by its contents.
/// </summary>
public sealed record OrganizationRoleDefinition(
    string Key,
    OrganizationAuthorizationScope Scope,
    int PermissionVersion,
    long MetadataRevision,
    bool Enabled,
    IReadOnlyList<OrganizationCapabilityPermission> Permissions);
