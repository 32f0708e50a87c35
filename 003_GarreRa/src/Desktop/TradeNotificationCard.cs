/*
 * Builds a trade-stage notification card: a clipped grid with a hover overlay, a rotated market
 * stamp, a left box and a three-row body of header, message and footer. Clicking anywhere on the
 * card opens it unless a child already handled the click, and the close button dismisses it.
 * Hovering swaps the footer hint and fades the overlay in or out, with motion gated by the
 * reduce-motion setting.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;

/// <summary>Trade stage notification card.</summary>
internal sealed class TradeNotificationCard : Border
{
    private readonly Border _hover;
    private readonly bool _reduceMotion;
    private readonly TextBlock _hoverHint;
    private readonly string _idleHint;
    private readonly string _pausedHint;
    internal TradeNotificationCard(DesktopNotification notice, Action open, Action dismiss)
    {
        // Throws unless the notification carries trade content.
        if (notice.Trade is not { } trade) throw new ArgumentException("Trade content required.");
        var look = new TradeLook(notice);
        _reduceMotion = notice.ReduceMotion;
        Width = 380; Height = DesktopNotificationCard.PresentationHeight(notice);
        Background = look.Ground(.46); BorderBrush = look.Edge; BorderThickness = new Thickness(1.5); CornerRadius = new CornerRadius(9);
        SnapsToDevicePixels = true;

        // ClipToBounds keeps the stamp's negative right margin from drawing outside the rounded
        // card.
        var root = new Grid { ClipToBounds = true }; var body = new Grid { Margin = new Thickness(100, 10, 12, 10) };
        // The body has a fixed 28-unit header row, a flexible message row and a fixed 30-unit
        // footer row.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

        // Added first so it sits behind everything else; because it is not hit-testable, the mouse
        // events still reach the card.
        _hover = new Border { Background = look.Paint(look.Light ? "#E9F0F5" : "#192A35"), CornerRadius = new CornerRadius(8), IsHitTestVisible = false, Opacity = 0 };
        root.Children.Add(_hover);
        var stamp = new FenlariaMarketStamp(look.Fenlaria, look.Light ? .09 : .10) { Name = "TradeStamp", Width = 150, Height = 150,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, -18, 0) };
        root.Children.Add(stamp);
        root.Children.Add(look.Box(96, 84, 24, new Thickness(0), 58));

        var header = new DockPanel(); var close = DesktopNotificationCard.MakeButton("×", look.Secondary, dismiss, look.Light, icon: true);
        // The close button dismisses the card without marking it read, and its tooltip doubles as
        // its accessible name.
        close.Width = 28; close.Name = "DismissNotification"; close.ToolTip = look.Local("收起提醒，不标为已读", "收起提醒，不標為已讀", "Dismiss without marking as read");
        AutomationProperties.SetName(close, close.ToolTip.ToString()); DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        header.Children.Add(look.Brand(16, 40, 13)); body.Children.Add(header);

        var copy = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        copy.Children.Add(TradeLook.Text(look.Title, look.Primary, 15, true));
        // Chat messages show a two-line quote unless details are hidden; otherwise the card shows
        // the detail text and, when a step exists, a progress track.
        if (look.Chat && !look.Hidden) copy.Children.Add(look.Quote(13, 2));
        else
        {
            var detail = TradeLook.Text(look.Detail, look.Secondary, 13, false); detail.Margin = new Thickness(0, 3, 0, 0); copy.Children.Add(detail);
            if (look.Step is { } step) copy.Children.Add(look.Track(step));
        }
        Grid.SetRow(copy, 1); body.Children.Add(copy);
        // The button label depends on whether notice.Activated is null.
        var footer = new DockPanel(); var openButton = DesktopNotificationCard.MakeButton(look.Action(notice.Activated is null), look.Fenlaria, open, look.Light);
        DockPanel.SetDock(openButton, Dock.Right); footer.Children.Add(openButton);
        _idleHint = look.Local("悬停暂停收起", "游標停留時暫停收起", "Hover to keep open"); _pausedHint = look.Local("已暂停自动收起", "已暫停自動收起", "Auto-dismiss paused");
        _hoverHint = TradeLook.Text(_idleHint, look.Secondary, 11, false); footer.Children.Add(_hoverHint);
        Grid.SetRow(footer, 2); body.Children.Add(footer); root.Children.Add(body); Child = root;
        AutomationProperties.SetName(this, look.Automation); Cursor = Cursors.Hand;
        MouseEnter += (_, _) => SetHovered(true); MouseLeave += (_, _) => SetHovered(false);
        // Buttons mark their clicks handled, so this opens the card only for clicks elsewhere on
        // it, and marks the event handled to stop a second open further up.
        MouseLeftButtonUp += (_, e) => { if (!e.Handled) { open(); e.Handled = true; } };
        TradeLook.Press(stamp, -14, DesktopNotificationMotion.Enabled(notice.ReduceMotion));
    }
    /// <summary>
    /// Changes only the hint text and the overlay opacity, fading over 100 when motion is enabled.
    /// </summary>
    internal void SetHovered(bool hovered)
    {
        _hoverHint.Text = hovered ? _pausedHint : _idleHint;
        DesktopNotificationMotion.Fade(_hover, hovered ? 1 : 0, 100, DesktopNotificationMotion.Enabled(_reduceMotion));
    }
}
