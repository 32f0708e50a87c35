/*
 * One immutable time-zone directory row with an id, value, label, offset text and offset in
 * minutes.
 */
namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaTimeZoneDirectoryEntry(
    long Id,
    string Value,
    string Label,
    string Offset,
    int OffsetMinutes);
