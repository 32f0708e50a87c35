/*
 * Value record holding a label, title and body for a reminder.
 */
namespace GarreRa.HostRuntime.Notifications;

public sealed record ReminderNotificationContent(string Label, string Title, string Body);
