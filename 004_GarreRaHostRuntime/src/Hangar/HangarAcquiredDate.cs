/*
 * Reads a membership-center acquisition-date string and turns it into a calendar date, or null
 * when it cannot. Parse strips any label prefix and normalizes spaces, then tries the Chinese
 * pattern first; only when that pattern does not match does it try the English and numeric
 * formats. The result is kept only if it falls between the earliest allowed date and tomorrow,
 * measured in UTC. Format runs Parse and writes the result as an ISO-style string.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// 读会员中心「收购日期」的两种格式并规范成日期。纯解析，无副作用，不碰文件。
///
/// 两种格式都读不出、或日期越界时就没有日期；存档里保存的原文见 <see cref="HangarArchive.Ship.AcquiredText"/>。
/// </summary>
internal static partial class HangarAcquiredDate
{
    /// <summary>只接受不早于游戏上市（2011-01）的日期。</summary>
    private static readonly DateOnly Earliest = new(2011, 1, 1);

    /// <summary>中文 <c>2014 年 9 月 1 日</c>。允许省去「日」字，年月日之间的空白逐个放行。</summary>
    [GeneratedRegex(@"^(?<y>\d{4})\s*年\s*(?<m>\d{1,2})\s*月\s*(?<d>\d{1,2})\s*日?$", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseRegex();

    /// <summary>英文 <c>Sep. 1, 2014</c>（月份可全名）与 <c>01 Feb 2013</c>，外加数字日期，按这些格式逐个试。</summary>
    private static readonly string[] EnglishFormats =
    [
        "MMM d, yyyy", "MMM dd, yyyy", "MMMM d, yyyy", "MMMM dd, yyyy",
        "MMM. d, yyyy", "MMM. dd, yyyy",
        "d MMM yyyy", "dd MMM yyyy", "d MMMM yyyy", "dd MMMM yyyy",
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy/M/d", "yyyy-M-d",
    ];

    /// <summary>去掉值前可能带上的 Created / Acquired 等标签字样及冒号。</summary>
    [GeneratedRegex(@"^\s*(?:(?:Created|Acquired|创建|建立|入库|获得|获取)\s*)?[:：]?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LabelRegex();

    /// <summary>
    /// Collapses each run of whitespace into one space, so text such as "Sep.  1,   2014" lines up
    /// with the single-space format strings.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex SpaceRegex();

    /// <summary>空白、或两种格式都读不出、或不是个真实存在的日期、或不在 <c>[2011年1月1日, 明天]</c> 内，返回 <see langword="null"/>。</summary>
    public static DateOnly? Parse(string? text, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // 剥掉标签前缀，不换行空格当普通空格。
        var trimmed = LabelRegex().Replace(text.Replace('\u00A0', ' '), "").Trim();
        // The length limit applies after the label is stripped but before spaces are collapsed, so
        // padding inside the text still counts toward 64.
        if (trimmed.Length is 0 or > 64)
        {
            return null;
        }
        trimmed = SpaceRegex().Replace(trimmed, " ");

        // date is set only from read, so it is meaningful only after the null check further down.
        DateOnly date;
        DateOnly? read = null;
        var chinese = ChineseRegex().Match(trimmed);
        // Once the Chinese pattern matches, the English formats are never tried, even if the
        // captured numbers turn out invalid.
        if (chinese.Success)
        {
            // NumberStyles.None rejects signs and padding. \d also matches non-ASCII digits, which
            // this parse refuses, so read stays null. The year is capped at four digits, so
            // DaysInMonth cannot throw. A month of 2 with a day of 30 fails the day check and
            // yields null.
            if (int.TryParse(chinese.Groups["y"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var y)
                && int.TryParse(chinese.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
                && int.TryParse(chinese.Groups["d"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var d)
                && y >= 1
                && m is >= 1 and <= 12
                && d >= 1 && d <= DateTime.DaysInMonth(y, m))
            {
                read = new DateOnly(y, m, d);
            }
        }
        else if (DateTime.TryParseExact(trimmed, EnglishFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            read = DateOnly.FromDateTime(dt);
        }
        else
        {
            // Neither format matched, so the text is rejected straight away.
            return null;
        }
        date = read ?? default;

        // 越界的一律视为读不出，不报错。
        var today = DateOnly.FromDateTime((now ?? DateTimeOffset.UtcNow).UtcDateTime.AddDays(1));
        if (read is null || read < Earliest || read > today)
        {
            return null;
        }

        return date;
    }

    /// <summary>
    /// 规范成 <c>yyyy-MM-dd</c>；读不出来返回 <see langword="null"/>。
    /// </summary>
    public static string? Format(string? text, DateTimeOffset? now = null) =>
        Parse(text, now) is { } date
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
}
