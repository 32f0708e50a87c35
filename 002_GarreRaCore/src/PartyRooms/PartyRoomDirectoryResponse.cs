/*
 * Immutable record for a party-room directory reply, carrying room snapshots, a nullable current
 * room id, server time, two feature flags, a membership token and invitation lists.
 */
namespace GarreRa.Core.PartyRooms;

public sealed record class PartyRoomDirectoryResponse(
    PartyRoomSnapshot[] Rooms,
    string? CurrentRoomId,
    DateTimeOffset ServerTime)
{
    public bool SupportsHostTransfer { get; init; }
    public bool SupportsMembershipKeepalive { get; init; }
    public string? ViewerMembershipToken { get; init; }
    /// <summary>
    /// Both invitation lists start as empty arrays when an object initializer leaves them out.
    /// </summary>
    public PartyRoomInvitationSnapshot[] ReceivedInvitations { get; init; } =
        Array.Empty<PartyRoomInvitationSnapshot>();
    public PartyRoomInvitationSnapshot[] SentInvitations { get; init; } =
        Array.Empty<PartyRoomInvitationSnapshot>();
}
