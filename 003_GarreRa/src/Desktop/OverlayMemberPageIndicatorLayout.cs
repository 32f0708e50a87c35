/*
 * Lays out the member page indicator: an index/count label plus a row of dots, where the current
 * page is wider and skipped ranges become ellipses, stored as null entries. For five or fewer
 * pages, Resolve first tries the full row. It then tries windows around the current page that keep
 * the first and last pages, shrinking the radius from 2 to 0. Next it tries the current page alone
 * between ellipses, and finally the label only. Width sums the dot, active and ellipsis sizes, one
 * gap per entry, the label and a 1-unit guard; the first candidate that fits is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarreRa.Desktop;

internal sealed record OverlayMemberPageIndicatorLayout(string Label, float LabelWidth, IReadOnlyList<int?> Pages, float Width)
{
    internal const float DotSize = 5f;
    internal const float ActiveWidth = 14f;
    internal const float Gap = 5f;
    internal const float EllipsisWidth = 10f;
    internal const float MinimumLabelWidth = 26f;

    internal static OverlayMemberPageIndicatorLayout Resolve(int index, int count, float availableWidth, float labelWidth = 26)
    {
        // A single page, or an available width that is not finite or not positive, yields an empty
        // layout of zero width.
        if (count <= 1 || !float.IsFinite(availableWidth) || availableWidth <= 0) return new(string.Empty, 0, Array.Empty<int?>(), 0);
        index = Math.Clamp(index, 0, count - 1);
        var label = (index + 1).ToString(CultureInfo.InvariantCulture) + "/" + count.ToString(CultureInfo.InvariantCulture);
        // Label width is kept within 1 and availableWidth, and a non-finite value falls back to
        // MinimumLabelWidth.
        labelWidth = Math.Min(Math.Max(1, float.IsFinite(labelWidth) ? labelWidth : MinimumLabelWidth), availableWidth);
        static float WidthOf(IReadOnlyList<int?> pages, int active, float labelWidth)
        {
            const float dotWidth = OverlayMemberPageIndicatorLayout.DotSize;
            const float ellipsisWidth = OverlayMemberPageIndicatorLayout.EllipsisWidth;
            const float gap = OverlayMemberPageIndicatorLayout.Gap;
            const float guard = 1;
            return pages.Sum(page => page is { } value ? value == active ? OverlayMemberPageIndicatorLayout.ActiveWidth : dotWidth : ellipsisWidth) + pages.Count * gap + labelWidth + guard;
        }

        if (count <= 5)
        {
            var complete = Enumerable.Range(0, count).Select<int, int?>(page => page).ToArray();
            if (WidthOf(complete, index, labelWidth) <= availableWidth)
                return new(label, labelWidth, complete, WidthOf(complete, index, labelWidth));
        }
        static IReadOnlyList<int?> Candidate(int index, int count, int radius, bool endpoints)
        {
            var set = new SortedSet<int>();
            for (var page = Math.Max(0, index - radius); page <= Math.Min(count - 1, index + radius); page++) set.Add(page);
            if (endpoints) { set.Add(0); set.Add(count - 1); }
            var output = new List<int?>();
            var previous = -1;
            foreach (var item in set)
            {
                // A hole before an item becomes an ellipsis. For example, index 5, count 10,
                // radius 1 with endpoints gives 0, null, 4, 5, 6, null, 9.
                if (item > previous + 1) output.Add(null);
                output.Add(item); previous = item;
            }
            // A trailing ellipsis is added when the last page is not in the set, which happens
            // only when endpoints are left out.
            if (previous < count - 1) output.Add(null);
            return output;
        }

        for (var radius = 2; radius >= 0; radius--)
        {
            var candidate = Candidate(index, count, radius, true);
            var width = WidthOf(candidate, index, labelWidth);
            if (width <= availableWidth) return new(label, labelWidth, candidate, width);
        }
        // Without endpoints, index 5 of 10 becomes null, 5, null.
        var compact = Candidate(index, count, 0, false);
        var compactWidth = WidthOf(compact, index, labelWidth);
        return compactWidth <= availableWidth
            ? new(label, labelWidth, compact, compactWidth)
            : new(label, labelWidth, Array.Empty<int?>(), labelWidth);
    }
}
