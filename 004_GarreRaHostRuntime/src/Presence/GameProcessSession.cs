namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// The game as one probe saw it. State is "running", "notRunning" or "unknown"; only a running
/// session carries the log beside its channel folder, the UTC process start and an id
/// ("pid:startTicks") that changes with every new game process.
/// </summary>
public sealed record GameProcessSession(
    string State, string? LogPath, DateTimeOffset? StartedAt, string? SessionId);
