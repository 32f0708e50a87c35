/*
 * Projects raw marketplace JSON rows into small anonymous objects for output, keeping chosen
 * fields, truncating strings and masking nicknames. Fields are read through Value, so a missing
 * key, null, object or array becomes null; ReviewPage and Block throw on missing structure.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceRecords {
    /// <summary>
    /// Strings are cut to max characters, numbers come back as cloned JsonElements that outlive the
    /// document, booleans become bool, and anything else gives null.
    /// </summary>
    private static object? Value(JsonElement row, string key, int max = 2000) => row.ValueKind is not JsonValueKind.Object || !row.TryGetProperty(key, out var value) ? null : value.ValueKind switch {
        JsonValueKind.String => value.GetString() is { } s ? s.Length > max ? s[..max] : s : null,
        JsonValueKind.Number => value.Clone(), JsonValueKind.True or JsonValueKind.False => value.GetBoolean(), _ => null
    };
    /// <summary>
    /// Keeps the first and last text elements around five asterisks, counting grapheme clusters so
    /// combined characters stay whole: "Alice" becomes "A*****e", one character becomes "*", and a
    /// name already holding '*' passes through.
    /// </summary>
    internal static string? Mask(string? name) { if (string.IsNullOrEmpty(name)) return null; if (name.Contains('*')) return name; var atoms = StringInfo.ParseCombiningCharacters(name); return atoms.Length >= 2 ? string.Concat(name.AsSpan(0, atoms[1]), "*****", name.AsSpan(atoms[^1])) : "*"; }
    internal static object Review(JsonElement row) => new { reviewer = Mask(Value(row, "reviewerName", 100) as string), rating = Value(row, "rating"), comment = Value(row, "content", 500), createTime = Value(row, "createTime", 40), kind = "trade" };
    internal static object ContractReview(JsonElement row) => new { reviewer = Mask(Value(row, "reviewerName", 100) as string), rating = Value(row, "rating"), comment = Value(row, "comment", 500), createTime = Value(row, "createTime", 40), kind = "contract", contract = Value(row, "contractTitle", 200) };
    /// <summary>
    /// Each input needs a list array and a numeric total, or GetProperty throws; up to 20 trade
    /// rows come first, then up to 20 contract rows.
    /// </summary>
    internal static object ReviewPage(JsonElement trades, JsonElement contracts) { object?[] Rows(JsonElement data, System.Func<JsonElement, object?> project) => data.GetProperty("list").EnumerateArray().Take(20).Select(project).ToArray(); return new { rows = Rows(trades, Review).Concat(Rows(contracts, ContractReview)).ToArray(), total = trades.GetProperty("total").GetInt64() + contracts.GetProperty("total").GetInt64(), tradeTotal = trades.GetProperty("total").GetInt64(), contractTotal = contracts.GetProperty("total").GetInt64() }; }
    internal static object Report(JsonElement row) => new { id = Value(row, "id"), transactionNumber = Value(row, "transactionNumber", 100), counterparty = Mask(Value(row, "reportedUserNickname", 100) as string), type = Value(row, "reportTypeName", 60), content = Value(row, "reportContent", 500), handleStatusName = Value(row, "handleStatusName", 40), handleResult = Value(row, "handleResult", 500), handleTime = Value(row, "handleTime", 40), createTime = Value(row, "createTime", 40) };
    /// <summary>
    /// The blocked id must be a positive Int64 and leaves only through the reference callback;
    /// disabled is true for status 1, false for other integers, and null when status is missing or
    /// not an Int32.
    /// </summary>
    internal static object Block(JsonElement row, System.Func<long, string> reference) { var id = row.ValueKind == JsonValueKind.Object && row.TryGetProperty("blockedUserId", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var raw) && raw > 0 ? raw : 0L; if (id == 0) throw new JsonException("Blocked user without id."); var rawStatus = Value(row, "status"); var numericStatus = rawStatus is JsonElement status && status.TryGetInt32(out var number) ? number : (int?)null; return new { reference = reference(id), name = Mask(Value(row, "blockedUserNickname", 100) as string), reason = Value(row, "reason", 200), disabled = numericStatus is null ? (bool?)null : numericStatus == 1, createTime = Value(row, "createTime", 40) }; }
}
