/*
 * Projects a JSON notice row into an anonymous object that keeps only listed fields, cuts strings
 * to per-field lengths and adds an optional order summary. Value does every field read, Items
 * applies it to up to 20 array entries, and Notice builds the result.
 */
using System.Text.Json;
using static GarreRa.HostRuntime.Marketplace.MarketplaceRecords;
using static GarreRa.HostRuntime.Marketplace.MarketplaceChat;

namespace GarreRa.HostRuntime.Marketplace; internal static class MarketplaceNotices
{
    /// <summary>
    /// Non-object rows and absent keys give null. Strings keep at most max chars, so a 600-char
    /// string becomes its first 500 by default. Numbers stay as cloned JsonElements, booleans
    /// become bool, and other kinds give null.
    /// </summary>
    private static object? Value(JsonElement row, string key, int max = 500)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(key, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() is { } s ? s.Length > max ? s[..max] : s : null,
            JsonValueKind.Number => v.Clone(),
            JsonValueKind.True or JsonValueKind.False => v.GetBoolean(),
            _ => null
        };
    }
    /// <summary>
    /// A missing or non-array value gives an empty array, and non-object entries yield all-null
    /// fields.
    /// </summary>
    private static object?[] Items(JsonElement order, string key) => order.ValueKind == JsonValueKind.Object &&
        order.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Take(20).Select(static item => (object?)new
        { itemId = Value(item, "itemId", 60), name = Value(item, "name", 200), quantity = Value(item, "quantity") }).ToArray() : [];
    /// <summary>
    /// isRead is true for boolean true or for a number that reads as integer 1; 0, 2 or 1.5 give
    /// false.
    /// </summary>
    internal static object? Notice(JsonElement row, Func<long, string?> chat)
    {
        var order = row.ValueKind == JsonValueKind.Object && row.TryGetProperty("orderInfo", out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
        // The chat callback runs only for ids above zero; otherwise tradeRoom is null.
        var trader = Id(order, "traderId");
        return new
        {
            id = Value(row, "id"), type = Value(row, "type"), subType = Value(row, "subType"),
            rating = Value(row, "rating"), title = Value(row, "title", 200), content = Value(row, "content", 1000),
            isRead = Value(row, "isRead") is true || Value(row, "isRead") is JsonElement e && e.TryGetInt32(out var n) && n == 1,
            createTime = Value(row, "createTime", 40), expiryTime = Value(row, "expiryTime", 40),
            order = order.ValueKind != JsonValueKind.Object ? null : new
            {
                orderId = Value(order, "orderId"), orderNumber = Value(order, "orderNumber", 60),
                transactionId = Value(order, "transactionId", 60),
                productName = Value(order, "productName", 200), quantity = Value(order, "quantity"),
                amount = Value(order, "amount"), trader = Mask(Value(order, "traderName", 100) as string),
                tradeRoom = trader > 0 ? chat(trader) : null,
                providedItems = Items(order, "providedItems"), wantedItems = Items(order, "wantedItems")
            }
        };
    }
}
