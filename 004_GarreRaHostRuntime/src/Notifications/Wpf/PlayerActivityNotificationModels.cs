/*
 * A scope set for player-activity notifications, plus the four activity kinds.
 */
namespace GarreRa.HostRuntime.Notifications.Wpf;

/// <summary>
/// Values are powers of two so scopes combine bitwise; PartyRoom | Friends is 5.
/// </summary>
[Flags]
internal enum PlayerActivityNotificationScope
{
    None = 0,
    PartyRoom = 1,
    Fleet = 2,
    Friends = 4
}

internal enum PlayerActivityNotificationKind
{
    Online,
    Offline,
    StartedGame,
    StoppedGame
}
