/*
 * Serves a validated catalog in fixed pages of 16 items. Each page carries a snapshot id built
 * from ReadAtUtc as an ISO 8601 UTC string, and later page requests must echo that id.
 */
namespace GarreRa.HostRuntime.Achievements;

internal static class FenlariaAchievementPages
{
    internal const int Size = 16;

    internal static object Read(
        FenlariaAchievementCatalog catalog,
        int offset,
        string? snapshotId,
        bool cached)
    {
        catalog.Validate();
        var id = catalog.ReadAtUtc.ToUniversalTime().ToString("O");
        // Offsets must be multiples of 16 no greater than the item count. For example, with 40
        // items, offset 32 returns 8 items and a null nextOffset. Any nonzero offset needs the
        // snapshot id from an earlier page.
        if (offset < 0
            || offset > catalog.Items.Length
            || offset % Size != 0
            || snapshotId != null && snapshotId != id
            || offset != 0 && snapshotId is null)
            throw new InvalidOperationException(
                "FENLARIA achievement snapshot changed.");
        var page = catalog.Items.Skip(offset).Take(Size).ToArray();
        return new
        {
            schemaVersion = 1,
            readAtUtc = catalog.ReadAtUtc,
            snapshotId = id,
            totalCount = catalog.Items.Length,
            offset,
            nextOffset = offset + page.Length < catalog.Items.Length
                ? offset + page.Length : (int?)null,
            cachedAtUtc = cached ? catalog.ReadAtUtc : (DateTimeOffset?)null,
            items = page
        };
    }
}
