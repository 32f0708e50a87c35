/*
 * Two immutable records model a profile's weekly trade window and its public facts. The window can
 * be built leniently from a raw object by FromFenlaria, which returns null on any bad field, or
 * strictly by Parse, which throws JsonException. Both paths go through the same Valid check.
 * Public facts are parsed strictly: unknown or repeated keys, out-of-range numbers, malformed
 * days, other languages or a non-boolean ban state all throw. Each record's ToPayload builds an
 * anonymous object that carries an init-only offset in minutes in place of the stored timezone id.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Marketplace;

namespace GarreRa.HostRuntime.Account;

sealed record PersonalProfileTradeWindow(
    int[] Days,
    string Start,
    string End,
    long TimezoneId)
{
    /// <summary>
    /// Set only through init, never by FromFenlaria or Parse; it still takes part in record
    /// equality but not in Fingerprint.
    /// </summary>
    internal int? OwnerOffsetMinutes { get; init; }

    internal static PersonalProfileTradeWindow?
        FromFenlaria(JsonElement raw)
    {
        // A non-object input means no window rather than an error.
        if (raw.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var days = TradeProfileContract.StoredDays(raw);
        // ReadTime keeps only the first five characters, so "09:30:00" becomes "09:30".
        var start = ReadTime(raw, "tradeStartTime");
        var end = ReadTime(raw, "tradeEndTime");
        var zone = 0L;
        // The zone may be a JSON number or a numeric string, so both 8 and "8" give 8; a
        // fractional number fails TryGetInt64.
        var hasZone = raw.TryGetProperty("timezoneId", out var z)
            && ((z.ValueKind == JsonValueKind.Number
                    && z.TryGetInt64(out zone))
                || (z.ValueKind == JsonValueKind.String
                    && long.TryParse(
                        z.GetString(),
                        out zone)));

        // A missing zone is passed as 0, which fails the 1 to 100000 range, so a window without a
        // zone is rejected.
        return !Valid(days, start, end, hasZone ? zone : 0)
            ? null
            : new(days!, start!, end!, zone);
    }

    internal static bool Valid(
        int[]? days,
        string? start,
        string? end,
        long zone)
    {
        // Requires exactly seven 0/1 flags with at least one 1, two HH:mm times that differ, and a
        // zone in range; days [1,1,1,1,1,0,0] with "09:00", "18:00" and zone 8 passes, but "09:00"
        // to "09:00" fails.
        return days is { Length: 7 }
               && days.All(d => d is 0 or 1)
               && days.Contains(1)
               && start != null
               && end != null
               && Time.IsMatch(start)
               && Time.IsMatch(end)
               && start != end
               && zone is >= 1 and <= 100000;
    }

    internal static PersonalProfileTradeWindow? Parse(JsonElement value)
    {
        // JSON null means no window; any other value must match the strict shape.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Sorting the names and comparing them with the sorted list demands exactly these four
        // keys, each once; a duplicate key yields five names and fails.
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject()
                .Select(p => p.Name)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(
                    new[]
                    {
                        "days",
                        "end",
                        "start",
                        "timezoneId"
                    },
                    StringComparer.Ordinal))
        {
            throw new JsonException(
                "Invalid trade window.");
        }

        // Wrong element kinds here throw the accessor exceptions of System.Text.Json rather than
        // the JsonException below.
        var days = value.GetProperty("days")
            .EnumerateArray()
            .Select(d => d.GetInt32())
            .ToArray();
        var start = value.GetProperty("start")
            .GetString();
        var end = value.GetProperty("end")
            .GetString();
        var zone = value.GetProperty("timezoneId")
            .GetInt64();
        if (!Valid(days, start, end, zone))
        {
            throw new JsonException(
                "Invalid trade window.");
        }

        return new PersonalProfileTradeWindow(
            days!,
            start!,
            end!,
            zone);
    }

    internal object ToPayload()
    {
        // TimezoneId is left out; ownerOffsetMinutes is null unless it was set through init.
        return new
        {
            days = Days,
            start = Start,
            end = End,
            ownerOffsetMinutes = OwnerOffsetMinutes
        };
    }

    /// <summary>
    /// Example: "1,1,1,1,1,0,0|09:00|18:00|8"; OwnerOffsetMinutes is not included.
    /// </summary>
    internal string Fingerprint =>
        $"{string.Join(',', Days)}|{Start}|{End}|{TimezoneId}";

    /// <summary>
    /// A 24-hour clock from 00:00 to 23:59, so "24:00" and "9:30" are rejected.
    /// </summary>
    static readonly Regex Time = new(
        "^(?:[01][0-9]|2[0-3]):[0-5][0-9]$",
        RegexOptions.CultureInvariant);

    internal static string? ReadTime(JsonElement source, string key)
    {
        // Null when the key is missing, the value is not a string, is shorter than five
        // characters, or its first five characters are not a time.
        return source.TryGetProperty(key, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: >= 5 } text
            && Time.IsMatch(text[..5])
                ? text[..5]
                : null;
    }
}

/// <summary>
/// Every fact is nullable; a missing key and an explicit JSON null both read as null.
/// </summary>
sealed record PersonalProfilePublicFacts(
    long? Reputation,
    long? CompletedTrades,
    long? SellOrders,
    long? BuyOrders,
    string? LastOnlineDay,
    string? SiteRegisteredDay,
    string? GameRegisteredDay,
    string? Language,
    long? TimezoneId,
    bool? Banned,
    int? BanCount)
{
    internal int? UtcOffsetMinutes { get; init; }

    internal static PersonalProfilePublicFacts Parse(
        JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            // The return type is non-nullable, but JSON null still returns null to the caller.
            return null!;
        }

        string[] allowed =
        [
            "banCount",
            "banned",
            "buyOrders",
            "completedTrades",
            "gameRegisteredDay",
            "language",
            "lastOnlineDay",
            "reputation",
            "sellOrders",
            "siteRegisteredDay",
            "timezoneId"
        ];
        // Missing keys are allowed, and unknown keys are rejected; a repeated key shows up as a
        // smaller distinct count than the total count.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Any(
                p => !allowed.Contains(
                    p.Name,
                    StringComparer.Ordinal))
            || value.EnumerateObject()
                .Select(p => p.Name)
                .Distinct(StringComparer.Ordinal)
                .Count()
                !=
                value.EnumerateObject().Count())
        {
            throw new JsonException(
                "Invalid public facts.");
        }

        JsonElement language =
            Field(value, "language");
        // Only "zh", "en" or null are accepted; a non-string value makes GetString throw its own
        // exception.
        if (language.ValueKind
                != JsonValueKind.Null
            && language.GetString()
                is not ("zh" or "en"))
        {
            throw new JsonException(
                "Invalid public language.");
        }

        JsonElement banned =
            Field(value, "banned");
        if (banned.ValueKind
            is not (JsonValueKind.True
                or JsonValueKind.False
                or JsonValueKind.Null))
        {
            throw new JsonException(
                "Invalid public ban state.");
        }

        // Range checks: reputation is within ±1e9, counts run from 0 to 1e9, the timezone from 1
        // to 100000, and banCount from 0 to 1e6, which fits in an int, so the cast keeps the
        // value.
        return new(
            Whole(value, "reputation",
                -1_000_000_000,
                1_000_000_000),
            Whole(value, "completedTrades",
                0,
                1_000_000_000),
            Whole(value, "sellOrders",
                0,
                1_000_000_000),
            Whole(value, "buyOrders",
                0,
                1_000_000_000),
            Day(value, "lastOnlineDay"),
            Day(value, "siteRegisteredDay"),
            Day(value, "gameRegisteredDay"),
            language.ValueKind
                == JsonValueKind.Null
                    ? null
                    : language.GetString(),
            Whole(value, "timezoneId",
                1,
                100_000),
            banned.ValueKind == JsonValueKind.Null
                ? null
                : banned.GetBoolean(),
            Whole(value, "banCount",
                0,
                1_000_000) is { } banCount
                ? (int)banCount
                : null);
    }

    static JsonElement Field(
        JsonElement source,
        string key)
    {
        // A missing key is swapped for the shared null element, so absence and explicit null take
        // the same path.
        return source.TryGetProperty(
            key,
            out JsonElement value)
                ? value
                : NullValue;
    }

    static long? Whole(
        JsonElement source,
        string key,
        long min,
        long max)
    {
        JsonElement value = Field(source, key);
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // GetInt64 throws for fractions or non-numbers; a value in range but outside the bounds,
        // such as completedTrades -1, becomes a JsonException.
        long result = value.GetInt64();
        return result < min || result > max
            ? throw new JsonException(
                "Invalid public fact.")
            : result;
    }

    static string? Day(
        JsonElement source,
        string key)
    {
        JsonElement value = Field(source, key);
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        string text = value.GetString()!;
        // Exact yyyy-MM-dd only, so a single-digit month fails; the original text is returned
        // unchanged.
        return !DateOnly.TryParseExact(
            text,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out _)
                ? throw new JsonException(
                    "Invalid public day.")
                : text;
    }

    internal object ToPayload()
    {
        // The payload carries utcOffsetMinutes instead of timezoneId.
        return new
        {
            reputation = Reputation,
            completedTrades = CompletedTrades,
            sellOrders = SellOrders,
            buyOrders = BuyOrders,
            lastOnlineDay = LastOnlineDay,
            siteRegisteredDay = SiteRegisteredDay,
            gameRegisteredDay = GameRegisteredDay,
            language = Language,
            utcOffsetMinutes = UtcOffsetMinutes,
            banned = Banned,
            banCount = BanCount
        };
    }

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document's lifetime, so it can
    /// be shared as a static.
    /// </summary>
    static readonly JsonElement NullValue =
        JsonDocument.Parse("null")
            .RootElement
            .Clone();
}
