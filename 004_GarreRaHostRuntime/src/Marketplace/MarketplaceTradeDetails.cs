/*
 * Helpers for trade detail payloads: reading timestamps, checking the report window and receipt
 * deadline, copying whitelisted item fields, and merging a detail with its list row. Outputs are
 * cloned or reserialized, so they do not depend on the source document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceTradeDetails {
    internal static DateTimeOffset? Instant(JsonElement row, string key) {
        if (!row.TryGetProperty(key, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var milliseconds)) { try { return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds); } catch (ArgumentOutOfRangeException) { return null; } }
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: >= 16 } raw) return null;
        // A string with no zone after the date part is read as UTC+8; the check starts at index 10
        // so the hyphens of a yyyy-MM-dd prefix are not taken as an offset, so yyyy-MM-dd HH:mm
        // gets +08:00 appended.
        if (!raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase) && !raw[10..].Contains('+') && !raw[10..].Contains('-')) raw += "+08:00";
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
    }
    /// <summary>
    /// Reports are allowed for eight days after createTime; a missing or unparsable time gives
    /// false here and in ReceiptExpired.
    /// </summary>
    internal static bool ReportWithinWindow(JsonElement row, DateTimeOffset? now = null) => Instant(row, "createTime") is { } created && (now ?? DateTimeOffset.UtcNow) < created.AddDays(8);
    internal static bool ReceiptExpired(JsonElement row) => Instant(row, "receiptDeadline") is { } deadline && DateTimeOffset.UtcNow >= deadline;
    internal static void ProjectItems(JsonElement row, Dictionary<string, object?> result) {
        foreach (var field in new[] { "itemDetails", "wantedItems" })
            if (row.TryGetProperty(field, out var items) && items.ValueKind == JsonValueKind.Array) {
                result[field] = items.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Take(50).Select(item => { var packet = new Dictionary<string, object?>(); foreach (var k in new[] { "itemId", "itemName", "thumbnailUrl", "quantity", "unitPrice", "qualityData" }) if (item.TryGetProperty(k, out var v)) packet[k] = v.Clone(); return packet; }).ToArray();
                // For displayType 1 the first item's qualityData is also lifted to the top level
                // of the result.
                if (field == "itemDetails" && MarketplaceTradePolicy.Number(row, "displayType") == 1 && items.GetArrayLength() > 0 && items[0].ValueKind == JsonValueKind.Object && items[0].TryGetProperty("qualityData", out var quality)) result["qualityData"] = quality.Clone();
            }
    }
    internal static JsonElement Merge(JsonElement detail, JsonElement? listRow) {
        // Report flags are dropped from the detail so they come only from the list row, and stay
        // absent when there is none.
        var result = detail.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone()); result.Remove("hasReported"); result.Remove("reportHandleStatus");
        // For displayType 2, a numeric zero amount in the detail is replaced by the list row's
        // amount when present.
        if (listRow is { } lr) { foreach (var name in new[] { "hasReported", "reportHandleStatus" }) if (lr.TryGetProperty(name, out var value)) result[name] = value.Clone(); if (MarketplaceTradePolicy.Number(detail, "displayType") == 2 && detail.TryGetProperty("amount", out var amount) && amount.ValueKind == JsonValueKind.Number && amount.TryGetDecimal(out var decimalAmount) && decimalAmount == 0 && lr.TryGetProperty("amount", out var fromList)) result["amount"] = fromList.Clone(); }
        return JsonSerializer.SerializeToElement(result);
    }
}
