using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Durable online clock. One canonical UTC `:00:00Z` hour; display is a
/// calendar day in device local time.
/// </summary>
internal static class LastOnlineDays
{
    internal const string HeaderName = "X-GarreRa-Last-Online";
    internal const string HeaderValue = "hour-v1";
    internal const string HourField = "lastOnlineHour";
    internal const int Cap = 30;

    internal static void Apply(HttpRequestMessage request)
    {
        request.Headers.Add(HeaderName, HeaderValue);
    }

    /// <summary>Parse snapshot lastOnlineHour when present (null if absent).</summary>
    internal static DateTimeOffset? ReadHour(JsonElement row)
    {
        // An absent or JSON-null field means no hour. Any other non-string kind throws.
        if (!row.TryGetProperty(HourField, out var prop) || prop.ValueKind == JsonValueKind.Null)
            return null;
        if (prop.ValueKind != JsonValueKind.String)
            throw new JsonException("Invalid lastOnlineHour.");
        // A malformed string throws instead of returning null, so bad data is not treated as
        // absent.
        return ParseHour(prop.GetString())
            ?? throw new JsonException("Invalid lastOnlineHour.");
    }

    /// <summary>Exact UTC instant at :00:00Z or null.</summary>
    internal static DateTimeOffset? ParseHour(string? text)
    {
        // Twenty characters is the full yyyy-MM-ddTHH:00:00Z form. Non-zero minutes or seconds
        // fail the format, and the epoch itself is rejected.
        if (text is null || text.Length != 20 || !text.EndsWith('Z'))
            return null;
        return DateTimeOffset.TryParseExact(
                text,
                "yyyy-MM-dd'T'HH':00:00Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
            && parsed > DateTimeOffset.UnixEpoch
                ? parsed
                : null;
    }

    /// <summary>Local calendar-day delta, clamped to 0..30.</summary>
    internal static int CalendarDays(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Days count local midnights crossed, not 24-hour spans. 23:00 to 01:00 the next local day
        // is 1.
        var from = TimeZoneInfo.ConvertTime(at, zone).Date;
        var to = TimeZoneInfo.ConvertTime(now, zone).Date;
        // A future instant gives a negative delta, which clamps to 0.
        return Math.Clamp((to - from).Days, 0, Cap);
    }

    /// <summary>Hour wins when present; old row falls back to its legacy UTC instant.</summary>
    internal static int? Resolve(
        DateTimeOffset? hour,
        DateTimeOffset? legacyAt,
        DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        // The hour wins even when the legacy instant is later.
        var at = hour ?? legacyAt;
        return at is null ? null : CalendarDays(at.Value, now, zone ?? TimeZoneInfo.Local);
    }
}
