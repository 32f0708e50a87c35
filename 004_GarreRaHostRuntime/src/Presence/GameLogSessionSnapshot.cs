namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// What the running game's log said about the current session: the server, where the player is
/// and which ship they are in. Each part carries its own state; Empty has none of them.
/// </summary>
public sealed record GameLogSessionSnapshot(
    GameLogServerSnapshot Server,
    GameLogLocationSnapshot Location,
    GameLogShipSnapshot Ship)
{
    public static GameLogSessionSnapshot Empty { get; } = new(
        new GameLogServerSnapshot("unknown"),
        new GameLogLocationSnapshot("unknown"),
        new GameLogShipSnapshot("unknown"));
}

public sealed record GameLogServerSnapshot(string State, string? Region = null);

public sealed record GameLogLocationSnapshot(
    string State, string? EnglishName = null, string? ChineseName = null);

public sealed record GameLogShipSnapshot(
    string State,
    string? Key = null,
    string? EnglishName = null,
    string? ChineseName = null,
    string? TraditionalChineseName = null);
