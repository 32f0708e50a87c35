namespace GarreRa.Core.Events;

/// <summary>
/// Which kinds of the player's activity are shared as events.
/// </summary>
public sealed record SharedEventPreferences(SharedActivityEventTypes Types);

/// <summary>
/// One shared activity event: its kind and when it happened.
/// </summary>
public sealed record SharedActivityEvent(SharedActivityEventTypes Type, DateTimeOffset OccurredAt);
