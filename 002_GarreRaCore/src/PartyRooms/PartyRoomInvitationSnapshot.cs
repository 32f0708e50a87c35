namespace GarreRa.Core.PartyRooms;

/// <summary>
/// One party room invitation, received or sent: the room it is for, who sent it to whom and until
/// when it can be taken.
/// </summary>
public sealed record class PartyRoomInvitationSnapshot(
    string InvitationId,
    string RoomId,
    string RoomTitle,
    string FromRef,
    string ToRef,
    DateTimeOffset ExpiresAt);
