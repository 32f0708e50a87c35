/*
 * An immutable record pairs an announcement request's identifiers, intent, fingerprints and
 * request time with its phase.
 */
namespace GarreRa.HostRuntime.Communities;
/// <summary>
/// Error and Receipt default to null, so a record can be built without either one.
/// </summary>
internal sealed record AnnouncementJournalRecord(
    string RequestId, string OperationId, AnnouncementJournalIntent Intent, string Fingerprint,
    string BridgeFingerprint, DateTimeOffset RequestedAt, string Phase,
    string? Error = null, AnnouncementJournalReceipt? Receipt = null);
