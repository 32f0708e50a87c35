/*
 * Whether an organization membership is current, not current, or unavailable.
 */
namespace GarreRa.Core.Organizations;

public enum OrganizationMembershipState
{
    Current,
    NotCurrent,
    Unavailable
}
