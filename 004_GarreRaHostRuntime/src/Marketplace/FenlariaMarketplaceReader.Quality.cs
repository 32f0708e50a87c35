using System.Text.Json;

namespace GarreRa.HostRuntime.Marketplace;

internal sealed partial class FenlariaMarketplaceReader
{
    /// <summary>
    /// One page of <paramref name="size"/> single-item offers for an item on one side (cheapest sell
    /// or highest buy first), inside the quality band when one is given, read through the quality
    /// budget. Price and quality are the first offer's, Count is the page total, and Best is the
    /// highest-quality offer among the rows read (BestScanned rows, BestRead of them with a readable
    /// quality; BestComplete when they are all the offers). A refused budget, a failed read or a
    /// malformed page gives an unknown page, and a refused budget keeps the result out of the cache.
    /// </summary>
    private async Task<QualityPage> ReadQualityPage(long id, int side, (string Name, int Minimum, int Maximum)? band, int size,
        CancellationToken ct, QualityWork work, bool userTriggered = true)
    {
        var route = "sc/orders/page?pageNo=1&pageSize=" + size + "&displayType=1&productId=" + id + "&creatorType=" + side
            + "&sortType=price&sortOrder=" + (side == 0 ? "desc" : "asc")
            + (band is { } range ? "&minQuality=" + range.Minimum + "&maxQuality=" + range.Maximum : "");
        try
        {
            var data = await GetQualitySupplement(route, userTriggered, ct, work);
            var total = Long(data, "total");
            var list = At(data, "list");
            if (total is null or < 0 || list.ValueKind != JsonValueKind.Array) { return UnknownQuality; }
            var rows = list.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object).ToArray();
            var rated = rows.Select(r => (Row: r, Quality: OrderQuality(r))).Where(r => r.Quality is not null).ToArray();
            var top = rated.Length == 0 ? default : rated.MaxBy(r => r.Quality);
            var best = rated.Length == 0 ? null : new { price = Number(top.Row, "unitPrice"), quality = top.Quality };
            return rows.Length == 0
                ? new QualityPage(null, null, total, best, true, total == 0, 0, 0)
                : new QualityPage(Number(rows[0], "unitPrice"), OrderQuality(rows[0]), total, best, true, total <= rows.Length, rows.Length, rated.Length);
        }
        catch (CategoryBudgetUnavailableException)
        {
            work.BudgetDenied = true;
            return UnknownQuality;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException or TimeoutException)
        {
            return UnknownQuality;
        }
    }
}
