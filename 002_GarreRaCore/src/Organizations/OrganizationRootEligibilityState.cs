/*
 * Root eligibility states from unconfigured to eligible, with Unconfigured as the zero default.
 */
namespace GarreRa.Core.Organizations;

public enum OrganizationRootEligibilityState
{
    Unconfigured,
    Unavailable,
    Ineligible,
    NotCurrent,
    Eligible
}
