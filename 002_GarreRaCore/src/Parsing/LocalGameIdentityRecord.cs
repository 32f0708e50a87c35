namespace GarreRa.Core.Parsing;

/// <summary>
/// The local player's game name and player id as one log line reported them. ResolutionTicks is
/// the precision of ObservedAt, e.g. TimeSpan.TicksPerSecond for a whole-second stamp.
/// </summary>
public sealed record LocalGameIdentityRecord(
    string Handle,
    string PlayerGeid,
    DateTimeOffset ObservedAt)
{
    public long ResolutionTicks { get; init; }
}
