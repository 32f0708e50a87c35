using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;

/// <summary>
/// The palette, texts and parts of a trade card, read from one notice. A "chat" trade quotes the
/// peer's message; the trade stages (<see cref="Stages"/>) draw a track with the notice's stage lit.
/// hiddenDetails hides what was traded; sourceOnly shows the item without the message.
/// </summary>
internal sealed class TradeLook
{
    internal static readonly string[] Stages = ["ordered", "approved", "shipped", "received", "reviewed"];
    private readonly TradeNotificationContent _trade;
    private readonly string _locale;

    internal TradeLook(DesktopNotification notice)
    {
        _trade = notice.Trade ?? throw new ArgumentException("Trade content required.");
        _locale = notice.Locale;
        Light = notice.Appearance == "light";
        Hidden = notice.Preview == "hiddenDetails";
        Chat = _trade.Kind == "chat";
        var step = Array.IndexOf(Stages, _trade.Kind);
        Step = step < 0 ? null : step;
        Primary = Paint(Light ? "#17242C" : "#E7EEF2");
        Secondary = Paint(Light ? "#4A5B64" : "#93A4AE");
        Edge = Paint(Light ? "#D1A75A" : "#8A6420");
        Fenlaria = Paint(Light ? "#A86A00" : "#F5B544");
        Title = Hidden ? Local("你有新的交易提醒", "你有新的交易提醒", "You have a new trade notification") : _trade.Title;
        Detail = Hidden ? Local("打开查看详情", "開啟查看詳情", "Open to see the details")
            : notice.Preview == "sourceOnly" ? Item : _trade.Body;
        Automation = Hidden ? Title : $"{Title}. {(Chat ? _trade.Peer + ": " + _trade.Text : Detail)}";
    }

    internal bool Light { get; }
    internal bool Hidden { get; }
    internal bool Chat { get; }
    internal int? Step { get; }
    internal Brush Primary { get; }
    internal Brush Secondary { get; }
    internal Brush Edge { get; }
    internal Brush Fenlaria { get; }
    internal string Title { get; }
    internal string Detail { get; }
    internal string Automation { get; }
    private string Item => _trade.Quantity > 1 ? $"{_trade.Item} ×{_trade.Quantity}" : _trade.Item;

    /// <summary>Simplified Chinese, traditional Chinese (zh-TW, zh-HK, zh-Hant) or English.</summary>
    internal string Local(string cn, string tw, string en) => !_locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? en
        : _locale is "zh-TW" or "zh-HK" or "zh-Hant" ? tw : cn;

    /// <summary>The open button's text; a notice that opens nothing only closes.</summary>
    internal string Action(bool closeOnly) => closeOnly ? Local("知道了", "知道了", "Got it") : Local("查看交易", "查看交易", "View trade");

    /// <summary>The card's ground: its base colour, warmed towards the market's tint by <paramref name="tint"/> (0 to 1) on the right.</summary>
    internal Brush Ground(double tint)
    {
        var ground = Light ? Color.FromRgb(0xF5, 0xF8, 0xFA) : Color.FromRgb(0x10, 0x1A, 0x21);
        var warm = Light ? Color.FromRgb(0xFF, 0xEB, 0xC4) : Color.FromRgb(0x3A, 0x2A, 0x0E);
        byte Mix(byte from, byte to) => (byte)Math.Round(from + (to - from) * Math.Clamp(tint, 0, 1));
        return new LinearGradientBrush(ground, Color.FromRgb(Mix(ground.R, warm.R), Mix(ground.G, warm.G), Mix(ground.B, warm.B)), 0);
    }

