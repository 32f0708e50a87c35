/*
 * Holds one locally stored contract completion and turns it into award text in three locales: cn,
 * tw and en. Lines validates the record, checks the id against ContractAchievementPolicy and
 * against per-award conditions, then builds one line per locale through Line. Line formats elapsed
 * time with Display and shows the completion date in local time. Validate throws on out-of-range
 * or non-zero-offset times, so any call to Lines can throw.
 */
using System.Globalization;

namespace GarreRa.HostRuntime.Achievements;

public sealed record ContractAchievementRecord(
    string? DisplayName,
    DateTimeOffset AcceptedAt,
    DateTimeOffset? ArrivedAt,
    DateTimeOffset CompletedAt,
    int StageObjectives,
    bool Owner,
    int Deaths)
{
    /// <summary>
    /// Returns the trimmed name only if it is 1 to 160 characters long, not all whitespace and free
    /// of control characters, and null otherwise. Validate relies on this, so a stored name with
    /// leading or trailing spaces trims to a different string and is rejected.
    /// </summary>
    internal static string? CleanName(string name) =>
        name is { Length: > 0 and <= 160 } &&
        !string.IsNullOrWhiteSpace(name) &&
        !name.Any(char.IsControl)
            ? name.Trim()
            : null;

    internal void Validate()
    {
        // An arrival time, if present, must lie between acceptance and completion, and the counts
        // must stay within fixed ranges.
        if (DisplayName is not null && CleanName(DisplayName) != DisplayName ||
            AcceptedAt <= DateTimeOffset.UnixEpoch ||
            AcceptedAt.Offset != TimeSpan.Zero ||
            CompletedAt.Offset != TimeSpan.Zero ||
            CompletedAt < AcceptedAt ||
            ArrivedAt is { } arrived && (arrived.Offset != TimeSpan.Zero || arrived < AcceptedAt || arrived > CompletedAt) ||
            StageObjectives is < 0 or > 256 ||
            Deaths is < 0 or > 10_000)
            throw new InvalidDataException("Invalid local contract record.");
    }

    public ContractRecordLines? Lines(string id)
    {
        Validate();
        if (!GarreRa.Core.Achievements.ContractAchievementPolicy.IsAward(id)) return null;
        // Some awards need extra facts: swift needs an arrival time, lead needs ownership, and
        // deathless needs zero deaths.
        if (id == "contract-tsg-swift" && ArrivedAt is null ||
            id == "contract-tsg-lead" && !Owner ||
            id == "contract-tsg-deathless" && Deaths != 0)
            return null;
        return new(Line("cn", id), Line("tw", id), Line("en", id));
    }

    internal static string Display(TimeSpan duration, string locale)
    {
        // Truncates to whole minutes, so 125.9 minutes gives "2 h 5 min" in English. Validate
        // keeps completion at or after acceptance, so the elapsed time passed from Line is never
        // negative.
        long minutes = (long)duration.TotalMinutes;
        long hours = minutes / 60, remaining = minutes % 60;
        return locale switch
        {
            "en" => hours <= 0 ? $"{remaining} min" : $"{hours} h {remaining} min",
            _ => hours <= 0 ? $"{remaining} 分" : $"{hours} 小{(locale == "tw" ? "時" : "时")} {remaining} 分",
        };
    }

    private string Line(string locale, string id)
    {
        bool en = locale == "en", tw = locale == "tw";
        string elapsed = Display(CompletedAt - AcceptedAt, locale);
        // Uses the machine's local time zone, so the shown day can differ from the UTC day.
        DateTimeOffset completedLocal = CompletedAt.ToLocalTime();
        string date = en ? completedLocal.ToString("MMM d", CultureInfo.GetCultureInfo("en-US"))
            : $"{completedLocal.Month}月{completedLocal.Day}日";
        string suffix = DisplayName is null ? date : DisplayName + " · " + date;
        return id switch
        {
            "contract-first" => (DisplayName is null ? date : (en ? "First contract: " : tw ? "第一單：" : "第一单：") + suffix),
            "contract-tsg-lead" => en ? "Completed Tactical Strike Group as mission owner: " + elapsed
                : tw ? "作為任務主完成戰術打擊群：" + elapsed : "作为任务主完成战术打击群：" + elapsed,
            "contract-tsg-complete" => en ? "Completed a full Tactical Strike Group contract: " + elapsed
                : tw ? "完整完成一次戰術打擊群：" + elapsed : "完整完成一次战术打击群：" + elapsed,
            "contract-tsg-swift" when ArrivedAt is { } arrived => en
                ? "Best: completed Tactical Strike Group within " + Display(CompletedAt - arrived, locale) + " of arrival"
                : tw ? "最佳：在抵達後 " + Display(CompletedAt - arrived, locale) + " 內完成戰術打擊群"
                : "最佳：在到达后 " + Display(CompletedAt - arrived, locale) + " 内完成战术打击群",
            "contract-tsg-deathless" => en ? "Completed Tactical Strike Group without dying: " + elapsed
                : tw ? "無死亡完成戰術打擊群：" + elapsed : "无死亡完成战术打击群：" + elapsed,
            _ => "",
        };
    }
}
