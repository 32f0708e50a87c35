namespace GarreRa.Desktop;

/// <summary>
/// Unknown is listed first, so a default or unset value reads as Unknown.
/// </summary>
internal enum OverlayVisorVitals
{
    Unknown,
    Alive,
    Downed,
    Dead
}

/// <summary>
/// Unknown is last here, so the default value is InGame, not Unknown.
/// </summary>
internal enum OverlayVisorMemberState
{
    InGame,
    AppOnly,
    Away,
    Offline,
    Unknown
}

internal enum OverlayVisorPass
{
    All,
    Shapes,
    Text
}

internal enum OverlayVisorEventTone
{
    None,
    Place,
    Ship,
    Server,
    SameServer,
    Bad,
    Good,
    Reminder
}
