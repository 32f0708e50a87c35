namespace GarreRa.HostRuntime.Reminders;

/// <summary>
/// The first reminder comes after FirstReminderMinutes of one game session, then one every
/// RepeatReminderMinutes; both lie between 1 and 1440.
/// </summary>
internal sealed record ContinuousPlaySettings(bool Enabled = true, int FirstReminderMinutes = 120, int RepeatReminderMinutes = 60)
{
    internal bool IsValid => FirstReminderMinutes is >= 1 and <= 1440 && RepeatReminderMinutes is >= 1 and <= 1440;
}

/// <summary>
/// The game session being timed: its process, when play is counted from, and how many reminders
/// it has had. The default is no session.
/// </summary>
internal sealed record ContinuousPlayState(
    int ProcessId = 0,
    DateTimeOffset? ProcessStartedAt = null,
    DateTimeOffset? PlayingSince = null,
    int RemindersSent = 0);

/// <summary>
/// One reminder for the desktop: how long the session has been played. IsCurrent turns false
/// once the game process ends or the reminder settings change.
/// </summary>
public sealed record ContinuousPlayNotice(Guid Id, TimeSpan Duration, Func<bool> IsCurrent);
