namespace GarreRa.Core.Events;

/// <summary>
/// One event read from a game-log line. Timestamp is null when the line carried none; Contract is
/// set only for contract events; SourceLine is the raw line when it was kept.
/// </summary>
public sealed record FleetEvent(
    FleetEventType Type,
    DateTimeOffset? Timestamp,
    ContractLogEvidence? Contract = null,
    string? SourceLine = null);
