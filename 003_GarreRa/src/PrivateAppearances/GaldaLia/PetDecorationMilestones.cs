/*
 * Holds a fixed table of decoration milestones, each with an id, a kind code and a required
 * elapsed time in milliseconds. Owned filters that table against an elapsed time and returns the
 * ids that have been reached. The table is ordered by rising RequiredMs, so the returned ids come
 * out in unlock order.
 */
using Microsoft.Win32;
using PresentationApplication = global::System.Windows.Application;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;
using GarreRa.PrivateAppearances.GaldaLia;
using GarreRa.OverlayRuntime.Windows;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT;
using PresentationBrush = global::System.Windows.Media.Brush;
using PresentationBrushes = global::System.Windows.Media.Brushes;
using PresentationColor = global::System.Windows.Media.Color;
using PresentationColors = global::System.Windows.Media.Colors;
using PresentationMediaColor = global::System.Windows.Media.Color;
using PresentationColorConverter = global::System.Windows.Media.ColorConverter;
using PresentationPoint = global::System.Windows.Point;
using RectangleF = global::System.Drawing.RectangleF;
using PresentationRect = global::System.Windows.Rect;
using WpfApplication = global::System.Windows.Application;
using WpfBrush = global::System.Windows.Media.Brush;
using WpfBrushes = global::System.Windows.Media.Brushes;
using WpfColor = global::System.Windows.Media.Color;
using WpfColors = global::System.Windows.Media.Colors;
using WpfColorConverter = global::System.Windows.Media.ColorConverter;
using WpfMediaColor = global::System.Windows.Media.Color;
using WpfPoint = global::System.Windows.Point;
using WpfRect = global::System.Windows.Rect;
#pragma warning disable CA1416
namespace GarreRa.PrivateAppearances.GaldaLia
{
    internal static class PetDecorationMilestones
    {
        /// <summary>
        /// Keeps each milestone whose RequiredMs is at or below the given time, in table order. For
        /// example, 3,000,000 yields yarn, bell and feather, because mouse needs 5,400,000. Since
        /// yarn needs 0, any non-negative time returns at least "yarn", and a negative time returns
        /// an empty array.
        /// </summary>
        internal static string[] Owned(long milliseconds) =>
            All.Where(item => milliseconds >= item.RequiredMs).Select(item => item.Id).ToArray();

        /// <summary>
        /// Read-only wrapper over the array, so callers cannot replace or reorder entries. The
        /// entries are sorted by RequiredMs, which runs from 0 up to 28,800,000 ms (eight hours).
        /// KindCode does not follow that order.
        /// </summary>
        internal static IReadOnlyList<Milestone> All { get; } = Array.AsReadOnly(
        [
            new Milestone("yarn", 2, 0L),
            new Milestone("bell", 5, 900_000L),
            new Milestone("feather", 4, 2_700_000L),
            new Milestone("mouse", 1, 5_400_000L),
            new Milestone("box", 3, 10_800_000L),
            new Milestone("sisal", 6, 18_000_000L),
            new Milestone("hammock", 7, 28_800_000L)
        ]);

        /// <summary>
        /// KindCode is carried along with each milestone but is not read by Owned.
        /// </summary>
        internal sealed record Milestone(string Id, int KindCode, long RequiredMs);
    }
}
#pragma warning restore CA1416
