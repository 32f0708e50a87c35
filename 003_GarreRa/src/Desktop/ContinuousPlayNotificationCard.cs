/*
 * Builds a fixed 220×56 WPF card that shows a continuous-play notification and takes no input. The
 * constructor requires `notice.ContinuousPlay` and picks a light or dark palette from
 * `Appearance`. It then stacks three layers in one root Grid: a left-edge gradient, a brand
 * watermark, and a three-column grid holding the duration and two right-aligned labels. All text
 * comes from the content's `Number`, `Unit`, `Label` and `Now` members, localized by
 * `notice.Locale`. The optional `now` argument lets a fixed time replace the current local time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;

internal sealed class ContinuousPlayNotificationCard : Border
{
    internal ContinuousPlayNotificationCard(DesktopNotification notice, DateTimeOffset? now = null)
    {
        // Fails early with ArgumentException when the notice has no continuous-play content, so a
        // card is never built empty.
        var content = notice.ContinuousPlay
            ?? throw new ArgumentException("Continuous play required.");
        // Only the exact string "light" selects the light palette; any other value, null included,
        // falls through to dark.
        var light = notice.Appearance == "light";
        Width = 220;
        Height = 56;
        Background = Paint(light ? "#F5F8FA" : "#101A21");
        BorderBrush = Paint(light ? "#D1A75A" : "#8A6420");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        // The desktop window owner controls interaction. Do not leave a
        // focusable WPF children tree inside a handoff-only popup.
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = true;

        var root = new Grid();
        root.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 130,
            CornerRadius = new CornerRadius(5, 0, 0, 5),
            Background = new LinearGradientBrush(
                light
                    ? Color.FromArgb(0x24, 0xB0, 0x78, 0x0A)
                    : Color.FromArgb(0x29, 0xF5, 0xB5, 0x44),
                Colors.Transparent,
                new Point(0, 0.5),
                new Point(1, 0.5)
            ),
        });
        // The 1-pixel top and bottom borders leave 56 − 2 = 54 units of inner height for the
        // watermark.
        var watermark = NotificationBrandWatermark.ForCard(light, Height - 2d);
        root.Children.Add(watermark);

        // The right margin reserves the watermark's width, its own right margin and a 6-unit gap
        // so text cannot run under it; for example a 40-wide watermark with an 8 right margin
        // gives 54.
        var grid = new Grid { Margin = new Thickness(14, 0, watermark.Margin.Right + watermark.Width + 6d, 0) };
        // Column 0 (star) takes the duration, column 1 is a fixed 8-unit gap, and column 2 sizes
        // to the labels.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var duration = new TextBlock
        {
            Name = "PlayDuration",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Paint(light ? "#8A5700" : "#F5B544"),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
        };
        duration.Inlines.Add(new Run(content.Number));
        duration.Inlines.Add(new Run(" " + content.Unit(notice.Locale))
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        });
        // DownOnly lets a long number plus unit shrink uniformly to fit the star column but never
        // enlarges short text.
        var durationBox = new Viewbox
        {
            Name = "PlayDurationBox",
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = duration,
        };
        grid.Children.Add(durationBox);

        var labels = new StackPanel { Name = "PlayLabels", VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock
        {
            Text = content.Label(notice.Locale),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            FontFamily = duration.FontFamily,
            Foreground = Paint(light ? "#17242C" : "#E7EEF2"),
        });
        labels.Children.Add(new TextBlock
        {
            Text = content.Now(notice.Locale, now ?? DateTimeOffset.Now),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            TextAlignment = TextAlignment.Right,
            FontFamily = duration.FontFamily,
            Foreground = Paint(light ? "#4A5B64" : "#93A4AE"),
        });
        Grid.SetColumn(labels, 2);
        grid.Children.Add(labels);
        root.Children.Add(grid);
        Child = root;
    }

    /// <summary>
    /// ColorConverter parses the hex string and throws if it is not a valid color.
    /// </summary>
    private static Brush Paint(string value) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
}
