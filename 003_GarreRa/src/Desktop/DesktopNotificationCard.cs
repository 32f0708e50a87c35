/*
 * Builds the WPF element a toast window shows for one notice. Create checks the notice in a fixed
 * order: continuous play first, then trade, then a compact hangar notice, and anything else gets
 * the plain card built here. The plain card draws every colour from a light or dark palette chosen
 * by the notice's Appearance, and picks English or Chinese fixed text from its Locale.
 * PresentationHeight gives fixed heights for the special card kinds and NaN for the plain card,
 * whose height comes from its text. MakeButton and Text are the shared builders for buttons and
 * text lines.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;

/// <summary>
/// Builds the card a notice is shown in: its own card where the notice carries one (continuous
/// play, trade, the compact hangar card), otherwise the plain card with the title and body the
/// preview setting allows.
/// </summary>
internal static class DesktopNotificationCard
{
    /// <summary>
    /// Card width in WPF device-independent units; the plain card is set to it directly.
    /// </summary>
    internal const double Width = 344;

    /// <summary>The height a card keeps for the notice; the plain card sizes to its text.</summary>
    internal static double PresentationHeight(DesktopNotification notice) => notice switch
    {
        { ContinuousPlay: not null } => 56,
        { ExecHangar.Compact: true } => 88,
        { Trade.Compact: true } => 112,
        { Trade: not null } => 136,
        _ => double.NaN,
    };

    /// <summary>A flat text button; its click is handled here, so the card under it does not open as well.</summary>
    internal static Button MakeButton(string text, Brush foreground, Action click, bool light, bool icon = false)
    {
        var button = new Button
        {
            Content = text,
            Foreground = foreground,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = icon ? new Thickness(0) : new Thickness(7, 3, 7, 3),
            FontSize = icon ? 16 : 12,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            Cursor = Cursors.Hand,
            Focusable = false,
        };
        // The hover tint is a faint dark wash on the light theme and a faint light wash on the
        // dark theme, so it shows on either background.
        button.MouseEnter += (_, _) => button.Background = new SolidColorBrush(light ? Color.FromArgb(0x1F, 0x17, 0x24, 0x2C) : Color.FromArgb(0x24, 0xE7, 0xEE, 0xF2));
        button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
        button.Click += (_, e) => { e.Handled = true; click(); };
        return button;
    }

    internal static FrameworkElement Create(DesktopNotification notice, Action open, Action dismiss)
    {
        // Continuous play is checked first, so a notice that also carries trade or hangar data
        // still gets the continuous play card.
        if (notice.ContinuousPlay is not null) return new ContinuousPlayNotificationCard(notice);
        if (notice.Trade is not null) return new TradeNotificationCard(notice, open, dismiss);
        // A hangar notice that is not compact falls through to the plain card, which adds the
        // hangar panel under the title.
        if (notice.ExecHangar is { Compact: true }) return new CompactExecHangarNotificationCard(notice);
        return Plain(notice, dismiss);
    }

    private static FrameworkElement Plain(DesktopNotification notice, Action dismiss)
    {
        var light = notice.Appearance == "light";
        var primary = Paint(light ? "#17242C" : "#E7EEF2");
        var secondary = Paint(light ? "#4A5B64" : "#93A4AE");
        // Any locale not starting with "zh", ignoring case, gets English: "zh-CN" gives Chinese,
        // while "en-US" or an empty locale gives English.
        var english = !notice.Locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        var card = new Border
        {
            Width = Width,
            Background = Paint(light ? "#F5F8FA" : "#101A21"),
            BorderBrush = Paint(light ? "#BAC9D1" : "#47606E"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            SnapsToDevicePixels = true,
        };
        var root = new Grid();
        // The watermark is added to the grid before the stack, so it draws beneath the text.
        root.Children.Add(new NotificationBrandWatermark(light));
        var stack = new StackPanel { Margin = new Thickness(14, 8, 8, 12) };
        var header = new DockPanel();
        var close = MakeButton("×", secondary, dismiss, light, icon: true);
        // The icon button has no padding, so this fixed width gives it its hit area.
        close.Width = 28; close.Name = "DismissNotification";
        AutomationProperties.SetName(close, english ? "Dismiss" : "收起提醒");
        // The close button is docked right and added first, so the label after it fills the rest
        // of the header row.
        DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        header.Children.Add(Text("GarreRa", 11, secondary, false));
        stack.Children.Add(header);
        // hiddenDetails shows only that something came; sourceOnly shows the title without the body.
        if (notice.Preview == "hiddenDetails")
        {
            stack.Children.Add(Text(english ? "You have a new notification" : "你有新的提醒", 14, primary, true));
        }
        else
        {
            stack.Children.Add(Text(notice.Title, 14, primary, true));
            // A hangar notice shows its panel in place of the body, even under sourceOnly.
            if (notice.ExecHangar is { } hangar)
                stack.Children.Add(new ExecHangarNotificationPanel(hangar, notice.Locale, light, primary, secondary,
                    primary, notice.IsCurrent, dismiss));
            else if (notice.Preview != "sourceOnly" && notice.Body.Length > 0)
                stack.Children.Add(Text(notice.Body, 12, secondary, false));
        }
        root.Children.Add(stack);
        card.Child = root;
        // Under hiddenDetails the accessible name is also only the brand, so screen readers do not
        // read out the title.
        AutomationProperties.SetName(card, notice.Preview == "hiddenDetails" ? "GarreRa" : notice.Title);
        return card;
    }

    /// <summary>
    /// MaxHeight is four times the font size: a 12-unit body is capped at 48 units, and longer text
    /// wraps and then ends with an ellipsis.
    /// </summary>
    private static TextBlock Text(string value, double size, Brush brush, bool bold) => new()
    {
        Text = value, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = size * 4,
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
    };

    /// <summary>
    /// ConvertFromString throws on a malformed colour string; here it only gets the fixed hex
    /// literals above.
    /// </summary>
    private static Brush Paint(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)!);
}
