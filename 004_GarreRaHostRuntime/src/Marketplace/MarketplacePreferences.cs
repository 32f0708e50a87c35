/*
 * Immutable records hold a user's marketplace view settings, watched prices and preference lists,
 * along with an empty default and the accepted price format names.
 */
namespace GarreRa.HostRuntime.Marketplace;
internal sealed record MarketplaceView(string Keyword = "", long? Category = null, string Relation = "",
    long RelatedId = 0, string Layout = "cards", int Side = 1, string ItemLayout = "cards", string OrderLayout = "rows");
internal sealed record MarketplaceWatch(long Id, string Price, long? Count, long At);
internal sealed record MarketplacePreferences(long Revision, long[] Favorites, long[] RecentItems,
    string[] RecentSearches, MarketplaceView? View = null, string PriceFormat = "auto", MarketplaceWatch[]? Watched = null)
{
    /// <summary>
    /// Starts at revision 0 with empty lists, no view or watch list, and the auto price format.
    /// </summary>
    internal static MarketplacePreferences Empty => new(0, [], [], [], null, "auto", null);
    internal static readonly string[] PriceFormats = ["auto", "comma", "intl", "chinese"];
}
