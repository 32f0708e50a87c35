/*
 * Builds the text for a continuous-play notice from a play duration. Locales starting with "zh" in
 * any case get Chinese, either traditional or simplified as Traditional decides. All other locales
 * get English.
 */
using System;
using System.Globalization;

namespace GarreRa.HostRuntime.Notifications;

public sealed record ContinuousPlayNotificationContent(TimeSpan Duration)
{
    /// <summary>
    /// Negative durations count as zero, and the rest rounds to the nearest half hour: 1.74h gives
    /// 1.5, and 1.75h gives 2.
    /// </summary>
    public double Hours => Math.Round(Math.Max(0, Duration.TotalHours) * 2, MidpointRounding.AwayFromZero) / 2;
    public string Number => Hours.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// English uses the singular only when the rounded value is exactly 1, so 1.2h reads "hour".
    /// </summary>
    public string Unit(string locale) => locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
        ? (Traditional(locale) ? "小時" : "小时")
        : (Hours == 1 ? "hour" : "hours");

    public string Label(string locale) => locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
        ? (Traditional(locale) ? "連續遊玩" : "连续游玩")
        : "Continuous play";

    public string Now(string locale, DateTimeOffset instant) =>
        (locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? (Traditional(locale) ? "現在 " : "现在 ")
            : "Now ") + instant.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Case-sensitive exact match, so "zh-hant" or "zh-Hant-TW" fall back to simplified.
    /// </summary>
    private static bool Traditional(string locale) => locale is "zh-TW" or "zh-Hant" or "zh-HK";
}