    internal Brush Paint(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)!);

    /// <summary>The item box on the card's left: the first letter of the item, or a mark when hidden.</summary>
    internal UIElement Box(double width, double height, double radius, Thickness margin, double size) => new Border
    {
        Width = width, Height = height, Margin = margin, CornerRadius = new CornerRadius(radius, 0, 0, radius),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Background = new LinearGradientBrush(Light ? Color.FromArgb(0x24, 0xB0, 0x78, 0x0A) : Color.FromArgb(0x29, 0xF5, 0xB5, 0x44),
            Colors.Transparent, new Point(0, .5), new Point(1, .5)),
        Child = new TextBlock
        {
            Text = Hidden || _trade.Item.Length == 0 ? "¤" : _trade.Item[..1].ToUpperInvariant(),
            FontSize = size * .6, FontWeight = FontWeights.Bold, Foreground = Fenlaria,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>The brand row: a square mark and the market's name.</summary>
    internal UIElement Brand(double mark, double width, double size)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Border { Width = mark, Height = mark, CornerRadius = new CornerRadius(mark / 4), Background = Fenlaria,
            Margin = new Thickness(0, 0, 6, 0), MaxWidth = width });
        row.Children.Add(Text(Local("星海市场", "星海市場", "Marketplace"), Secondary, size, true));
        return row;
    }

    /// <summary>The peer's message, trimmed to <paramref name="lines"/> lines.</summary>
    internal UIElement Quote(double size, int lines)
    {
        var quote = Text($"{_trade.Peer}：“{_trade.Text}”", Primary, size, false);
        quote.TextWrapping = TextWrapping.Wrap; quote.MaxHeight = size * 1.4 * lines; quote.Margin = new Thickness(0, 3, 0, 0);
        return quote;
    }

    /// <summary>One dot per stage; the ones up to <paramref name="step"/> are lit.</summary>
    internal UIElement Track(int step)
    {
        var track = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        for (var index = 0; index < Stages.Length; index++)
            track.Children.Add(new Border { Width = 36, Height = 3, Margin = new Thickness(0, 0, 4, 0), CornerRadius = new CornerRadius(1.5),
                Background = index <= step ? Fenlaria : Paint(Light ? "#B8C2C8" : "#47606E") });
        return track;
    }

    internal static TextBlock Text(string value, Brush brush, double size, bool bold) => new()
    {
        Text = value, Foreground = brush, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis,
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Presses the stamp onto the card: it lands from a larger size and turns to <paramref name="angle"/>.</summary>
    internal static void Press(FenlariaMarketStamp stamp, double angle, bool animated)
    {
        var rotate = new RotateTransform(angle); var scale = new ScaleTransform(1, 1);
        stamp.RenderTransformOrigin = new Point(.5, .5);
        stamp.RenderTransform = new TransformGroup { Children = { scale, rotate } };
        if (!animated) return;
        var land = new DoubleAnimation(1.4, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { Amplitude = .3 } };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, land);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, land);
        rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(angle - 8, angle, TimeSpan.FromMilliseconds(260)));
    }
}

/// <summary>The market's round stamp, drawn faintly behind a trade card's text.</summary>
internal sealed class FenlariaMarketStamp : FrameworkElement
{
    private readonly Brush _ink;

    internal FenlariaMarketStamp(Brush ink, double opacity)
    {
        _ink = ink; Opacity = opacity; IsHitTestVisible = false; Focusable = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
        var radius = Math.Min(RenderSize.Width, RenderSize.Height) / 2 - 3;
        if (radius <= 8) return;
        dc.DrawEllipse(null, new Pen(_ink, 4), center, radius, radius);
        dc.DrawEllipse(null, new Pen(_ink, 1.5), center, radius - 9, radius - 9);
        var star = new StreamGeometry();
        using (var g = star.Open())
        {
            // A five-pointed star inside the inner ring.
            var points = Enumerable.Range(0, 10).Select(i => new Point(
                center.X + Math.Sin(i * Math.PI / 5) * (i % 2 == 0 ? radius * .45 : radius * .18),
                center.Y - Math.Cos(i * Math.PI / 5) * (i % 2 == 0 ? radius * .45 : radius * .18))).ToArray();
            g.BeginFigure(points[0], true, true); g.PolyLineTo(points[1..], true, false);
        }
        star.Freeze();
        dc.DrawGeometry(_ink, null, star);
    }
}
