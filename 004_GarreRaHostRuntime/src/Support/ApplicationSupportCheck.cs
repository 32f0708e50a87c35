/*
 * Immutable internal record pairing a free-form state string with a detail string, compared by
 * value.
 */
namespace GarreRa.HostRuntime.Support;

internal sealed record ApplicationSupportCheck(
    string State,
    string Detail);
