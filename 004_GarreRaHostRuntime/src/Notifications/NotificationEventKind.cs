/*
 * Three enumerations: notification event kinds, a three-level notification source mode, and an
 * organization source kind whose members carry explicit numbers.
 */
namespace GarreRa.HostRuntime.Notifications;

internal enum NotificationEventKind
{
    DirectMessage,
    RoomInvitation,
    JoinRequest,
    OrganizationManagement,
    TradeCompleted,
    OrganizationChat,
    PlayerOnline,
    PlayerOffline,
    GameStarted,
    GameStopped,
    OrganizationAnnouncement
}

internal enum NotificationSourceMode
{
    Normal,
    ImportantOnly,
    DoNotDisturb
}

/// <summary>
/// The explicit values 0 and 1 stay fixed even if members are reordered.
/// </summary>
public enum OrganizationNotificationSourceKind
{
    Community = 0,
    OfficialFleet = 1
}
