/*
 * Lists the phases of a friends probe in declared order, from relay HTTP through to the host
 * boundary.
 */
namespace GarreRa.HostRuntime.Friends;

internal enum FriendsProbePhase
{
    RelayHttp,
    RelayProjection,
    DirectoryInitial,
    FenlariaIdentity,
    RelationshipRecheck,
    DirectoryProjection,
    HostBoundary
}
