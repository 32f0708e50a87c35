namespace GarreRa.Core.Organizations;

/// <summary>
/// Observed membership of one subject in a scope, valid from ObservedAt until ValidUntil.
/// </summary>
public sealed record OrganizationMembershipEvidence(
    OrganizationMembershipState State,
    string Subject,
    OrganizationAuthorizationScope Scope,
    string MembershipEpoch,
    string SourceDefinition,
    DateTimeOffset ObservedAt,
    DateTimeOffset ValidUntil);
