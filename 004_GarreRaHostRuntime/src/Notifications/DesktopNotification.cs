namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// One desktop notification card. Exactly one content record is expected to be set; the desktop
/// host picks the card from it. Preview is "fullContent", "sourceOnly" or "hiddenDetails" and
/// Position one of the four corners, as in the notification settings. IsCurrent is asked again
/// before and while the card shows, so a notice whose cause has gone is dropped.
/// </summary>
public sealed record DesktopNotification(
    Guid Id,
    bool PlaySound,
    long Generation,
    long Sequence,
    string Preview,
    string Position,
    string Title,
    string Body,
    Func<bool> IsCurrent,
    bool Elevated,
    CommunityNotificationContent? Community,
    TradeNotificationContent? Trade,
    bool Management,
    ExecHangarNotificationContent? ExecHangar,
    ReminderNotificationContent? Reminder,
    int SummaryCount,
    bool Test,
    ContinuousPlayNotificationContent? ContinuousPlay,
    GameStartupHintContent? GameStartupHint)
{
    /// <summary>Null keeps the card until it is dismissed or no longer current.</summary>
    public DateTimeOffset? PresentUntil { get; init; }

    /// <summary>Set by the desktop host from its own language and theme.</summary>
    public string Locale { get; init; } = "zh-CN";
    public string Appearance { get; init; } = "dark";
    public bool ReduceMotion { get; init; }

    /// <summary>Null when opening the card has nothing to open.</summary>
    public Action? Activated { get; init; }

    /// <summary>Receives the card's delivery stages, such as "queued" and "expired".</summary>
    public Action<string> ReportDiagnostic { get; init; } = static _ => { };
}

/// <summary>
/// Returns false when the notification was not presented, so the caller may try again later.
/// </summary>
public interface IDesktopNotificationSink
{
    ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default);
}
