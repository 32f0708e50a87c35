namespace GarreRa.Core.Organizations;

/// <summary>
/// Outcome of one authorization check with its reason code. GrantId names the grant that allowed
/// it and is null when no grant was involved.
/// </summary>
public sealed record OrganizationAuthorizationDecision(
    OrganizationAuthorizationOutcome Outcome,
    string Reason,
    string? GrantId = null);
