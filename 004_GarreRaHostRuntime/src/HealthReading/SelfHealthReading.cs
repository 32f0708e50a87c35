namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Where the player stands, as far as the game has said so.
/// </summary>
internal enum SelfHealthPresence
{
    Unknown,

    Away,

    InUniverse,
}

/// <summary>
/// One settled reading of the local player's health: the percentage,
/// the state, and when the bar looked that way.
/// </summary>
internal sealed record SelfHealthReading(
    int? Percent,
    SelfHealthState State,
    DateTimeOffset ObservedAt)
{
    public static readonly SelfHealthReading None =
        new(null, SelfHealthState.Unknown, DateTimeOffset.MinValue);

    /// <summary>
    /// Equal over the reading's value, disregarding <see cref="ObservedAt"/>:
    /// the stamp moves on every read, and value identity is what keeps
    /// downstream change events quiet while the bar holds still.
    /// </summary>
    public bool SameValueAs(SelfHealthReading other)
        => Percent == other.Percent && State == other.State;

    /// <summary>
    /// The reading in visor terms. Unmeasurable bar is Unknown, never
    /// empty.
    /// </summary>
    public (SelfHealthVisorKind Kind, float Fill) ToVisor()
        => State switch
        {
            SelfHealthState.Dead => (SelfHealthVisorKind.Dead, 0f),
            SelfHealthState.Downed => (SelfHealthVisorKind.Downed, Percent is { } d ? Math.Clamp(d, 0, 100) / 100f : 0f),
            _ when Percent is { } v => (SelfHealthVisorKind.Alive, Math.Clamp(v, 0, 100) / 100f),
            _ => (SelfHealthVisorKind.Unknown, 0f),
        };
}
