/*
 * Defines response views for direct messages, read receipts, sends, friend request privacy and
 * friend commands, each reporting schema version 1 through a computed property.
 */
namespace GarreRa.HostRuntime.Friends;

using System.Text.Json.Serialization;

internal sealed record DirectRoomInvitationView(string Title, string Summary, string InvitationId, DateTimeOffset ExpiresAt);
internal sealed record DirectHistoryView(
    string TargetRef, DirectMessageView[] Messages, long LatestSequence, long OldestSequence,
    bool HasOlder, string State, bool CanSend)
{
    public int SchemaVersion => 1;
    /// <summary>
    /// Init-only and false unless set, so it stays out of the positional constructor.
    /// </summary>
    public bool LocalHistoryUnavailable { get; init; }
}
internal sealed record DirectReadReceiptView(string TargetRef, long ReadThroughSequence, int UnreadCount)
{
    public int SchemaVersion => 1;
}
/// <summary>
/// Error and Message default to null, so a send view can carry only a status.
/// </summary>
internal sealed record DirectSendView(string TargetRef, string Status, string? Error = null, DirectMessageView? Message = null)
{
    public int SchemaVersion => 1;
}
internal sealed record FriendRequestPrivacyView(
    bool AllowFriendRequests,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] DateTimeOffset? UpdatedAt)
{
    public int SchemaVersion => 1;
}
internal sealed record FriendCommandView(string Status, string? Error = null, FriendsView? Directory = null)
{
    public int SchemaVersion => 1;
}
