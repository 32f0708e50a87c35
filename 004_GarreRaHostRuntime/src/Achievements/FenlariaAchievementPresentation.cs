/*
 * Derives display text and bundled artwork paths for achievement items. DisplayTitle strips
 * decorative runes from the ends of a title, and both DisplayName and Artwork prefer that cleaned
 * title over Name. Artwork then looks the resulting key up in one of three ordinal title-to-slug
 * tables, chosen by the item's Type. ValidId repeats the catalog's id rule.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarreRa.HostRuntime.Achievements;

internal static class FenlariaAchievementPresentation
{
    private static readonly IReadOnlyDictionary<string, string> Holidays =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["新春快乐"] = "spring-festival",
            ["辞旧迎新"] = "new-years-eve",
            ["花灯初上"] = "lantern-festival",
            ["粽情端午"] = "dragon-boat",
            ["鹊桥相会"] = "qixi",
            ["月圆人团圆"] = "mid-autumn",
            ["腊八寒冬"] = "laba",
            ["新年新气象"] = "new-year",
            ["星际有情人"] = "valentine",
            ["星际整蛊师"] = "april-fools",
            ["星际劳模"] = "labor-day",
            ["童心未泯"] = "childrens-day",
            ["星际鬼才"] = "halloween",
            ["星际圣诞"] = "christmas",
            ["登高望远"] = "double-ninth",
            ["国庆节"] = "national-day"
        };
    private static readonly IReadOnlyDictionary<string, string> Daily =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["萌新启航"] = "account-rookie",
            ["中登"] = "account-regular",
            ["纵横星海"] = "account-veteran",
            ["攻略新手"] = "guide-beginner",
            ["攻略达人"] = "guide-adept",
            ["攻略大师"] = "guide-master",
            ["初涉商海"] = "trade-beginner",
            ["商业精英"] = "trade-adept",
            ["商业大亨"] = "trade-master",
            ["猎头帮"] = "bounty-beginner",
            ["猎头帮首脑"] = "bounty-leader"
        };
    private static readonly IReadOnlyDictionary<string, string> LimitedEvents =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["春节精英"] = "spring-elite",
            ["签到达人"] = "checkin-streak",
            ["春节欢庆"] = "spring-participant"
        };

    /// <summary>
    /// ValidId returns false for this value because its suffix is not a number, so it can never
    /// equal a catalog item id.
    /// </summary>
    internal const string SummaryId = "fenlaria-summary";

    internal static bool ValidId(string? id)
    {
        return id?.Length is > 4 and <= 24
            && id.StartsWith("fenlaria-", StringComparison.Ordinal)
            && long.TryParse(
                id.AsSpan("fenlaria-".Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var numericId)
            && numericId > 0
            && id == $"fenlaria-{numericId}";
    }

    internal static string? DisplayTitle(string? raw)
    {
        // The code tests runes rather than chars, so an emoji's surrogate pair is checked and
        // removed as one unit; OtherSymbol covers most emoji, and U+FE0F removes the emoji
        // variation selector.
        static bool Mark(Rune rune) =>
            Rune.IsWhiteSpace(rune)
            || Rune.GetUnicodeCategory(rune) is
                System.Globalization.UnicodeCategory.ModifierSymbol or
                    System.Globalization.UnicodeCategory.OtherSymbol
            || rune.Value is '*' or '-' or '_' or '|' or '~'
                or '\u00b7' or '\u00d7' or '\u2013' or '\u2014'
                or '\u2022' or '\ufe0f';

        if (raw is null)
            return null;
        var values = raw.EnumerateRunes().ToList();
        var start = 0;
        var end = values.Count;
        // Only the ends are trimmed, so "** Gold - Star ~" becomes "Gold - Star". A title made
        // only of marks yields null, and callers then fall back to Name.
        while (start < end && Mark(values[start]))
            start++;
        while (end > start && Mark(values[end - 1]))
            end--;
        return start == end
            ? null
            : string.Concat(values.Skip(start).Take(end - start).Select(r => r.ToString()));
    }

    /// <summary>
    /// Validate lets newline and tab through, so they are turned into spaces for single-line
    /// display.
    /// </summary>
    internal static string DisplayName(FenlariaAchievementItem item) =>
        (DisplayTitle(item.Title) ?? item.Name)
            .Replace('\n', ' ').Replace('\t', ' ');

    internal static string? Artwork(FenlariaAchievementItem item)
    {
        // Trim matters for Name, which may still carry outer whitespace, unlike the cleaned title.
        var key = (DisplayTitle(item.Title) ?? item.Name).Trim();
        string? mapped;
        if (item.Type is "HOLIDAY" or "EVENT_LIMITED")
        {
            // ASCII and full-width exclamation marks are punctuation that DisplayTitle keeps, so
            // trailing ones are removed here before the lookup.
            key = Regex.Replace(key, "[!！]+$", "");
        }

        switch (item.Type)
        {
            // Case order matters. A HOLIDAY title missing from Holidays is tried against
            // LimitedEvents next, EVENT_LIMITED uses only LimitedEvents, and NORMAL and SPECIAL
            // use Daily. HIDDEN and unmatched titles get null. For example, a holiday key that
            // maps to "christmas" yields
            // "Assets/Achievements/fenlaria-holiday-christmas-512.webp".
            case "HOLIDAY" when Holidays.TryGetValue(key, out mapped):
                return $"Assets/Achievements/fenlaria-holiday-{mapped}-512.webp";
            case "HOLIDAY" or "EVENT_LIMITED" when LimitedEvents.TryGetValue(key, out mapped):
                return $"Assets/Achievements/fenlaria-event-{mapped}-512.webp";
            case "NORMAL" or "SPECIAL" when Daily.TryGetValue(key, out mapped):
                return $"Assets/Achievements/fenlaria-daily-{mapped}-512.webp";
            default:
                return null;
        }
    }
}
