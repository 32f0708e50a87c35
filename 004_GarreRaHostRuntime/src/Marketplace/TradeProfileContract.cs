/*
 * Validates and shapes a marketplace trade profile stored as JSON. Project builds a read model
 * from the raw profile and tolerates a malformed day list. Merge overlays a client's changes on
 * the current profile, checks each required field and the combined values, and returns the fields
 * to send. Rejection maps a remote error code and message to a stable error key. Failures are
 * AccountBridgeHostException values whose codes begin with trade_profile.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Marketplace;

internal static class TradeProfileContract
{
    private static readonly string[] Required = ["tradeTime", "tradeStartTime", "tradeEndTime", "timezoneId", "userMobile"], Optional = ["mark", "language", "profileBackground"];

    internal static AccountBridgeHostException Error(string suffix) => new("trade_profile." + suffix, false);
    internal static object Project(JsonElement raw)
    {
        // A missing achievement leaves a default element, and Field returns null for it because it
        // is not an object.
        var display = raw.TryGetProperty("achievement", out var achievement) ? achievement : default;
        return new
        {
            tradeTime = StoredDays(raw), tradeStartTime = raw.Field("tradeStartTime"), tradeEndTime = raw.Field("tradeEndTime"),
            timezoneId = raw.Field("timezoneId"), userMobile = raw.Field("userMobile"), mark = raw.Field("mark"),
            language = raw.Field("language"), score = display.Field("point"), orderLimit = display.Field("orderLimit"),
            completedTransactionCount = raw.Field("completedTransactionCount")
        };
    }
    /// <summary>
    /// Falls back to seven zeros when the stored day list is invalid, so reading a profile never
    /// fails because of it.
    /// </summary>
    internal static int[] StoredDays(JsonElement raw) { try { return Days(raw); } catch (AccountBridgeHostException) { return new int[7]; } }
    internal static int[] Days(JsonElement raw)
    {
        // The day list may be a JSON array or a string holding one, and an absent, null or blank
        // value gives seven zeros. Any other value must be exactly seven entries of 0 or 1, such
        // as [1,1,1,1,1,0,0], or it fails with no_day.
        if (!raw.TryGetProperty("tradeTime", out var value) || value.ValueKind == JsonValueKind.Null || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()))) return new int[7];
        // A non-array value, a non-integer entry and a badly formed embedded string all surface as
        // the same no_day error.
        try { if (value.ValueKind == JsonValueKind.String) value = JsonSerializer.Deserialize<JsonElement>(value.GetString()!); var result = value.EnumerateArray().Select(x => x.GetInt32()).ToArray(); if (result.Length != 7 || result.Any(x => x is not (0 or 1))) throw Error("no_day"); return result; }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { throw Error("no_day"); }
    }
    internal static Dictionary<string, object?> Merge(JsonElement current, JsonElement changes)
    {
        // Changes must be an object that names only known fields. Any other key rejects the whole
        // update.
        if (changes.ValueKind != JsonValueKind.Object || changes.EnumerateObject().Any(p => !Required.Contains(p.Name) && !Optional.Contains(p.Name))) throw Error("rejected");
        var result = new Dictionary<string, object?>();
        // Each required field comes from the changes when present and from the current profile
        // otherwise. A missing or null value fails with that field's code, and both time fields
        // use time_range.
        foreach (var key in Required) { var source = changes.TryGetProperty(key, out _) ? changes : current; if (key == "tradeTime") result[key] = Days(source); else if (!source.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) throw Error(key == "timezoneId" ? "timezone_invalid" : key == "userMobile" ? "contact_invalid" : "time_range"); else result[key] = value.Clone(); }
        // Times must be 24-hour HH:mm strings; 09:30 becomes 570 minutes.
        int Minutes(string key) { var text = result[key] is JsonElement e && e.ValueKind == JsonValueKind.String ? e.GetString() : ""; if (!Regex.IsMatch(text!, "^(?:[01][0-9]|2[0-3]):[0-5][0-9]$")) throw Error("time_range"); return int.Parse(text![..2]) * 60 + int.Parse(text[3..]); }
        // The window may cross midnight: 22:00 to 01:00 gives (60 - 1320 + 1440) % 1440 = 180
        // minutes and passes. Windows under 60 minutes fail, including equal start and end, which
        // give 0.
        if (!((int[])result["tradeTime"]!).Contains(1)) throw Error("no_day"); if ((Minutes("tradeEndTime") - Minutes("tradeStartTime") + 1440) % 1440 < 60) throw Error("time_range");
        // The contact must be a string of at least five characters after trimming. The time zone
        // must be a positive integer id.
        if (result["userMobile"] is not JsonElement phone || phone.ValueKind != JsonValueKind.String || (phone.GetString()?.Trim().Length ?? 0) < 5) throw Error("contact_invalid"); if (result["timezoneId"] is not JsonElement timezone || timezone.ValueKind != JsonValueKind.Number || !timezone.TryGetInt64(out var timezoneId) || timezoneId <= 0) throw Error("timezone_invalid");
        // Optional fields are taken only from the changes, never from the current profile, and
        // must be strings. language must be "0" or "1", and the background may be at most 512
        // characters.
        foreach (var key in Optional) if (changes.TryGetProperty(key, out var value)) { if (value.ValueKind != JsonValueKind.String) throw Error("rejected"); var text = value.GetString(); if (key == "language" && text is not ("0" or "1") || key == "profileBackground" && text!.Length > 512) throw Error("rejected"); result[key] = text; }
        return result;
    }
    /// <summary>
    /// 403 and 401 map to marketplace codes. Otherwise the message is checked against fixed
    /// substrings in order, and the first match picks timezone_invalid, contact_invalid, no_day or
    /// time_range. A null message or no match gives rejected.
    /// </summary>
    internal static string Rejection(long code, string? message) { if (code == (long)HttpStatusCode.Forbidden) return "marketplace.forbidden"; if (code == (long)HttpStatusCode.Unauthorized) return "marketplace.sign_in_required"; var text = message ?? ""; return "trade_profile." + (text.Contains("时区") ? "timezone_invalid" : text.Contains("联系方式") ? "contact_invalid" : text.Contains("选择一天") || text.Contains("交易开启配置") ? "no_day" : text.Contains("交易时间") || text.Contains("交易开始时间") || text.Contains("交易结束时间") ? "time_range" : "rejected"); }
    /// <summary>
    /// Returns a clone so the value stays usable after the source document is disposed. Gives null
    /// when the source is not an object or lacks the key.
    /// </summary>
    internal static object? Field(this JsonElement source, string key) => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(key, out var value) ? value.Clone() : null;
}
