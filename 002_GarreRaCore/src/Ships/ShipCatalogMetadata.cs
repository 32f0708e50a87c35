/*
 * Fills placeholder fields of ship metadata from catalog presentation data. Size and delivery
 * codes are first mapped to Chinese labels. A price is kept only when it parses as a number in
 * range; otherwise the catalog price, formatted invariantly, replaces it when present.
 */
using System.Globalization;

namespace GarreRa.Core.Ships;

public sealed record ShipCatalogMetadata(string Spec, string Role, string Status, string PriceUsd, string? RoleCategory = null)
{
    public ShipCatalogMetadata FillMissing(ShipPresentation catalog) =>
        new(
            Fill(Spec, catalog.SizeClass switch { "capital" => "旗舰级", "large" => "大型", "medium" => "中型", "small" => "小型", _ => catalog.SizeClass }),
            Fill(Role, catalog.Category), Fill(Status, catalog.DeliveryStatus switch { "flyable" => "可飞", "concept" => "概念", _ => catalog.DeliveryStatus }),
            ValidPrice(PriceUsd) ? PriceUsd : catalog.PriceUsd?.ToString(CultureInfo.InvariantCulture) ?? PriceUsd, Fill(RoleCategory!, catalog.Category));

    /// <summary>
    /// When both values are placeholders, the original is kept.
    /// </summary>
    private static string Fill(string value, string fallback) => Missing(value) && !Missing(fallback) ? fallback : value;
    /// <summary>
    /// Input is trimmed and lowercased first, so " TBD " and null both count as missing.
    /// </summary>
    private static bool Missing(string? value) => value?.Trim().ToLowerInvariant() is null or "unknown" or "未知" or "--" or "未公布" or "未公佈" or "未发布" or "未發布" or "待分类" or "待分類" or "未分类" or "未分類" or "n/a" or "tbd" or "暂无数据" or "暫無資料" or "unpublished" or "not published" or "-" or "—" or "";

    private static bool ValidPrice(string? value)
    {
        var price = value?.Trim();
        if (price?.StartsWith('$') == true) price = price[1..].TrimStart();
        if (price?.EndsWith("USD", StringComparison.OrdinalIgnoreCase) == true) price = price[..^3].TrimEnd();
        // For example, "$1,250 USD" reduces to "1,250", parses as 1250 and is valid; negative
        // values or values above one billion are rejected.
        return decimal.TryParse(price, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result) && result is >= 0 and <= 1_000_000_000m;
    }
}
