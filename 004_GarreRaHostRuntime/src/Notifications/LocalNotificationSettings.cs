/*
 * Notification settings record. Each parameter has a default. RallyAlertsEnabled is read from and
 * written to JSON under the name "rallyAlerts", not under its own name.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Notifications;

internal sealed record LocalNotificationSettings(
    int SchemaVersion = 1,
    int Revision = 0,
    bool InAppEnabled = true,
    string Position = "bottomRight",
    string Preview = "sourceOnly",
    bool WindowsEnabled = false,
    bool OverlayEnabled = true,
    bool DirectMessageWindowsEnabled = false,
    bool TradeWindowsEnabled = true,
    [property: JsonPropertyName("rallyAlerts")] bool RallyAlertsEnabled = true);
