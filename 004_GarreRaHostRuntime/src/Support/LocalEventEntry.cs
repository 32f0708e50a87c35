using GarreRa.Core.Events;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// One host-owned event row. Display fields are precomputed so consumers
/// don't have to interpret the raw payload to know what a row means.
/// </summary>
public sealed record LocalEventEntry(
    string Id,
    DateTimeOffset OccurredAt,
    string Category,
    string EventType,
    string Title,
    string Detail)
{
    /// <summary>
    /// Left out of JSON, so a serialize-deserialize round trip returns these extras at their
    /// defaults.
    /// </summary>
    [JsonIgnore]
    public LifeEventContext LifeContext { get; init; }

    [JsonIgnore]
    public string DisplayValue { get; init; }

    [JsonIgnore]
    public string DisplayPlayer { get; init; }

    /// <summary>
    /// On a location row, the journey token of the place and the marker of the line that named it.
    /// </summary>
    [JsonIgnore]
    public (string Token, string Evidence)? Place { get; init; }
}

/// <summary>
/// Immutable snapshot of an event journal read, so one refresh works on a
/// single consistent set of rows.
/// </summary>
public sealed record LocalEventJournalSnapshot(
    string State,
    IReadOnlyList<LocalEventEntry> Entries,
    string? ContentRevision = null,
    IReadOnlyList<string>? UnavailableSources = null)
{
    /// <summary>
    /// Only these three exact, case-sensitive states count as available, so "missing" still does;
    /// any other State string reports unavailable.
    /// </summary>
    public bool Available => State is "ready" or "missing" or "recovered";
}
