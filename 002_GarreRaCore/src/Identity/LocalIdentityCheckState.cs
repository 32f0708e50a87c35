/*
 * Local identity check result, with NotObserved as the zero default.
 */
namespace GarreRa.Core.Identity;

public enum LocalIdentityCheckState
{
    NotObserved,
    Match,
    Mismatch
}
