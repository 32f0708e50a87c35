namespace GarreRa.Core.Presence;

public enum PlayerPresenceVisibilityMode
{
    Online,
    Invisible,
    Offline,
    InGame,
    Hidden,
    Public,
    Visible,
    FriendsOnly,
}

/// <summary>
/// Bit flags so a game ID can be shown in any combination of places.
/// </summary>
[Flags]
public enum GameIdVisibilityLocations
{
    None = 0,
    Fleet = 1,
    PartyRoom = 2,
    Friends = 4,
    PersonalProfile = 8,
    /// <summary>
    /// All is 15, every defined location; a new location must be added here too.
    /// </summary>
    All = Fleet | PartyRoom | Friends | PersonalProfile,
}

public enum PlayerPresenceKind
{
    Offline,
    AppOnline,
    Away,
    InGame,
    Paused,
    Missing,
    InStation,
    Online,
    CityFlowParticipation,
}

[Flags]
public enum PlayerSharedStateFields
{
    None = 0,
    Presence = 1,
    Ship = 2,
    Location = 4,
    Server = 8,
    SharedEvents = 16,
    PersonalHangar = 32,
    /// <summary>
    /// All is 63; a new shared field must also be added to All or it stays unshared by All.
    /// </summary>
    All = Presence | Ship | Location | Server | SharedEvents | PersonalHangar,
}

/// <summary>
/// What a presence may share under the player's visibility choice.
/// </summary>
public readonly record struct PlayerPresenceSharingDecision(bool CanPublishRealtime);

public static class PlayerPresence
{
    /// <summary>
    /// A presence is published in real time unless the player is offline or chose to appear
    /// offline (hidden, invisible: shown offline, nothing live is uploaded).
    /// </summary>
    public static PlayerPresenceSharingDecision DecideSharing(PlayerPresenceKind kind, PlayerPresenceVisibilityMode visibility)
        => new(kind != PlayerPresenceKind.Offline && visibility is not (PlayerPresenceVisibilityMode.Offline
            or PlayerPresenceVisibilityMode.Invisible or PlayerPresenceVisibilityMode.Hidden));
}
