/*
 * Works out which trade step the viewing side may take on one marketplace trade row, and builds a
 * flat dictionary describing that trade. Action maps actorRole, deliveryStatus and
 * transactionStatus to at most one next step. Allows accepts that step and adds separate rules for
 * cancel and report. Project copies selected fields, picks the counterparty's fields, and attaches
 * the Action and Allows results. Text and Number return null when a field is missing or has
 * another JSON kind, so odd rows give null steps instead of throwing.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceTradePolicy {
    /// <summary>
    /// Returns null or one step name. Before deliveryStatus 3, a step is offered only while
    /// transactionStatus is 1. A missing deliveryStatus reads as null, which passes the first check
    /// but then matches no branch.
    /// </summary>
    internal static string? Action(JsonElement row) {
        var role = Text(row, "actorRole");
        var delivery = Number(row, "deliveryStatus");
        if (role is not ("buyer" or "seller") ||
            delivery != 3 && Number(row, "transactionStatus") != 1)
            return null;
        // Only the buyer approves, and only when creatorType is 0; for example, a buyer with
        // creatorType 1 at delivery 0 gets null.
        if (delivery == 0 && role == "buyer" && Number(row, "creatorType") == 0) return "approve";
        if (delivery == 1 && role == "seller") return "ship";
        // With deliveryStatus 2, a buyer whose receipt deadline has passed gets null instead of
        // "receive".
        if (delivery == 2 && role == "buyer" && !MarketplaceTradeDetails.ReceiptExpired(row)) return "receive";
        // The side's own comment field is built from the role, so a seller is checked against
        // sellerCommentId. Once that field holds any non-null value, review is no longer offered.
        if (delivery == 3 && Number(row, "transactionStatus") == 2 && !Has(row, role + "CommentId")) return "review";
        return null;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the action passes in three cases: it equals
    /// Action's result; it is cancel while transactionStatus is 1 and deliveryStatus is 0 or 1; or
    /// it is report inside the report window. Report is still allowed when hasReported is missing
    /// or false; only JSON true blocks it.
    /// </summary>
    internal static bool Allows(JsonElement row, string action) {
        var role = Text(row, "actorRole");
        return role is "buyer" or "seller" && (action == Action(row) ||
            action == "cancel" && Number(row, "transactionStatus") == 1 &&
                Number(row, "deliveryStatus") is >= 0 and <= 1 ||
            action == "report" && MarketplaceTradeDetails.ReportWithinWindow(
                row, null) && (!row.TryGetProperty("hasReported", out var reported) ||
                    reported.ValueKind != JsonValueKind.True));
    }

    internal static object Project(JsonElement row,
        Func<long, string?>? chat = null) {
        // Copied values are cloned so they stay usable after the source JsonDocument is disposed;
        // listed fields absent from the row are simply left out.
        var result = new Dictionary<string, object?>();
        foreach (var name in new[] {
            "transactionNumber", "orderId", "creatorType", "actorRole",
            "actorTradeType", "orderType", "itemsId", "itemsName", "thumbnailUrl",
            "displayType", "number", "amount", "transactionStatus",
            "deliveryStatus", "locationName", "transactionLocationName",
            "receiptDeadline", "createTime", "completionTime", "cancellationTime",
            "deliveryProof", "deliveryMethod", "shippingFee", "qualityData",
            "buyerCommentId", "buyerRating", "buyerContent", "buyerCommentTime",
            "sellerCommentId", "sellerRating", "sellerContent", "sellerCommentTime",
            "hasReported", "reportHandleStatus", "itemCount"
        }) if (row.TryGetProperty(name, out var value)) result[name] = value.Clone();
        var itemsName = Text(row, "itemsName");
        if (itemsName is not null) result["itemsNameHant"] = FenlariaMarketplaceReader.Traditional(itemsName);
        MarketplaceTradeDetails.ProjectItems(row, result);
        // The counterparty is the tradinger when creator and buyer agree (creatorType 0 with a
        // buyer, or a nonzero creatorType with a seller); otherwise it is the order owner.
        var creator = Number(row, "creatorType") == 0;
        var buyer = Text(row, "actorRole") == "buyer";
        result["counterpartyName"] = Text(row, creator == buyer ? "tradingerName"
            : "orderOwnerName");
        result["counterpartyAvatar"] = RsiAvatarImage.Validate(Text(row,
            creator == buyer ? "tradingerAvatar" : "orderOwnerAvatar"))?.AbsoluteUri;
        // creatorStatus is exposed only when the counterparty is the order owner; otherwise the
        // value is explicitly null.
        result["counterpartyStatus"] = creator != buyer ? Number(row, "creatorStatus")
            : null;
        // The chat callback runs only for a positive id that fits in 64 bits; otherwise
        // counterpartyChat is left unset, not null.
        if (chat is not null && row.TryGetProperty(creator == buyer ? "tradingerId"
            : "orderOwnerId", out var id) && id.ValueKind == JsonValueKind.Number &&
            id.TryGetInt64(out var actorId) && actorId > 0)
            result["counterpartyChat"] = chat(actorId);
        result["action"] = Action(row);
        result["canCancel"] = Allows(row, "cancel");
        result["canReport"] = Allows(row, "report");
        return result;
    }

    internal static string? Text(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Only integral values that fit in an int are read; 2.5 or 3000000000 both give null.
    /// </summary>
    internal static int? Number(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// A key present with JSON null counts as absent.
    /// </summary>
    private static bool Has(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) &&
        value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
}
