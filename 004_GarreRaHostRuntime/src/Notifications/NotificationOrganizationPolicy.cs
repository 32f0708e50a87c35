/*
 * Stores card preferences as a small JSON file, falls back to a default value when the file is
 * missing, too large, a reparse point, the wrong schema or unreadable, and replaces it through a
 * flushed temporary file. Separately decides whether organization notification events may be
 * presented, by combining source mode, chat and announcement type overrides, quiet hours in a
 * local time zone, and a scan of whether quiet hours were crossed between event time and
 * presentation. Current re-reads the policy store before display and returns false if the zone,
 * the revision or the rule has changed, or if the read fails. QuietCardSummary counts held cards
 * by kind until Take or Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;
/// <summary>儲存端通知卡片偏好。只有三個布林值，任何來源都不能進入此資料。</summary>
internal sealed class NotificationCardPreferencesStore
{
    /// <summary>
    /// Files above this size load the default instead of being read.
    /// </summary>
    private const int MaximumBytes = 4096;
    /// <summary>
    /// Names are camelCase and matched case-sensitively, so a differently cased property is ignored
    /// when loading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
    };
    private readonly string _path;
    /// <summary>以明確本機資料根建立通知卡片偏好儲存。</summary>
    public NotificationCardPreferencesStore(string dataRoot)
    {
        // The data root is resolved to an absolute path once, at construction.
        _path = Path.Combine(Path.GetFullPath(dataRoot), "notification-cards.v1.json");
    }
    /// <summary>偏好檔案的完整路徑。</summary>
    internal string FilePath => _path;
    /// <summary>讀取儲存端偏好；缺檔／損毀回到未手動關閉的預設。</summary>
    internal NotificationCardPreferences Load()
    {
        try
        {
            if (!File.Exists(_path)) return new(1, true, true, false);
            var info = new FileInfo(_path);
            // Reparse points such as symbolic links are not followed; they load the default.
            if (info.Length > MaximumBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return new(1, true, true, false);
            var value = JsonSerializer.Deserialize<NotificationCardPreferences>(File.ReadAllBytes(_path), Options);
            // A JSON null or any schema version other than 1 also falls back to the default.
            return value is { SchemaVersion: 1 } ? value : new(1, true, true, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(1, true, true, false);
        }
    }
    /// <summary>以暫存檔 flush 後原子取代寫入。</summary>
    internal void Save(NotificationCardPreferences value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A GUID-named temporary file in the same directory cannot collide with an existing file,
        // which matters because CreateNew throws if the file exists.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, Options);
                // Flushing to disk before the move means the renamed file already holds the
                // complete content.
                stream.Flush(flushToDisk: true);
            }
            // Overwrite replaces any existing preferences file in one step.
            File.Move(temporary, _path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
/// <summary>通知卡片呈現決策。這裡不執行總開關、策略或 Windows 顯示動作。</summary>
internal static class SocialCardEnvironment
{
    /// <summary>總開關可以呈現時交給策略；規則失敗時回 unavailable。</summary>
    internal static string SuppressionReason(bool showDuringQuiet, Func<string> existingRule,
        Func<string> quietIgnoringRule)
    {
        try
        {
            // Only one of the two delegates runs, chosen by showDuringQuiet.
            return showDuringQuiet ? quietIgnoringRule() : existingRule();
        }
        catch
        {
            // An exception from either rule delegate yields the reason "unavailable" instead of
            // propagating.
            return "unavailable";
        }
    }

    /// <summary>系統勿擾與殼層抑制兩種原因都視為靜音。</summary>
    internal static bool IsQuietReason(string? reason) => reason is "do-not-disturb" or "shell-suppressed-6";
}
/// <summary>離線社交卡片摘要；只放本機類型計數，不含來源值或個人資料。</summary>
internal sealed class QuietCardSummary
{
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);
    /// <summary>把佇列歸類成封閉社交類型，不包含房間或 chatId。</summary>
    internal void Held(string kind)
    {
        // A kind not yet seen starts at 0, so its first Held sets the count to 1.
        _counts[kind] = _counts.GetValueOrDefault(kind) + 1;
    }
    /// <summary>等待顯示的社交卡片數量。</summary>
    internal int Total => _counts.Values.Sum();
    /// <summary>下一個本機可見瞬間取走摘要；允許靜音時呼叫端應照常取走。</summary>
    internal string? Take(bool zh)
    {
        if (_counts.Count == 0) return null;
        // Entries sort by count descending, then by kind ordinally. For example, chat 3,
        // announcement 3 and online 2 give "While quiet: 3 announcements, 3 organization chat, 2
        // came online".
        var shown = _counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => zh ? $"{pair.Value} 条{Phrase(pair.Key, zh)}" : $"{pair.Value} {Phrase(pair.Key, zh)}").ToArray();
        // Counts are cleared, so each held card appears in only one summary.
        _counts.Clear();
        return (zh ? "刚才有 " : "While quiet: ") + string.Join(zh ? "、" : ", ", shown);
    }
    /// <summary>登出或無本機驗收視窗時丟棄，絕不轉送到下一個帳號。</summary>
    internal void Reset() => _counts.Clear();
    /// <summary>
    /// Any unlisted kind reads as reminders, but it keeps its own count, so two unknown kinds
    /// produce two separate "reminders" entries.
    /// </summary>
    private static string Phrase(string kind, bool zh) => kind switch
    {
        "directMessage" => zh ? "私信" : "direct messages",
        "online" => zh ? "上线" : "came online",
        "offline" => zh ? "下线" : "went offline",
        "friendRequest" => zh ? "好友申请" : "friend requests",
        "announcement" => zh ? "公告" : "announcements",
        "roomInvite" => zh ? "房间邀请" : "room invites",
        "chat" => zh ? "组织聊天" : "organization chat",
        "management" => zh ? "管理待办" : "management tasks",
        _ => zh ? "提醒" : "reminders",
    };
}
/// <summary>支援與組織來往聲音／卡片策略所需的本機時間、類型、方向覆寫與漏播判斷。</summary>
internal static class NotificationOrganizationPolicy
{
    /// <summary>靜音時段使用當下的本機時區；系統時間來源會先清除時區快取。</summary>
    internal static TimeZoneInfo LocalZone(TimeProvider time)
    {
        // Clearing the cache lets the system provider pick up a time zone change; other providers
        // are used as they are.
        if (ReferenceEquals(time, TimeProvider.System)) TimeZoneInfo.ClearCachedData();
        return time.LocalTimeZone;
    }
    /// <summary>依指定時區判斷靜音時段；跨午夜時「含起點到終點前不含」。</summary>
    internal static bool Quiet(NotificationQuietHours? q, DateTimeOffset utc, TimeZoneInfo zone)
    {
        if (q is not { Enabled: true }) return false;
        var local = TimeZoneInfo.ConvertTime(utc, zone);
        // Minute of the local day, from 0 to 1439.
        var minute = local.Hour * 60 + local.Minute;
        // With start 1320 (22:00) and end 420 (07:00), 23:30 (1410) and 06:59 (419) are quiet but
        // 07:00 is not. Equal start and end take the second branch, so the whole day is quiet.
        return q.StartMinute < q.EndMinute
            ? minute >= q.StartMinute && minute < q.EndMinute
            : minute >= q.StartMinute || minute < q.EndMinute;
    }
    /// <summary>類型和方向覆寫以目標詳情作事件層，再由來源與總安靜時段收窄。</summary>
    internal static bool Allows(NotificationPolicyRule rule, NotificationEventKind kind, DateTimeOffset utc, TimeZoneInfo zone)
    {
        // Chat is blocked only by an explicit "disabled" override. Announcements pass only when
        // their override is missing, "inherit" or "enabled". Other kinds depend on the source mode
        // alone.
        var eventAllowed = NotificationSourcePolicy.Allows(rule.Mode, kind) &&
            (kind != NotificationEventKind.OrganizationChat || rule.TypeRules?.FirstOrDefault(t => t.Type == "chat")?.Mode != "disabled") &&
            (kind != NotificationEventKind.OrganizationAnnouncement || ((rule.TypeRules?.FirstOrDefault(t => t.Type == "announcement")?.Mode ?? "inherit") is "inherit" or "enabled"));
        return eventAllowed && !Quiet(rule.QuietHours, utc, zone);
    }
    /// <summary>判斷已入佇列事件的呈現資格。<paramref name="occurredAt"/> 是玩家事件時間；驗收無此欄則用呈現時間。</summary>
    internal static bool AllowsEvent(NotificationPolicyRule rule, NotificationEventKind kind, DateTimeOffset? occurredAt, DateTimeOffset now, TimeZoneInfo zone)
        => Allows(rule, kind, now, zone) && (rule.QuietHours is not { Enabled: true } || !CrossedQuiet(rule.QuietHours, occurredAt ?? now, now, zone));
    /// <summary>以同一個事件發生到處理時的時間區間掃描；一分鐘特徵加上靜音區三端即可覆蓋封閉邊界。</summary>
    internal static bool CrossedQuiet(NotificationQuietHours? q, DateTimeOffset start, DateTimeOffset end, TimeZoneInfo zone)
    {
        // An end before the start, as when the clock moves backward, counts as crossed, so the
        // event is refused.
        if (end < start) return true;
        if (q is not { Enabled: true }) return false;
        // A span of a day or more must contain every minute of the day, so it is crossed whenever
        // quiet hours are enabled.
        if (end - start >= TimeSpan.FromDays(1) || Quiet(q, start, zone) || Quiet(q, end, zone)) return true;
        // Probes each whole UTC minute after start and before end. Because Quiet uses minute
        // resolution, these probes plus both endpoints cover every minute in the span.
        for (var probe = new DateTimeOffset(start.UtcDateTime.AddTicks(-(start.Ticks % TimeSpan.TicksPerMinute)), TimeSpan.Zero).AddMinutes(1);
            probe < end; probe = probe.AddMinutes(1))
        {
            if (Quiet(q, probe, zone)) return true;
        }
        return false;
    }
    /// <summary>靜音時段與類型覆寫只作資訊保留和解除後摘要，不當成管理惡性狀態。</summary>
    internal static NotificationPolicyRule? CardRule(NotificationPolicyRule rule, NotificationEventKind kind)
    {
        // Null type rules are treated as no overrides.
        var overrides = rule.TypeRules ?? [];
        // A null result means the chat event gets no card at all.
        if (kind == NotificationEventKind.OrganizationChat && new[] { "disabled" }.Contains(overrides.FirstOrDefault(t => t.Type == "chat")?.Mode, StringComparer.Ordinal)) return null;
        // The with-expression returns a copy that has an explicit inherit entry for announcements,
        // which Allows treats the same as a missing override.
        if (kind == NotificationEventKind.OrganizationAnnouncement && !overrides.Any(t => t.Type is "announcement"))
            return rule with { TypeRules = [.. overrides, new("announcement", "inherit")] };
        return rule;
    }
    /// <summary>合併卡片與離線摘要共用的資格，確認 Provider／Principal／source 仍匹配。</summary>
    internal static bool AllowsCard(NotificationPolicyRule rule, NotificationEventKind kind, DateTimeOffset? occurredAt, DateTimeOffset now, TimeZoneInfo zone)
        => CardRule(rule, kind) is { } card && AllowsEvent(card, kind, occurredAt, now, zone);
    /// <summary>目標安裝執行緒在顯示前重讀 policy、revision 與本機時區；任何來源化或變更都作為沒有卡片發生。</summary>
    internal static bool Current(NotificationPolicyStore store, BridgeAccountContext owner, string source,
        NotificationEventKind kind, long revision, DateTimeOffset admittedAt, TimeZoneInfo zone, TimeProvider time, bool card = false)
    {
        try
        {
            var currentZone = LocalZone(time);
            // The policy was admitted under the captured zone; a different zone or different rules
            // reject the card.
            if (!zone.Equals(currentZone) || !zone.HasSameRules(currentZone)) return false;
            var snapshot = store.Read(owner);
            var rule = snapshot.Rule(source);
            // Card mode applies the same CardRule narrowing that AllowsCard uses.
            if (card && CardRule(rule, kind) is null) return false;
            if (card) rule = CardRule(rule, kind)!;
            var observed = time.GetUtcNow();
            // The suppression revision must still equal the one captured at admission, the rule
            // must allow the event now, and quiet hours must not have been crossed since
            // admission.
            return snapshot.SuppressionRevision(source) == revision && Allows(rule, kind, observed, currentZone) &&
                !CrossedQuiet(rule.QuietHours, admittedAt, observed, currentZone);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            // Listed read failures are handled as though no card occurred.
            return false;
        }
    }
}
