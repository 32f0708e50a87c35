namespace GarreRa.HostRuntime.Friends;

/// <summary>
/// One direct message as the relay keeps it: its id and place in the conversation, whether this
/// account wrote it (outgoing) or received it (incoming), its text and when it was sent; a party
/// room invitation sent to the other player comes as a message carrying it.
/// </summary>
internal sealed record DirectMessageView(string Id, long Sequence, string Direction, string Text, DateTimeOffset SentAt)
{
    public DirectRoomInvitationView? Invitation { get; init; }
}
