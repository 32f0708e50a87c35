/*
 * Enumerations for overlay configuration: the notification side and the notification kinds as
 * combinable flags, the fleet chat scope, the chat text edge strength and chat side, and which
 * module and source mode supply the overlay's data.
 */
namespace GarreRa.Core.Overlay;

public enum OverlayEventNotificationSide
{
    Left,
    Right,
}

[Flags]
public enum OverlayEventNotificationTypes
{
    None = 0,
    MemberPresence = 1,
    MemberServer = 2,
    SameServer = 4,
    ShipChange = 8,
    LocationChange = 16,
    SquadChange = 32,
    CommanderChange = 64,
    OnlineSummary = 128,
    PrimaryServer = 256,
    DeathAndRespawn = 512,
    LocalPlayReminder = 1024,
    /// <summary>
    /// All works out to 1951 and leaves out SquadChange and CommanderChange, so a setting of All
    /// does not turn those two on.
    /// </summary>
    All = MemberPresence
        | MemberServer
        | SameServer
        | ShipChange
        | LocationChange
        | OnlineSummary
        | PrimaryServer
        | DeathAndRespawn
        | LocalPlayReminder,
    /// <summary>
    /// Not part of All.
    /// </summary>
    PresenceChanged = 2048,
}

public enum OverlayFleetChatScope
{
    Fleet,
    Squad,
    All,
}

public enum OverlayChatTextEdgeStrength
{
    Off,
    Light,
    Standard,
    Strong,
}

public enum OverlayChatSide
{
    Left,
    Right,
}

public enum OverlaySourceModule
{
    Notice,
    Overview,
    Members,
    Chat,
    Events,
}

public enum OverlaySourceMode
{
    None,
    Auto,
    Room,
    Community,
    Local,
    Fleet,
    Organization,
    Channel,
    Automatic,
    Account,
}
