using System.Text.Json.Serialization;

namespace GarreRa.Core.Organizations;

/// <summary>
/// Defines one current capability grant row.
/// </summary>
/// <param name="Id">Stable grant identifier.</param>
/// <param name="Version">Grant row version.</param>
/// <param name="Scope">Organization and namespace scope.</param>
/// <param name="Subject">Subject receiving the capability set.</param>
/// <param name="MembershipEpoch">Subject membership epoch bound to the grant.</param>
/// <param name="RoleKey">Stable role identifier.</param>
/// <param name="RolePermissionVersion">Grant-time role version.</param>
/// <param name="Ceiling">Exact current grant ceiling.</param>
/// <param name="ParentGrantId">Parent grant identifier for derived grants.</param>
/// <param name="ParentGrantVersion">Parent grant version for derived grants.</param>
/// <param name="RootActivationId">Shared root activation id for derived root-branch grants.</param>
/// <param name="RootActivationVersion">Root activation version for derived root-branch grants.</param>
/// <param name="Revoked">Whether this grant row is revoked.</param>
/// <param name="ExpiresAt">Optional bounded expiration.</param>
public sealed record OrganizationGrant(
    string Id,
    long Version,
    OrganizationAuthorizationScope Scope,
    string Subject,
    string MembershipEpoch,
    string RoleKey,
    int RolePermissionVersion,
    IReadOnlyList<OrganizationCapabilityPermission> Ceiling,
    string? ParentGrantId = null,
    long? ParentGrantVersion = null,
    string? RootActivationId = null,
    long? RootActivationVersion = null,
    bool Revoked = false,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// Defines one bounded organization authorization state snapshot.
/// </summary>
/// <param name="ReadState">Read state proving completeness.</param>
/// <param name="Revision">Authorization-state revision.</param>
/// <param name="Scope">Required current scope.</param>
/// <param name="Activations">Visible compact root activation cells.</param>
/// <param name="Roles">Visible compact role definitions.</param>
/// <param name="Grants">Visible grant rows.</param>
/// <param name="RankPermissions">Compatibility-window compact rank permission rows.</param>
public sealed record OrganizationAuthorizationSnapshot(
    OrganizationPolicyReadState ReadState,
    long Revision,
    OrganizationAuthorizationScope? Scope = null,
    IReadOnlyList<OrganizationRootActivation>? Activations = null,
    IReadOnlyList<OrganizationRoleDefinition>? Roles = null,
    IReadOnlyList<OrganizationGrant>? Grants = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<OrganizationRankPermission>? RankPermissions = null);

/// <summary>
/// Defines one caller-supplied authorization context.
/// </summary>
/// <param name="Actor">Actor evidence.</param>
/// <param name="Root">Governing root evidence.</param>
/// <param name="Policy">Authorization snapshot.</param>
/// <param name="Now">Evaluation timestamp.</param>
/// <param name="RequiredMembers">Additional membership evidence for all-subject range checks.</param>
/// <param name="RequiredRoots">Additional root evidence for mixed-root range checks.</param>
public sealed record OrganizationAuthorizationContext(
    OrganizationMembershipEvidence Actor,
    OrganizationRootEligibilityEvidence Root,
    OrganizationAuthorizationSnapshot Policy,
    DateTimeOffset Now,
    IReadOnlyList<OrganizationMembershipEvidence>? RequiredMembers = null,
    IReadOnlyList<OrganizationRootEligibilityEvidence>? RequiredRoots = null);
