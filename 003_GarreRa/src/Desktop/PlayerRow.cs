namespace GarreRa.Desktop;

/// <summary>One player of a roster as read, with the raw live, location and ship values it carries.</summary>
internal sealed record PlayerRow(string Name)
{
    internal string? SharedLiveStatusValue { get; init; }
    internal string? SharedOnlineStatusValue { get; init; }
    internal bool RealtimeStateUnknown { get; init; }
    internal string? SharedLocation { get; init; }
    internal string? RawLocation { get; init; }
    internal string? RawShip { get; init; }
    internal string? Ship { get; init; }
    internal string? ServerShard { get; init; }
}
