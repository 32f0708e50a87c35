/*
 * Turns raw marketplace chat JSON rows into size-capped output objects for conversations and
 * messages, and maps contract participants to random reference strings. Value, Id and Flag each
 * read one property defensively, returning null, 0 or false instead of throwing when the row or
 * property has an unexpected shape. Conversation and Message build their outputs from these
 * helpers, and Message hands the row to Quote, which parses an embedded JSON snapshot for order
 * and image quotes. MarketplaceContractReferences keeps its reference table under one lock; Touch
 * clears it when the owner changes, Reference issues or reuses a string, and Resolve checks it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Marketplace;

internal static class MarketplaceChat
{
    internal const int MaxContent = 150;

    /// <summary>
    /// The anchors \A and \z cover the whole string, so a trailing newline fails. For example,
    /// "AB-12" passes, while "AB 12" and a 65-character value fail.
    /// </summary>
    internal static bool ValidOrderNumber(string? value)
    {
        return value is not null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,64}\\z");
    }

    /// <summary>
    /// Strings are cut to max characters, numbers come back as a cloned JsonElement and booleans as
    /// bool. Missing properties, non-object rows and other kinds such as arrays or JSON null give
    /// null. For example, a 250-character string read with max 200 keeps its first 200 characters.
    /// </summary>
    private static object? Value(JsonElement row, string key, int max = 2000)
    {
        if (row.ValueKind != JsonValueKind.Object ||
            !row.TryGetProperty(key, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() is { } text
                ? text.Length > max ? text[..max] : text
                : null,
            JsonValueKind.Number => value.Clone(),
            JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
            _ => null
        };
    }

    /// <summary>
    /// Only positive values that fit in a long count. Missing, non-numeric, fractional, zero or
    /// negative values all give 0, so callers treat 0 as no id.
    /// </summary>
    internal static long Id(JsonElement row, string key)
    {
        return row.ValueKind == JsonValueKind.Object &&
            row.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var result) && result > 0
                ? result
                : 0;
    }

    /// <summary>
    /// True only for JSON true or the integer 1. The string "1", false and any other number read as
    /// false.
    /// </summary>
    private static bool Flag(JsonElement row, string key)
    {
        return row.ValueKind == JsonValueKind.Object &&
            row.TryGetProperty(key, out var value) &&
            (value.ValueKind == JsonValueKind.True ||
                (value.ValueKind == JsonValueKind.Number &&
                    value.TryGetInt32(out var result) && result == 1));
    }

    /// <summary>
    /// blockReference is called only when the row says this user blocked the other, so the other
    /// rows get no blockRef key. The online value is an integer from 0 to 2, or null when it is
    /// missing, non-numeric or out of range.
    /// </summary>
    internal static object Conversation(
        JsonElement row,
        string reference,
        Func<string> blockReference)
    {
        var output = new Dictionary<string, object?>
        {
            ["ref"] = reference,
            ["name"] = Value(row, "otherUserNickname", 100),
            ["online"] = Value(row, "otherUserSignInStatus", 2000) is JsonElement status
                && status.TryGetInt32(out var state)
                && state is >= 0 and <= 2 ? state : null
        };
        output["locale"] = Value(row, "otherUserLocale", 10);
        output["lastMessage"] = Value(row, "lastMessageContent", 200);
        output["lastTime"] = Value(row, "lastMessageTime", 40);
        output["unread"] = Value(row, "unreadCount");
        output["blockedMe"] = Flag(row, "isBlockedByOther");
        output["blockedByMe"] = Flag(row, "hasBlockedOther");
        output["banHistory"] = Flag(row, "otherUserHasBanHistory");
        output["banCount"] = Value(row, "otherUserBanCount");
        output["banActive"] = Flag(row, "otherUserBanActive");
        output["banReason"] = Value(row, "otherUserLastBanReason", 200);
        if (Flag(row, "hasBlockedOther"))
            output["blockRef"] = blockReference();
        return output;
    }

    /// <summary>
    /// A missing or non-positive sender id gives 0, so such a message reads as not incoming.
    /// </summary>
    internal static object Message(JsonElement row, long self)
    {
        var sender = Id(row, "fromUserId");
        return new
        {
            id = Value(row, "id"),
            incoming = sender != 0 && sender != self,
            text = Value(row, "content", 1000),
            quote = Quote(row),
            risky = Flag(row, "hasRiskyLink"),
            read = Flag(row, "isRead"),
            time = Value(row, "createTime", 40)
        };
    }

    /// <summary>
    /// Quote types other than "order" and "image", including a missing type, give null.
    /// </summary>
    private static object? Quote(JsonElement row)
    {
        var type = Value(row, "quoteType", 20) as string;
        if (type is not ("order" or "image"))
            return null;
        // The default JsonElement has the Undefined kind, so Value returns null for every field
        // when no snapshot is present or it fails to parse.
        var snapshot = default(JsonElement);
        if (Value(row, "quoteSnapshot", 8000) is string text)
        {
            // Clone lets the root element outlive the parsed document. Malformed JSON is ignored
            // and leaves the snapshot Undefined.
            try { snapshot = JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException) { }
        }
        // An order quote without a valid orderNo is dropped entirely. Reading with a limit of 65
        // keeps a 65-character number intact so it fails the 64-character check instead of being
        // truncated into a valid one.
        if (type == "order" &&
            (snapshot.ValueKind != JsonValueKind.Object ||
                Value(snapshot, "orderNo", 65) is not string orderNo ||
                !ValidOrderNumber(orderNo)))
            return null;
        // For orders, the id comes from the snapshot's orderId and falls back to the row's
        // quoteId.
        return type == "order" ? new
        {
            type,
            id = Value(snapshot, "orderId") ?? Value(row, "quoteId", 40),
            number = Value(snapshot, "orderNo", 65) is string number
                && ValidOrderNumber(number) ? number : null,
            kind = Value(snapshot, "displayType"),
            image = Value(snapshot, "mainImage"),
            quality = Value(snapshot, "qualityData", 4000),
            itemId = Value(snapshot, "itemId", 60),
            itemName = Value(snapshot, "itemName", 200),
            itemNameEn = Value(snapshot, "itemNameEn", 200),
            amount = Value(snapshot, "amount"),
            status = Value(snapshot, "status", 40),
            statusText = Value(snapshot, "statusText", 60),
            remaining = Value(snapshot, "remainingQuantity")
        } : new
        {
            type,
            width = Value(snapshot, "width"),
            height = Value(snapshot, "height")
        };
    }
}

internal sealed class MarketplaceContractReferences
{
    private readonly object gate = new();
    private readonly Dictionary<string, (string Owner, long Contract, long Participant)>
        references = new();
    /// <summary>
    /// Holds the last owner passed to Touch.
    /// </summary>
    private string? currentOwner;

    /// <summary>
    /// A different owner discards every reference issued so far, so those references then fail
    /// Resolve.
    /// </summary>
    internal void Touch(string owner)
    {
        lock (gate)
        {
            if (currentOwner == owner) return;
            references.Clear();
            currentOwner = owner;
        }
    }

    internal string Reference(string owner, long contract, long participant)
    {
        lock (gate)
        {
            // The linear scan returns the existing reference for the same owner, contract and
            // participant, so repeated calls give the same string.
            var existing = references.FirstOrDefault(entry =>
                entry.Value.Owner == owner &&
                entry.Value.Contract == contract &&
                entry.Value.Participant == participant).Key;
            if (existing is not null) return existing;
            // At 10,000 entries the whole table is cleared before adding, which invalidates all
            // earlier references.
            if (references.Count >= 10_000) references.Clear();
            // The 16 random bytes become 32 lowercase hex characters.
            var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var output = Convert.ToHexString(bytes).ToLowerInvariant();
            references[output] = (owner, contract, participant);
            return output;
        }
    }

    /// <summary>
    /// The reference must exist, match both owner and contract, and carry a positive participant.
    /// Otherwise the call throws.
    /// </summary>
    internal long Resolve(string owner, long contract, string reference)
    {
        lock (gate)
        {
            if (!references.TryGetValue(reference, out var value) ||
                value.Owner != owner ||
                value.Contract != contract ||
                value.Participant <= 0)
                throw new AccountBridgeHostException("marketplace.invalid_request");
            return value.Participant;
        }
    }
}
