/*
 * Holds the fixed identifiers for contract achievements: one contract name with its definition
 * key, the read-only list of contracts in that series, and the award ids, which IsAward matches
 * exactly and case-sensitively.
 */
namespace GarreRa.Core.Achievements;

public static class ContractAchievementPolicy
{
    public const string Tsg = "InterSec_Nyx_TSG_FullStrikeOnStation";
    public const string TsgDefinition = "24ac3c24-ed16-43f5-bb1c-626f0261fcb5";
    public static IReadOnlyList<string> TsgContracts { get; } = Array.AsReadOnly(
    [
        Tsg
    ]);
    public static IReadOnlyList<string> AwardIds { get; } = Array.AsReadOnly(
    [
        "contract-first",
        "contract-tsg-lead",
        "contract-tsg-complete",
        "contract-tsg-swift",
        "contract-tsg-deathless"
    ]);
    public static bool IsAward(string id) => AwardIds.Contains(id, StringComparer.Ordinal);
}
