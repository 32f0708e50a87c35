/*
 * Value record for a trade notification; only Title and Body are required, other fields default to
 * empty or zero.
 */
namespace GarreRa.HostRuntime.Notifications;

public sealed record TradeNotificationContent(
    string Title,
    string Body,
    string Kind = "",
    string Item = "",
    int Quantity = 0,
    string Amount = "",
    string Peer = "",
    string Text = "")
{
    /// <summary>
    /// Set only by initializer; defaults to false.
    /// </summary>
    public bool Compact { get; init; }
}
