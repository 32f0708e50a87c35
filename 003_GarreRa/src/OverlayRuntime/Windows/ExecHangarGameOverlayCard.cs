/*
 * Draws a small overlay card with a localized title, five status dots and a labelled countdown.
 * Update stores the latest frame and locale, widens the card to fit the measured text and
 * invalidates it. OnRender redraws from those stored values, so nothing is drawn before the first
 * Update.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GarreRa.HostRuntime.Tools;

namespace GarreRa.OverlayRuntime.Windows;

public sealed class ExecHangarGameOverlayCard : FrameworkElement
{
    public const double CardWidth = 140;
    public const double CardHeight = 52;
    private ExecHangarGameOverlayFrame? _frame;
    private string _locale;

    public ExecHangarGameOverlayCard()
    {
        Width = CardWidth;
        Height = CardHeight;
        // Pointer input passes through the card.
        IsHitTestVisible = false;
    }

    public void Update(ExecHangarGameOverlayFrame frame, string locale)
    {
        _frame = frame;
        _locale = locale;
        var title = Text(Title(locale), 14, Brushes.White, true);
        var label = Text(Label(frame, locale), 12, Brushes.White);
        var clock = Text(Countdown(frame), 20, Brushes.White, true);
        // Takes the wider of the two rows plus 4. The title row is 3 padding, the title, an 8 gap
        // and 44 + 8 for the dots, whose fifth backing circle ends 52 past that gap. The lower row
        // is 3, the label, 8 and the clock. Height stays 52.
        Width = Math.Ceiling(Math.Max(3 + title.Width + 8 + 44 + 8, 3 + label.Width + 8 + clock.Width) + 4);
        InvalidateVisual();
    }

    /// <summary>
    /// Any locale starting with "en" gives English, and the three exact traditional codes give
    /// traditional Chinese. Everything else, null included, falls back to simplified Chinese.
    /// </summary>
    private static string Title(string locale) => English(locale) ? "Executive Hangar" : Traditional(locale) ? "行政機庫" : "行政机库";
    private static bool English(string locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
    private static bool Traditional(string locale) => locale is "zh-TW" or "zh-HK" or "zh-Hant";

    private static string Label(ExecHangarGameOverlayFrame frame, string locale)
    {
        if (frame.Leaving)
        {
            return English(locale) ? "Leave now" : Traditional(locale) ? "請離場" : "请离场";
        }
        return frame.Open
            ? (English(locale) ? "Closes in" : Traditional(locale) ? "距關閉" : "距关闭")
            : (English(locale) ? "Opens in" : Traditional(locale) ? "距開啟" : "距开启");
    }

    public static string Countdown(ExecHangarGameOverlayFrame frame)
    {
        // Remaining seconds round up and clamp at zero, and hours do not wrap: 3725.2 s becomes
        // 3726 and "01:02:06", while a past boundary shows "00:00:00".
        var seconds = Math.Max(0, (long)Math.Ceiling((frame.Boundary - frame.Now).TotalSeconds));
        return $"{seconds / 3600:00}:{seconds % 3600 / 60:00}:{seconds % 60:00}";
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_frame is not { } frame)
        {
            return;
        }
        var white = Brushes.White;
        var green = new SolidColorBrush(Color.FromRgb(55, 212, 158));
        var red = new SolidColorBrush(Color.FromRgb(251, 105, 114));
        var border = new Pen(new SolidColorBrush(Color.FromRgb(164, 180, 188)), 1);
        var title = Text(Title(_locale), 14, white, true);
        DrawText(dc, title, new(3, 1));
        // Each dot gets a translucent dark backing. The first Green dots fill green, the next Red
        // dots fill red, and the rest are outlined only, so Green 2 and Red 1 give two green, one
        // red and two hollow.
        for (var index = 0; index < 5; index++)
        {
            var center = new Point(3 + title.Width + 8 + index * 11 + 3.5, 10);
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null, center, 4.5, 4.5);
            dc.DrawEllipse(index < frame.Green ? green : index < frame.Green + frame.Red ? red : null,
                index < frame.Green + frame.Red ? null : border, center, 3.5, 3.5);
        }
        // Leaving turns the label and clock red; the 20-point clock starts 6 higher than the
        // 12-point label.
        var label = Text(Label(frame, _locale), 12, frame.Leaving ? red : white);
        DrawText(dc, label, new(3, 28));
        DrawText(dc, Text(Countdown(frame), 20, frame.Leaving ? red : white, true), new(3 + label.Width + 8, 22));
    }

    /// <summary>
    /// Text is shaped with the invariant culture, a fallback font family list and the element's
    /// current pixels-per-dip.
    /// </summary>
    private FormattedText Text(string value, double size, Brush brush, bool bold = false)
        => new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI"), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static void DrawText(DrawingContext dc, FormattedText text, Point at)
    {
        // A 2-pixel translucent black stroke of the glyph outlines is drawn under the fill so the
        // text stands out over any background.
        var geometry = text.BuildGeometry(at);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 2), geometry);
        dc.DrawText(text, at);
    }
}
