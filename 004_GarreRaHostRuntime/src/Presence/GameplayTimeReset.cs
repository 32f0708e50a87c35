namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// The remote gameplay total as read before a reset. Revision is what a reset request must expect.
/// </summary>
public sealed record GameplayTimeResetState(
    string State,
    long? Revision = null,
    long? Seconds = null,
    long? HistoricalSeconds = null);

/// <summary>
/// A reset is applied only while the remote record still has ExpectedRevision; OperationId makes a
/// repeated send of the same reset idempotent.
/// </summary>
public sealed record GameplayTimeResetRequest(
    string OperationId,
    long ExpectedRevision,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// The outcome of a reset; Revision is the remote record's revision after it, when known.
/// </summary>
public sealed record GameplayTimeResetResult(
    string State,
    long? Revision = null);
