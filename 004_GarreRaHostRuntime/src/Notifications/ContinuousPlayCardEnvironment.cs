/*
 * Returns the trade rule string unchanged as the suppression reason.
 */
namespace GarreRa.HostRuntime.Notifications;

public static class ContinuousPlayCardEnvironment
{
    public static string? SuppressionReason(string tradeRule) => tradeRule;
}
