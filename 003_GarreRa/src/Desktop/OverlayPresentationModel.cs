namespace GarreRa.Desktop;

/// <summary>
/// Unknown is listed first, so a default or unset value reads as Unknown.
/// </summary>
internal enum OverlayVisorVitals
{
    Unknown,
    Alive,
    Downed,
    Dead,
    /// <summary>The reading was lost (the member left the game or its reading stopped).</summary>
    Lost,
    /// <summary>No reading: the same value as Unknown.</summary>
    None = Unknown,
    /// <summary>The life ended: the same value as Dead.</summary>
    Ended = Dead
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
