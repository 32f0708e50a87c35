/*
 * Problems a hangar scan can report, with None as the zero default.
 */
namespace GarreRa.Core.Hangar;

public enum HangarScanIssue
{
    None,
    InvalidObservation,
    Filtered,
    UnconfirmedEmpty,
    PaginationChanged,
    MissingPaginationProof,
    DuplicatePledge,
    PageChanged,
    LimitExceeded
}
