namespace GarreRa.Core.PartyRooms;

/// <summary>
/// One party room invitation, received or sent. No caller reads its members yet.
/// </summary>
public sealed record class PartyRoomInvitationSnapshot;
