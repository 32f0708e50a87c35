using System.Text.Json;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// A trade of the signed-in trader that reached a new stage, as the notification it becomes: the
/// stage (pending, awaitingDelivery, shipped, completed or cancelled) and the card content.
/// </summary>
internal sealed record TradeNotificationEvent(string TransactionNumber, string Stage, TradeNotificationContent Content)
{
    /// <summary>
    /// The text of <paramref name="key"/>, or empty when the row has none.
    /// </summary>
    internal static string TextField(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// The stage of a trade row: cancelled (transactionStatus 3), completed (done, or received),
    /// shipped (delivery 2), awaitingDelivery (delivery 1) or pending (delivery 0, awaiting the
    /// buyer's approval).
    /// </summary>
    internal static string StageOf(JsonElement trade) =>
        Number(trade, "transactionStatus") == 3 ? "cancelled"
        : Number(trade, "transactionStatus") == 2 || Number(trade, "deliveryStatus") == 3 ? "completed"
        : Number(trade, "deliveryStatus") switch { 2 => "shipped", 1 => "awaitingDelivery", _ => "pending" };

    /// <summary>
    /// The notice of <paramref name="trade"/> (a projected trade row) at its current stage, in
    /// English unless <paramref name="language"/> is a Chinese one.
    /// </summary>
    internal static TradeNotificationEvent From(JsonElement trade, string language)
    {
        var stage = StageOf(trade);
        var en = !language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var title = stage switch
        {
            "cancelled" => en ? "Trade cancelled" : "交易已取消",
            "completed" => en ? "Trade completed" : "交易已完成",
            "shipped" => en ? "Items delivered, confirm receipt" : "卖家已交付，请确认收货",
            "awaitingDelivery" => en ? "Trade open, deliver the items" : "交易进行中，请交付物品",
            _ => en ? "New trade request" : "新的交易请求",
        };
        var item = TextField(trade, "itemsName");
        var quantity = Number(trade, "number") ?? 0;
        var peer = TextField(trade, "counterpartyName");
        var amount = trade.TryGetProperty("amount", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "";
        return new(TextField(trade, "transactionNumber"), stage, new TradeNotificationContent(title,
            en ? $"{item} × {quantity} with {peer}" : $"{item} × {quantity}，交易对象 {peer}", stage, item, quantity, amount, peer));
    }

    private static int? Number(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : null;
}
