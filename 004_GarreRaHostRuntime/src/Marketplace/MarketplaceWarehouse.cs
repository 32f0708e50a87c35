/*
 * Reduces warehouse JSON rows to anonymous objects with fixed member sets for storage spaces,
 * inventory lines, totals, ledger entries and escrow records. Every member is read through Value,
 * which keeps strings cut to a per-field length, numbers and booleans. Missing keys, nested
 * objects, arrays and JSON null all become null. A row that is not a JSON object therefore yields
 * all-null members, with isDefault false. None of the methods computes or checks values; they only
 * select and bound what the row already holds.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceWarehouse {
    /// <summary>
    /// max applies only to strings; for example, a 150-character name read with max 100 keeps its
    /// first 100 characters. Numbers are cloned so they outlive the source document, and their size
    /// is never limited.
    /// </summary>
    private static object? Value(JsonElement row, string key, int max = 500) {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(key, out var value))
            return null;
        return value.ValueKind switch {
            JsonValueKind.String => value.GetString() is { } text
                ? text.Length <= max ? text : text[..max]
                : null,
            JsonValueKind.Number => value.Clone(),
            JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
            _ => null
        };
    }

    /// <summary>
    /// isDefault is true only for a JSON boolean true; a string "true", the number 1 or a missing
    /// key all give false.
    /// </summary>
    internal static object Space(JsonElement row) => new {
        id = Value(row, "id", 500),
        name = Value(row, "name", 100),
        code = Value(row, "code", 60),
        description = Value(row, "description", 300),
        locationId = Value(row, "locationId", 500),
        locationName = Value(row, "locationName", 100),
        locationFullPath = Value(row, "locationFullPath", 300),
        isDefault = Value(row, "isDefault", 500) is true,
        status = Value(row, "status", 500),
        inventoryLineCount = Value(row, "inventoryLineCount", 500),
        onHandQuantity = Value(row, "onHandQuantity", 500),
        reservedQuantity = Value(row, "reservedQuantity", 500),
        availableQuantity = Value(row, "availableQuantity", 500)
    };

    /// <summary>
    /// qualityData is allowed up to 4096 characters, but only when it arrives as a string; an
    /// object or array there becomes null.
    /// </summary>
    internal static object Inventory(JsonElement row) => new {
        id = Value(row, "id", 500), spaceId = Value(row, "spaceId", 500),
        spaceName = Value(row, "spaceName", 100),
        locationName = Value(row, "locationName", 100),
        locationFullPath = Value(row, "locationFullPath", 300),
        itemId = Value(row, "itemId", 60), itemName = Value(row, "itemName", 200),
        itemNameEn = Value(row, "itemNameEn", 200),
        qualityData = Value(row, "qualityData", 4096),
        onHandQuantity = Value(row, "onHandQuantity", 500),
        reservedQuantity = Value(row, "reservedQuantity", 500),
        availableQuantity = Value(row, "availableQuantity", 500)
    };

    /// <summary>
    /// The totals pass through as sent; a count given as a string would come back as a string, not
    /// a number.
    /// </summary>
    internal static object Summary(JsonElement row) => new {
        spaceCount = Value(row, "spaceCount", 500),
        inventoryLineCount = Value(row, "inventoryLineCount", 500),
        distinctItemCount = Value(row, "distinctItemCount", 500),
        onHandQuantity = Value(row, "onHandQuantity", 500),
        reservedQuantity = Value(row, "reservedQuantity", 500),
        availableQuantity = Value(row, "availableQuantity", 500)
    };

    /// <summary>
    /// Numeric movement fields keep their JSON number form and sign, so a deltaOnHand of -5 comes
    /// through as -5. Text fields are cut to their own limits, such as 60 characters for
    /// operationNo.
    /// </summary>
    internal static object Ledger(JsonElement row) => new {
        id = Value(row, "id", 500), operationNo = Value(row, "operationNo", 60),
        operationType = Value(row, "operationType", 40),
        spaceName = Value(row, "spaceName", 100),
        locationName = Value(row, "locationName", 100),
        sourceSpaceName = Value(row, "sourceSpaceName", 100),
        targetSpaceName = Value(row, "targetSpaceName", 100),
        itemId = Value(row, "itemId", 60), itemName = Value(row, "itemName", 200),
        itemNameEn = Value(row, "itemNameEn", 200),
        qualityData = Value(row, "qualityData", 4096),
        deltaOnHand = Value(row, "deltaOnHand", 500),
        movedQuantity = Value(row, "movedQuantity", 500),
        deltaReserved = Value(row, "deltaReserved", 500),
        afterOnHand = Value(row, "afterOnHand", 500),
        businessType = Value(row, "businessType", 40),
        businessNo = Value(row, "businessNo", 60),
        reasonCode = Value(row, "reasonCode", 60), note = Value(row, "note", 200),
        occurredAt = Value(row, "occurredAt", 40)
    };

    /// <summary>
    /// The 40-character status limits matter only for string statuses; a numeric transactionStatus
    /// such as 2 passes through unchanged as a number.
    /// </summary>
    internal static object Escrow(JsonElement row) => new {
        id = Value(row, "id", 500), businessType = Value(row, "businessType", 40),
        businessNo = Value(row, "businessNo", 60), itemSide = Value(row, "itemSide", 20),
        itemId = Value(row, "itemId", 60), itemName = Value(row, "itemName", 200),
        itemNameEn = Value(row, "itemNameEn", 200), quantity = Value(row, "quantity", 500),
        locationId = Value(row, "locationId", 500), status = Value(row, "status", 40),
        orderStatus = Value(row, "orderStatus", 40),
        transactionStatus = Value(row, "transactionStatus", 40),
        deliveryStatus = Value(row, "deliveryStatus", 40),
        createTime = Value(row, "createTime", 40)
    };
}
