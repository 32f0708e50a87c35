/*
 * Root-level organization controls: activate, recover, delegate, or repair.
 */
namespace GarreRa.Core.Organizations;

public enum OrganizationRootControl
{
    Activate,
    Recover,
    Delegate,
    Repair
}
