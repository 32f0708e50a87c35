/*
 * Whether an organization's policy could be read, with Available as zero.
 */
namespace GarreRa.Core.Organizations;

public enum OrganizationPolicyReadState
{
    Available,
    Unavailable
}
