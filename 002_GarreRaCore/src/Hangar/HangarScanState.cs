/*
 * Lifecycle states of a hangar scan, with Collecting as the zero default.
 */
namespace GarreRa.Core.Hangar;

public enum HangarScanState
{
    Collecting,
    VerifyingFirstPage,
    Complete,
    NeedsReview,
    Invalid,
    Cancelled,
    TimedOut
}
