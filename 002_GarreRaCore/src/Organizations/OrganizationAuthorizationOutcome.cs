/*
 * Possible results of an organization authorization decision, with Allowed as zero.
 */
namespace GarreRa.Core.Organizations;

public enum OrganizationAuthorizationOutcome
{
    Allowed,
    Denied,
    Unavailable,
    Invalid,
    Conflict
}
