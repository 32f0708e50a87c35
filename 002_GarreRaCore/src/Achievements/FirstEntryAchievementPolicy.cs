/*
 * Decides whether the first-entry award may unlock: the account must be current, the live identity
 * matched, the server state exactly "connected", and the channel 2 to 32 uppercase ASCII letters,
 * digits, hyphens or underscores.
 */
namespace GarreRa.Core.Achievements;

public static class FirstEntryAchievementPolicy
{
    public const string Id = "first-entry";

    public static bool CanUnlock(
        bool currentAccount,
        bool liveIdentityMatched,
        string? channel,
        string serverState) =>
        currentAccount &&
        liveIdentityMatched &&
        channel is { Length: >= 2 and <= 32 } &&
        channel.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c is '-' or '_') &&
        serverState == "connected";
}
