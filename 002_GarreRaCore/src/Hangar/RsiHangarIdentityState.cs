/*
 * Result of checking the hangar reader's identity against the application's identity.
 */
namespace GarreRa.Core.Hangar;

public enum RsiHangarIdentityState
{
    Matched,
    ApplicationIdentityUnavailable,
    ReaderIdentityUnavailable,
    ReaderIdentityAmbiguous,
    Mismatch
}
