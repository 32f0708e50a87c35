/*
 * Draws a faint brand mark in the top-right corner of notification cards by filling the element
 * with a translucent ink brush through an opacity mask made from an embedded PNG. The mask loads
 * lazily once and is shared by every instance; if loading fails, the element draws nothing.
 * ForCard scales the size and inset against a reference card height.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRa.Desktop;

/// <summary>Transparent brand mark for notification cards; it never intercepts pointer input.</summary>
internal sealed class NotificationBrandWatermark : FrameworkElement
{
    internal const double ReferenceInnerHeight = 86;
    internal const double ReferenceSize = 60;
    internal const double ReferenceInset = 12;
    private readonly bool _light;

    internal NotificationBrandWatermark(bool light, double size = ReferenceSize)
    {
        _light = light;
        Name = "NotificationBrandWatermark";
        Width = Height = size;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 0, ReferenceInset, 0);
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A null mask means the image failed to load, so nothing is drawn.
        if (Mask.Value is not { } mask) return;
        // Only the image's alpha shapes the mark, and the fill colour comes from the light or dark
        // ink.
        dc.PushOpacityMask(mask);
        dc.DrawRectangle(_light ? LightInk : DarkInk, null, new Rect(RenderSize));
        dc.Pop();
    }

    internal static NotificationBrandWatermark ForCard(bool light, double innerHeight)
    {
        // Scales against an 86-unit reference: a 129-unit card gives scale 1.5, size 90 and inset
        // 18.
        var scale = innerHeight / ReferenceInnerHeight;
        return new NotificationBrandWatermark(light, Math.Round(ReferenceSize * scale))
        {
            Margin = new Thickness(0, 0, ReferenceInset * scale, 0),
        };
    }
    /// <summary>
    /// Returning no peer keeps the mark out of the accessibility tree.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    private static Brush Ink(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Freezing makes the shared static brushes usable across threads and stops them changing.
        brush.Freeze();
        return brush;
    }

    private static ImageBrush? LoadMask()
    {
        try
        {
            var assembly = Uri.EscapeDataString(typeof(NotificationBrandWatermark).Assembly.GetName().Name!);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 192 pixels wide caps memory, and the uniform stretch then scales the
            // mask to the element.
            bitmap.DecodePixelWidth = 192;
             bitmap.UriSource = new Uri("pack://application:,,,/" + assembly +
                ";component/Assets/Brand/notification_mark_dark.png");
            bitmap.EndInit();
            bitmap.Freeze();
            var mask = new ImageBrush(bitmap) { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(mask, BitmapScalingMode.HighQuality);
            mask.Freeze();
            return mask;
        }
        catch (Exception exception) when (
            exception is System.IO.IOException or InvalidOperationException
            or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loaded on first render and then cached for every card.
    /// </summary>
    private static readonly Lazy<ImageBrush?> Mask = new(LoadMask);
    private static readonly Brush DarkInk = Ink(36, 138, 165, 183);
    private static readonly Brush LightInk = Ink(26, 55, 85, 103);
}
