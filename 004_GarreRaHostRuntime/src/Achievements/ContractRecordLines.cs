/*
 * Holds one contract line in three locales and picks one of them by the locale's prefix.
 */
namespace GarreRa.HostRuntime.Achievements;

public sealed record ContractRecordLines(string ZhCN, string ZhTW, string En)
{
    /// <summary>
    /// Any other locale, such as zh-HK or fr, falls back to ZhCN.
    /// </summary>
    public string For(string locale) =>
        locale.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? En :
        locale.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ? ZhTW : ZhCN;
}
