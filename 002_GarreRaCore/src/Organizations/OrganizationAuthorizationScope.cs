namespace GarreRa.Core.Organizations;

/// <summary>
/// Organization and namespace scope. Compared by value, so two scopes match only when all three
/// fields are equal.
/// </summary>
public sealed record OrganizationAuthorizationScope(
    string AuthorityNamespace,
    long OrganizationId,
    string Sid);
