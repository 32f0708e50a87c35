/*
 * Slices a sequence-numbered history into one page, sorted by sequence, and reports the cursors
 * needed to load newer or older pages.
 */
namespace GarreRa.Core.Chat;

public static class SequenceHistoryPager
{
    public const int DefaultPageSize = 50;
    public const int MaximumPageSize = 200;

    public static SequenceHistoryPage<T> Page<T>(
        IEnumerable<T> source,
        Func<T, long> sequenceSelector,
        long afterSequence = 0,
        long beforeSequence = 0,
        int limit = DefaultPageSize)
    {
        ArgumentNullException.ThrowIfNull(sequenceSelector);

        var ordered = (source ?? []).OrderBy(sequenceSelector).ToArray();
        var pageSize = Math.Clamp(limit, 1, MaximumPageSize);
        var after = Math.Max(0, afterSequence);
        var before = Math.Max(0, beforeSequence);

        IEnumerable<T> window;
        // A before cursor wins over an after cursor, and with neither the newest page is returned;
        // e.g. sequences 1 to 120 with limit 50 give 71 to 120, oldest 71, hasOlder true.
        if (before > 0)
            window = ordered.Where(item => sequenceSelector(item) < before).TakeLast(pageSize);
        else if (after > 0)
            window = ordered.Where(item => sequenceSelector(item) > after).Take(pageSize);
        else
            window = ordered.TakeLast(pageSize);

        var items = window.ToArray();
        // Latest never drops below the after cursor, so an empty result keeps the caller's
        // position.
        var latest = ordered.Length == 0
            ? after
            : Math.Max(after, sequenceSelector(ordered[^1]));
        var oldest = items.Length == 0 ? 0L : sequenceSelector(items[0]);
        var hasOlder = oldest > 0 && ordered.Any(item => sequenceSelector(item) < oldest);

        return new(items, latest, oldest, hasOlder);
    }
}
