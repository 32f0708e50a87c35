namespace GarreRa.Core.Presence;

/// <summary>
/// Whether a player's presence may be shared live under the visibility the player chose.
/// </summary>
public static class PlayerPresence
{
    /// <summary>
    /// A player who is invisible, hidden or offline shares nothing live and is shown offline;
    /// otherwise any presence but offline is shared as it is.
    /// </summary>
    public static PlayerPresenceSharingDecision DecideSharing(PlayerPresenceKind kind, PlayerPresenceVisibilityMode visibility) =>
        visibility is PlayerPresenceVisibilityMode.Invisible or PlayerPresenceVisibilityMode.Hidden or PlayerPresenceVisibilityMode.Offline
            ? new(false, PlayerPresenceKind.Offline)
            : new(kind != PlayerPresenceKind.Offline, kind);
}

/// <summary>
/// The outcome of <see cref="PlayerPresence.DecideSharing"/>: whether the presence may be published
/// live, and the presence others are shown.
/// </summary>
public readonly record struct PlayerPresenceSharingDecision(bool CanPublishRealtime, PlayerPresenceKind Shown);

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
