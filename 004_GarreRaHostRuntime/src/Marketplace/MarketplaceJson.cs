/*
 * Reads a JSON number as a long, giving null for non-numbers and for values that are not whole
 * numbers fitting in 64 bits.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceJson
{
    internal static long? TryGetInt64Safe(this JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : null;
    }
}
