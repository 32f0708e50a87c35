/*
 * Turns one overall animation progress value into four eased sub-progress values, each running
 * over its own window of that progress. The windows overlap in sequence, so Anchor starts first
 * and Content finishes last. The easing curve comes from LightingTimeline.Smooth.
 */
using Microsoft.Win32;
using PresentationApplication = global::System.Windows.Application;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows.Forms;
using GarreRa.PrivateAppearances.GaldaLia;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;
using GarreRa.OverlayRuntime.Windows;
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
namespace GarreRa.DesignPreviews.VerdictNext
{
    internal readonly record struct NoticeChromeFrame(double Anchor, double Aperture, double Span, double Content)
    {
        /// <summary>
        /// Builds the four stage values for a given overall progress. A stage value depends only on
        /// where progress falls in that stage's window.
        /// </summary>
        internal static NoticeChromeFrame At(double progress)
        {
            // Remaps p so that c maps to 0 and b maps to 1, then eases the result. For example, p
            // = 0.5 in the Span window (.18 to .8) gives (0.5 - .18) / .62 ≈ 0.516 before Smooth.
            static double S(double p, double c, double b) => LightingTimeline.Smooth((p - c) / (b - c));
            // NaN or infinite progress becomes 0, and anything else is clamped to [0, 1]. This
            // keeps the stage ratios from being computed on non-finite input.
            var value = double.IsFinite(progress) ? Math.Clamp(progress, 0, 1) : 0;
            // The windows are Anchor 0–.14, Aperture .02–.3, Span .18–.8 and Content .84–1.
            // Between .8 and .84 no window is still rising.
            return new(S(value, 0, .14), S(value, .02, .3), S(value, .18, .8), S(value, .84, 1));
        }
    }

}
#pragma warning restore CA1416
