/*
 * Holds a computed roster layout: visible source indices, hidden-entry counts by kind, and
 * grouping and paging data that default to empty and one page.
 */
using System;
using System.Collections.Generic;

namespace GarreRa.Desktop;

internal sealed record OverlayRosterProjection(
    IReadOnlyList<int> VisibleSourceIndices,
    int HiddenOnlineCount,
    int HiddenOfflineCount,
    int HiddenPinnedCount,
    bool ShowOverflowSummary,
    int Capacity)
{
    internal IReadOnlyList<OverlayRosterGroup> Groups { get; init; } = Array.Empty<OverlayRosterGroup>();

    internal int PageIndex { get; init; }

    /// <summary>
    /// The default is one page, so an unset PageIndex of 0 still falls in range.
    /// </summary>
    internal int PageCount { get; init; } = 1;

    internal IReadOnlyDictionary<int, int> RotationPages { get; init; } = new Dictionary<int, int>();
}
