/*
 * Turns raw marketplace JSON rows into size-bounded projections of contracts, participants,
 * milestones, trade orders and manifests, and validates user input into request payloads for
 * listings and checklists. The projections never throw on missing or odd fields; they yield null
 * instead. Long strings are cut to fixed lengths, and HTML descriptions are reduced to plain text.
 * The request builders do the reverse and reject any missing, malformed or out-of-range field with
 * the single marketplace.listing_invalid exception. A last helper rewrites a trade notice's item
 * summary into English or Chinese.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.HostRuntime.Marketplace;

internal static partial class MarketplaceContracts
{
    internal static readonly string[] Types = ["BOUNTY", "SERVICE", "COOPERATION"];

    /// <summary>
    /// Helpers for PlainText: one strips tags, one collapses runs of spaces or tabs to one space,
    /// and one turns three or more newlines into one blank line.
    /// </summary>
    [GeneratedRegex("<[^>]*>")] private static partial Regex Tags();
    [GeneratedRegex("[ \\t]+")] private static partial Regex Spaces();
    [GeneratedRegex("\\n{3,}")] private static partial Regex Blank();
    /// <summary>
    /// Returns a string cut to max characters, a number as a cloned JsonElement, or a bool. A
    /// missing key, a non-object row or any other kind gives null. Clone keeps the number usable
    /// after its source document is disposed.
    /// </summary>
    private static object? Value(JsonElement row, string key, int max = 2_000) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value)
            ? value.ValueKind switch { JsonValueKind.String => (object?)value.GetString()?[..Math.Min(max, value.GetString()!.Length)], JsonValueKind.Number => value.Clone(), JsonValueKind.True or JsonValueKind.False => value.GetBoolean(), _ => null }
            : null;

    /// <summary>
    /// Blank input gives null. Example: "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b &amp;amp; c&lt;/p&gt;"
    /// becomes "a\nb &amp; c" after marking breaks, stripping tags, decoding and trimming, and is
    /// then cut to max.
    /// </summary>
    internal static string? PlainText(string? html, int max)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;
        // A newline goes before each <br and </p> so line breaks survive when the tags are
        // stripped in the next step.
        var text = html.Replace("<br", "\n<br", StringComparison.OrdinalIgnoreCase).Replace("</p>", "\n</p>", StringComparison.OrdinalIgnoreCase);
        text = WebUtility.HtmlDecode(Tags().Replace(text, ""));
        // Carriage returns are dropped before spaces collapse, so CRLF breaks count as single
        // newlines for the blank-line rule.
        text = Blank().Replace(Spaces().Replace(text.Replace("\r", ""), " "), "\n\n").Trim();
        return text.Length > max ? text[..max] : text;
    }

    /// <summary>
    /// The chat callback runs only for a positive creatorId. creatorOnline is null unless
    /// creatorStatus is an integer, and then true for 1 or 2. eligible is null when no reputation
    /// is given; otherwise minReputation, or 0 when absent, is the threshold. description is cut to
    /// 8000 characters before HTML cleanup and to 2000 after.
    /// </summary>
    internal static Dictionary<string, object?> Contract(JsonElement row, Func<long, string?> chat, long self = 0, long? reputation = null) => new()
    {
        ["id"] = Value(row, "id"), ["number"] = Value(row, "contractNumber", 60), ["type"] = Value(row, "contractType", 20),
        ["creator"] = MarketplaceRecords.Mask(Value(row, "creatorNickname", 100) as string), ["creatorChat"] = MarketplaceChat.Id(row, "creatorId") is var creator && creator > 0 ? chat(creator) : null,
        ["creatorReputation"] = Value(row, "creatorReputation"), ["creatorOnline"] = Value(row, "creatorStatus") is JsonElement status && status.TryGetInt32(out var normal) ? normal is 1 or 2 : null,
        ["fleet"] = Value(row, "creatorType") is JsonElement kind && kind.TryGetInt32(out var fleet) && fleet == 1, ["fleetSid"] = Value(row, "organizationSid", 50),
        ["title"] = Value(row, "title", 100), ["description"] = PlainText(Value(row, "description", 8_000) as string, 2_000), ["location"] = Value(row, "locationDescription", 500),
        ["rewardType"] = Value(row, "rewardType", 10), ["rewardUec"] = Value(row, "rewardUec"), ["rewardNote"] = Value(row, "rewardDescription", 500),
        ["slots"] = Value(row, "maxParticipants"), ["taken"] = Value(row, "currentParticipants"), ["applications"] = Value(row, "applyCount"),
        ["minReputation"] = Value(row, "minReputation"), ["requirements"] = Value(row, "otherRequirements", 1_000), ["status"] = Value(row, "status"),
        ["expireTime"] = Value(row, "expireTime", 40), ["startTime"] = Value(row, "startTime", 40), ["completeTime"] = Value(row, "completeTime", 40), ["createTime"] = Value(row, "createTime", 40),
        ["mine"] = self > 0 && MarketplaceChat.Id(row, "creatorId") == self, ["eligible"] = reputation is null ? null : reputation >= (MarketplaceTradePolicy.Number(row, "minReputation") ?? 0),
    };
    /// <summary>
    /// The numeric id goes through the reference callback rather than being exposed. ships keeps up
    /// to 20 string entries, each cut to 80 characters, and is empty when absent. rejoined and both
    /// reviewed flags are true only for a JSON true.
    /// </summary>
    internal static object Participant(JsonElement row, Func<long, string?> chat, Func<long, string> reference) => new
    {
        id = reference(MarketplaceChat.Id(row, "id")), nickname = MarketplaceRecords.Mask(Value(row, "userNickname", 100) as string), chat = MarketplaceChat.Id(row, "userId") is var user && user > 0 ? chat(user) : null,
        reputation = Value(row, "userReputation"), organization = Value(row, "organizationName", 100), message = Value(row, "applyMessage", 1_000),
        ships = row.ValueKind == JsonValueKind.Object && row.TryGetProperty("applyShipNames", out var ships) && ships.ValueKind == JsonValueKind.Array ? ships.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.String).Take(20).Select(s => s.GetString()!.Length > 80 ? s.GetString()![..80] : s.GetString()!).ToArray() : [],
        status = Value(row, "status"), rejoined = Value(row, "rejoined") is true, applyTime = Value(row, "applyTime", 40), acceptTime = Value(row, "acceptTime", 40), completeTime = Value(row, "completeTime", 40),
        rejectReason = Value(row, "rejectReason", 500), breachReason = Value(row, "breachReason", 500), workDescription = Value(row, "workDescription", 1_000),
        reviewedByCreator = Value(row, "isReviewedByCreator") is true, reviewedByParticipant = Value(row, "isReviewedByParticipant") is true,
    };

    /// <summary>
    /// Plain projection; titles, descriptions and times are length-capped like the other
    /// projections.
    /// </summary>
    internal static object Milestone(JsonElement row) => new
    {
        id = Value(row, "id"), order = Value(row, "milestoneOrder"), title = Value(row, "title", 200), description = Value(row, "description", 1_000),
        reward = Value(row, "rewardAmount"), status = Value(row, "status"), completeTime = Value(row, "completeTime", 40), confirmTime = Value(row, "confirmTime", 40),
    };
}

internal static class MarketplaceListingProjection
{
    /// <summary>
    /// Unlike the contract Value, this clones any value kind, arrays and objects included, with no
    /// length cap.
    /// </summary>
    private static object? Value(JsonElement row, string key) => row.TryGetProperty(key, out var value) ? value.Clone() : null;
    /// <summary>
    /// Returns the first non-blank string of thumbnailUrl, then thumbnailUrlHd, and null for
    /// non-objects.
    /// </summary>
    private static string? Image(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var key in new[] { "thumbnailUrl", "thumbnailUrlHd" })
            if (row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                return value.GetString();
        return null;
    }
    internal static object Order(JsonElement row)
    {
        // Item-level fields come from the first itemDetails entry only. If that array is absent or
        // empty, Pick returns null.
        var first = row.TryGetProperty("itemDetails", out var details) && details.ValueKind == JsonValueKind.Array ? details.EnumerateArray().FirstOrDefault() : default;
        object? Pick(string key) => first.ValueKind == JsonValueKind.Object ? Value(first, key) : null;
        object? displayType = Value(row, "displayType");
        // displayType 3 marks a barter whatever the creatorType. Otherwise creatorType 0 is "buy"
        // and any other value is "sell"; for example, displayType 1 with creatorType 2 yields
        // "sell".
        string side = MarketplaceTradePolicy.Number(row, "displayType") == 3 ? "barter" : MarketplaceTradePolicy.Number(row, "creatorType") == 0 ? "buy" : "sell";
        return new
        {
            orderNumber = Value(row, "orderNumber"), itemName = Value(row, "itemName"), itemId = Pick("itemId"), side, remaining = Value(row, "remainingQuantity"),
            unitPrice = Value(row, "unitPrice"), active = MarketplaceTradePolicy.Number(row, "status") == 1, fleetOnly = MarketplaceTradePolicy.Number(row, "displayType") == 2, locationId = Value(row, "locationId"),
            locationName = Value(row, "locationName"), qualityData = Pick("qualityData"), imageUrl = Image(first) ?? MarketplaceTradePolicy.Text(row, "thumbnailUrl"), displayType, creatorType = Value(row, "creatorType"), itemCount = Value(row, "itemCount"),
            expireTime = Value(row, "expireTime"), timezoneId = Value(row, "timezoneId"), hasOngoingTransactions = Value(row, "hasOngoingTransactions"), rank = default(int?), sell = default(decimal?), buy = default(decimal?),
        };
    }
    /// <summary>
    /// Projects a saved manifest with at most its first 50 items, each with its own image lookup.
    /// </summary>
    internal static object Manifest(JsonElement row) => new
    {
        id = Value(row, "id"), title = Value(row, "title"), remark = Value(row, "remark"), updateTime = Value(row, "updateTime"),
        items = row.TryGetProperty("itemDetails", out var details) && details.ValueKind == JsonValueKind.Array ? details.EnumerateArray().Take(50).Select(item => new
        {
            itemId = Value(item, "itemId"), itemName = Value(item, "itemName"), quantity = Value(item, "quantity"), unitPrice = Value(item, "unitPrice"),
            qualityData = Value(item, "qualityData"), imageUrl = Image(item),
        }).ToArray() : [],
    };
}

internal static class MarketplaceListingRequest
{
    /// <summary>
    /// Maps the allowed durations to wire codes: 7 days becomes 0, 14 becomes 1 and 0 becomes 2.
    /// Any other value throws.
    /// </summary>
    internal static int Expiry(long days) => days == 0 ? 2 : days == 7 ? 0 : days == 14 ? 1 : throw Invalid();
    internal static AccountBridgeHostException Invalid() => new("marketplace.listing_invalid");
    /// <summary>
    /// Accepts a JSON integer or a numeric string, with inclusive bounds. For example, "12" passes
    /// with the defaults, while 0 or 1000000 throws.
    /// </summary>
    internal static long Integer(JsonElement input, string key, long min = 1, long max = 999_999)
    {
        if (!input.TryGetProperty(key, out var raw))
            throw Invalid();
        var value = raw.ValueKind == JsonValueKind.Number && raw.TryGetInt64(out var number) ? number : raw.ValueKind == JsonValueKind.String && long.TryParse(raw.GetString(), out number) ? number : throw Invalid();
        if (value < min || value > max)
            throw Invalid();
        return value;
    }
    /// <summary>
    /// Control characters, newlines included, are refused along with blank and over-long text.
    /// </summary>
    internal static string Text(JsonElement input, string key, int maximum)
    {
        var text = MarketplaceTradePolicy.Text(input, key);
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text.Any(char.IsControl))
            throw Invalid();
        return text;
    }
    /// <summary>
    /// The flag must be present and be a JSON boolean; null or "true" as a string throws.
    /// </summary>
    internal static bool Visible(JsonElement input) => input.TryGetProperty("visible", out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw Invalid();
    /// <summary>
    /// Barter offers are priced at 0 without reading price. Otherwise price must be a number above
    /// 0 and at most 10^18.
    /// </summary>
    internal static decimal Price(JsonElement input, bool barter = false) =>
        barter ? 0 : input.TryGetProperty("price", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) && number > 0 && number <= 1_000_000_000_000_000 ? number : throw Invalid();
    /// <summary>
    /// An absent, null or blank quality gives null. Otherwise a 0–1000 integer is serialized; for
    /// example, 500 with minimum set gives {"qualityType":"material","minQualityValue":500}.
    /// </summary>
    internal static string? Quality(JsonElement input, bool minimum = false)
    {
        if (!input.TryGetProperty("quality", out var raw) || raw.ValueKind is JsonValueKind.Null || raw.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(raw.GetString()))
            return null;
        var value = Integer(input, "quality", 0, 1_000);
        return minimum ? JsonSerializer.Serialize(new { qualityType = "material", minQualityValue = value }) : JsonSerializer.Serialize(new { qualityType = "material", qualityValue = value });
    }
    /// <summary>
    /// In manifest mode the offered items come from the manifest and itemId is not read. quantity
    /// is sent as reward. The "side" cap of 6 characters fits "barter", the longest accepted value.
    /// </summary>
    internal static object Create(JsonElement input, JsonElement manifest = default)
    {
        var side = Text(input, "side", 6);
        if (side is not ("sell" or "buy" or "barter")) throw Invalid();
        var manifestMode = manifest.ValueKind == JsonValueKind.Object;
        var item = manifestMode ? 0 : Integer(input, "itemId", 1, long.MaxValue);
        var quantity = Integer(input, "quantity", 1, 999_999);
        object[]? wanted = null;
        if (side == "barter")
        {
            // A barter must want 1 to 50 items. Each itemId must be unique and differ from the
            // offered item; ToArray runs these checks at once.
            if (!input.TryGetProperty("wanted", out var requested) || requested.ValueKind != JsonValueKind.Array || requested.GetArrayLength() is < 1 or > 50) throw Invalid();
            var ids = new HashSet<long>();
            wanted = requested.EnumerateArray().Select(row =>
            {
                var id = Integer(row, "itemId", 1, long.MaxValue);
                if (id == item || !ids.Add(id)) throw Invalid();
                return (object)new { itemId = id, quantity = Integer(row, "quantity", 1, 999_999) };
            }).ToArray();
        }
        // Outside manifest mode there is a single offer. Its quantity is offeredQuantity, from 1
        // to 999, only for barters that supply it, and 1 otherwise. Buy orders send quality as a
        // minimum.
        var offers = manifestMode ? ManifestItems(manifest) :
            [new { itemId = item, quantity = side == "barter" && input.TryGetProperty("offeredQuantity", out var offered) ? Integer(input, "offeredQuantity", 1, 999) : 1, amount = Price(input, side == "barter"), quality = Quality(input, side == "buy") }];
        // Both sell and barter map to direction 1. expiryDays passes the 0–14 range check first,
        // then Expiry, so only 0, 7 or 14 succeed.
        return new { direction = side == "buy" ? 0 : 1, location = Integer(input, "location", 1, long.MaxValue), reward = quantity,
            visibleToFleet = Visible(input) ? 1 : 0, expiryDays = Expiry(Integer(input, "expiryDays", 0, 14)), items = offers, wantedItems = wanted,
            manifestId = input.TryGetProperty("manifestId", out var manifestId) && manifestId.ValueKind != JsonValueKind.Null ? Integer(input, "manifestId", 1, long.MaxValue) : (long?)null };
    }

    /// <summary>
    /// A manifest must hold 2 to 50 items, each with a positive unitPrice. qualityData passes
    /// through as raw text.
    /// </summary>
    private static object[] ManifestItems(JsonElement manifest)
    {
        if (!manifest.TryGetProperty("itemDetails", out var details) || details.ValueKind != JsonValueKind.Array || details.GetArrayLength() is < 2 or > 50) throw Invalid();
        return details.EnumerateArray().Select(row =>
        {
            if (!row.TryGetProperty("unitPrice", out var priceValue) || !priceValue.TryGetDecimal(out var amount) || amount <= 0) throw Invalid();
            return new
            {
            itemId = Integer(row, "itemId", 1, long.MaxValue), quantity = Integer(row, "quantity", 1, 999_999),
            amount, quality = MarketplaceTradePolicy.Text(row, "qualityData"),
            };
        }).ToArray();
    }

    /// <summary>
    /// id is free text of up to 100 characters here, whereas Checklist ids are numeric. Buy updates
    /// send quality as a minimum.
    /// </summary>
    internal static object Update(JsonElement input, bool barter, bool buy = false) => new
    {
        id = Text(input, "id", 100), amount = Price(input, barter),
        quantity = Integer(input, "quantity", 1, 999_999), visibleToFleet = Visible(input) ? 1 : 0, expiryDays = Expiry(Integer(input, "expiryDays", 0, 14)), quality = Quality(input, buy),
    };

    /// <summary>
    /// A checklist needs a name of up to 50 characters and 2 to 50 items with distinct itemIds.
    /// Each item has a positive price and an exact quality.
    /// </summary>
    internal static object Checklist(JsonElement input, bool update)
    {
        var name = Text(input, "name", 50);
        if (!input.TryGetProperty("items", out var requested) || requested.ValueKind != JsonValueKind.Array || requested.GetArrayLength() is < 2 or > 50)
            throw Invalid();
        var ids = new HashSet<long>();
        var items = requested.EnumerateArray().Select(row =>
        {
            var id = Integer(row, "itemId", 1, long.MaxValue);
            if (!ids.Add(id)) throw Invalid();
            return new
            {
                itemId = id, quantity = Integer(row, "quantity", 1, 999_999),
                amount = Price(row, false), quality = Quality(row),
            };
        }).ToArray();
        // A missing remark becomes an empty string; more than 200 characters throws. The id is
        // required only when updating.
        var remark = MarketplaceTradePolicy.Text(input, "remark") ?? "";
        if (remark.Length > 200) throw Invalid();
        return new { id = update ? Integer(input, "id", 1, long.MaxValue) : (long?)null, name, items, remark };
    }
}

internal static class MarketplaceNoticeItem
{
    /// <summary>
    /// Builds the notice summary from the order's item arrays when present, and otherwise from the
    /// legacy Chinese text. A language not starting with "zh" gives English. TW, Hant or HK picks
    /// the traditional forms.
    /// </summary>
    internal static string Describe(JsonElement order, string legacy, string? language = null)
    {
        language ??= System.Globalization.CultureInfo.CurrentUICulture.Name;
        var en = !language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var hant = language.Contains("TW", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            || language.Contains("HK", StringComparison.OrdinalIgnoreCase);
        static string Count(string name, int count, bool en, bool hant) => en ? $"{name} ({count} items)" : hant ? $"{name}（共 {count} 件）" : $"{name}（共 {count} 件）";
        JsonElement Rows(string key) => order.ValueKind == JsonValueKind.Object && order.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array
            ? value : default;
        static string Names(JsonElement rows) => rows.ValueKind == JsonValueKind.Array ?
            string.Join("、", rows.EnumerateArray().Take(3).Select(x => TradeNotificationEvent.TextField(x, "name"))) : "";
        // More than three rows show the first three names plus the total count. For example, five
        // rows give "A、B、C (5 items)" in English.
        string List(JsonElement rows)
        {
            return rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 3
                ? Count(Names(rows), rows.GetArrayLength(), en, hant) : Names(rows);
        }
        var provided = Rows("providedItems");
        var wanted = Rows("wantedItems");
        // The legacy text is split at the first " 换取 " into the given part and the received part.
        var parts = legacy.Split(" 换取 ", 2);
        var give = parts[0];
        var separator = give.IndexOf("】，包含物品：", StringComparison.Ordinal);
        // For a checklist-style give part, the name sits between the 3-character prefix and the
        // separator. separator >= 4 ensures the name is not empty. The count is the length of
        // providedItems, or else the number of entries listed after the separator.
        if (give.StartsWith("清单【", StringComparison.Ordinal) && separator >= 4)
        {
            var count = provided.ValueKind == JsonValueKind.Array ? provided.GetArrayLength()
                : give[(separator + "】，包含物品：".Length)..].Split('、', StringSplitOptions.RemoveEmptyEntries).Length;
            give = Count(give[3..separator], count, en, hant);
        }
        else if (provided.ValueKind == JsonValueKind.Array && provided.GetArrayLength() > 0) give = List(provided);
        else if (give.Length == 0) give = TradeNotificationEvent.TextField(order, "productName");
        // Wanted items take priority for the received side. Next comes the legacy received part,
        // and with neither, only the given part is returned.
        return wanted.ValueKind == JsonValueKind.Array && wanted.GetArrayLength() > 0
            ? en ? $"Give {give} for {List(wanted)}" : hant ? $"給出 {give} 換取 {List(wanted)}" : $"给出 {give} 换取 {List(wanted)}"
            : parts.Length == 2
                ? en ? $"Give {give} for {parts[1]}" : hant ? $"給出 {give} 換取 {parts[1]}" : $"给出 {give} 换取 {parts[1]}"
                : give;
    }
}
