/*
 * Shows a live countdown for an executive-hangar open or close event, with five status lights, a
 * phase label, a target clock time and, outside compact mode, a monitoring-end line and a skip
 * button. The constructor builds the visual tree once and keeps references to the text blocks and
 * lights. Update rewrites all of them from a given time: a one-second DispatcherTimer calls it
 * between Loaded and Unloaded, and the constructor calls it once so the panel has text before it
 * loads. When a hangar configuration is present, each update rebuilds an ExecHangarSchedule to
 * find the phase in effect. CompactExecHangarNotificationCard wraps a compact panel, or a generic
 * line when details are hidden, in a fixed-size card that takes no input.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GarreRa.Core.Tools;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;

internal sealed class ExecHangarNotificationPanel : StackPanel
{
    /// <summary>
    /// Event data read on every update: the target boundary, whether it is an opening, the warning
    /// and test flags, and an optional schedule configuration.
    /// </summary>
    private readonly ExecHangarNotificationContent _content;
    /// <summary>
    /// Picks one of three strings (simplified Chinese, traditional Chinese, English) from the
    /// locale captured in the constructor.
    /// </summary>
    private readonly Func<string, string, string, string> _local;
    private readonly TextBlock _title;
    private readonly TextBlock _remaining;
    private readonly TextBlock _phase;
    private readonly TextBlock _time;
    private readonly Ellipse[] _lights;
    /// <summary>
    /// Runs only while the panel is loaded; each tick calls Update with the current time.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly bool _light;
    private readonly bool _compact;

    internal ExecHangarNotificationPanel(ExecHangarNotificationContent content, string locale, bool light,
        Brush primary, Brush secondary, Brush accent, Func<bool> current, Action dismiss,
        bool compact = false)
    {
        // _compact must be set before the Text helper runs, because Text reads it for wrapping and
        // margins. Only the exact tags "zh-TW" and "zh-Hant" pick traditional text, so "zh-HK"
        // gets simplified and "fr-FR" gets English.
        _content = content; _light = light; _compact = compact; _local = (cn, tw, en) => locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? locale is "zh-TW" or "zh-Hant" ? tw : cn : en;
        Margin = compact ? new Thickness(0) : new Thickness(0, 7, 0, 0);
        _title = Text("HangarTarget", compact ? 13 : 15, primary, true); Children.Add(_title);
        var boundary = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 7) };
        _lights = Enumerable.Range(0, 5).Select(_ => new Ellipse { Width = compact ? 8 : 11, Height = compact ? 8 : 11,
            Margin = new Thickness(0, 0, compact ? 4 : 6, 0) }).ToArray();
        foreach (var item in _lights) boundary.Children.Add(item);
        _phase = Text("HangarPhase", 11, secondary); _phase.Margin = new Thickness(8, 0, 0, 0); boundary.Children.Add(_phase);
        Children.Add(boundary);
        _remaining = Text("HangarRemaining", compact ? 16 : 22, primary, true); Children.Add(_remaining);
        _time = Text("HangarBoundary", compact ? 11 : 12, secondary);
        if (compact)
        {
            // In compact mode the lights row moves into a two-column header grid, with the time
            // text right-aligned in the star column. The order becomes title, remaining, header;
            // otherwise it is title, lights row, remaining, time.
            Children.Remove(boundary);
            boundary.Margin = new Thickness(0);
            _phase.Margin = new Thickness(4, 0, 0, 0);
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.Children.Add(boundary);
            Grid.SetColumn(_time, 1);
            _time.Margin = new Thickness(8, 0, 0, 0);
            _time.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(_time);
            Children.Add(header);
        }
        else Children.Add(_time);
        // The monitoring end is formatted once here as local HH:mm:ss, and Update never refreshes
        // it.
        if (!compact && content.MonitoringEndsAt is { } publicEnd)
        {
            var monitor = Text("HangarMonitorEnd", 11, secondary);
            var local = publicEnd.ToLocalTime().ToString("HH:mm:ss");
            monitor.Text = _local("监测至 " + local, "監測至 " + local, "Monitoring until " + local);
            Children.Add(monitor);
        }
        if (!compact && content.Mute is not null)
        {
            // The mute callback runs only while current() returns true, but dismiss runs on every
            // click.
            var mute = DesktopNotificationCard.MakeButton(_local("本次事件不再提醒", "本次事件不再提醒", "Skip this event"),
                secondary, () => { if (current()) content.Mute!(); dismiss(); }, light);
            mute.Name = "MuteHangarEvent"; mute.HorizontalAlignment = HorizontalAlignment.Left; mute.Margin = new Thickness(-7, 0, 0, 0);
            mute.ToolTip = _local("关闭本次事件的卡片和声音提醒", "關閉本次事件的卡片與聲音提醒", "Skip this event's card and sound reminders");
            AutomationProperties.SetName(mute, mute.Content.ToString());
            Children.Add(mute);
        }
        _timer.Tick += (_, _) => Update(DateTimeOffset.Now);
        // Loaded refreshes before starting the timer, so the panel does not show text left from
        // construction.
        Loaded += (_, _) => { Update(DateTimeOffset.Now); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        Update(DateTimeOffset.Now);
    }

    internal void Update(DateTimeOffset now)
    {
        // True once the event boundary has passed; after that the panel follows the live schedule
        // instead of the event.
        var opening = now >= _content.Boundary;
        _title.Text = opening
            ? _content.Opening
                ? _local("行政机库已开启", "行政機庫已開啟", "Executive hangar is open")
                : _local("行政机库已关闭", "行政機庫已關閉", "Executive hangar is closed")
            : _content.Opening
                ? _local("等待行政机库开启", "等待行政機庫開啟", "Waiting for hangar opening")
                : _local("等待行政机库关闭", "等待行政機庫關閉", "Waiting for hangar closure");
        var eventBoundary = _content.Boundary;
        ExecHangarPhase? phase = null;
        if (_content.Config is { } hangarConfiguration)
        {
            var schedule = new ExecHangarSchedule(hangarConfiguration);
            // First needs one phase whose [Start, End) range contains now, and otherwise throws
            // InvalidOperationException.
            phase = schedule.Phases(now).First(p => p.Start <= now && now < p.End);
            if (opening)
            {
                var windows = schedule.Windows(now, 6);
                // Once the event has passed, the countdown moves on: during an open phase it
                // targets the first window's close, otherwise the second window's open.
                eventBoundary = phase.Open ? windows[0].Close : windows[1].Open;
            }
        }
        // An open phase with zero green and zero red lights counts as "closing soon" and ranks
        // above plain "open".
        _phase.Text = phase is null ? _local("指示灯未获取", "指示燈未取得", "Lights unavailable")
            : phase.Open && phase.GreenLights == 0 && phase.RedLights == 0 ? _local("即将关闭", "即將關閉", "Closing soon")
            : phase.Open ? _local("开启中", "開啟中", "Open")
            : _local("关闭中", "關閉中", "Closed");
        var departureWindow = !opening && (_content.LeaveWarning || phase is { Open: true } && phase.GreenLights == 0 && phase.RedLights == 0);
        if (departureWindow)
        {
            _title.Text = _compact
                ? _local("行政机库即将关闭 · 请离场", "行政機庫即將關閉 · 請離場", "Executive hangar · Leave now")
                : _local("行政机库即将消杀，请立即离开机库", "行政機庫即將消殺，請立即離開機庫", "Hangar clearance imminent. Leave the hangar now.");
        }
        if (_content.Test) _title.Text += _local(" · 测试", " · 測試", " · Test");
        _title.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            !opening && (_content.LeaveWarning || phase is { Open: true } && phase.GreenLights == 0 && phase.RedLights == 0)
            ? (_light ? "#B62F43" : "#F26D75") : (_light ? "#182E3A" : "#EAF2F6"))!);
        if (phase is not null) AutomationProperties.SetName(_phase, _local(
            $"{_phase.Text}，{phase.GreenLights} 盏绿灯，{phase.RedLights} 盏红灯",
            $"{_phase.Text}，{phase.GreenLights} 盞綠燈，{phase.RedLights} 盞紅燈",
            $"{_phase.Text}, {phase.GreenLights} green lights, {phase.RedLights} red lights"));
        // The lights fill green first, then red, then the unlit brush. For example, 2 green and 1
        // red gives indices 0 and 1 green, 2 red, and 3 and 4 unlit.
        for (var index = 0; index < 5; index++) _lights[index].Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            phase is not null && index < phase.GreenLights ? (_light ? "#197844" : "#42CF7C")
            : phase is not null && index < phase.GreenLights + phase.RedLights ? (_light ? "#B62F43" : "#F26D75")
            : _light ? "#B8C2C8" : "#47606E")!);
        // After the boundary with a known phase, the panel tracks the opposite of the current
        // phase, so an open hangar counts down to closing. In every other case it keeps the
        // event's own direction.
        var trackingOpening = opening && phase is not null ? !phase.Open : _content.Opening;
        var remaining = Duration(eventBoundary - now, _local);
        var local = eventBoundary.ToLocalTime().ToString("HH:mm:ss");
        // With the boundary passed and no configuration, phase is null, so this shows the "lights
        // unavailable" label in place of a countdown.
        _remaining.Text = opening && _content.Config is null ? _phase.Text
            : trackingOpening ? _local("还有 " + remaining + " 开启", "還有 " + remaining + " 開啟", "Opens in " + remaining)
            : _local("还有 " + remaining + " 关闭", "還有 " + remaining + " 關閉", "Closes in " + remaining);
        _time.Text = trackingOpening ? _local(local + " 开启", local + " 開啟", "Opens at " + local) : _local(local + " 关闭", local + " 關閉", "Closes at " + local);
        // Joins all four visible texts so screen readers announce the whole state as one name.
        AutomationProperties.SetName(this, $"{_title.Text}. {_phase.Text}. {_remaining.Text}. {_time.Text}");
    }

    private static string Duration(TimeSpan value, Func<string, string, string, string> local)
    {
        // Rounds up to whole seconds and clamps negatives to 0, so an overdue boundary reads "0s".
        var seconds = Math.Max(0, (int)Math.Ceiling(value.TotalSeconds));
        if (seconds < 60) return local($"{seconds} 秒", $"{seconds} 秒", $"{seconds}s");
        // Minutes also round up. For example, 61s becomes "2m", 3600s becomes "1h", and 3661s
        // becomes 62 minutes, shown as "1h 2m".
        var minutes = (int)Math.Ceiling(seconds / 60.0);
        var hours = minutes / 60;
        var rest = minutes % 60;
        if (hours > 0) return rest == 0
            ? local($"{hours} 小时", $"{hours} 小時", $"{hours}h")
            : local($"{hours} 小时 {rest} 分钟", $"{hours} 小時 {rest} 分鐘", $"{hours}h {rest}m");
        return local($"{minutes} 分钟", $"{minutes} 分鐘", $"{minutes}m");
    }

    /// <summary>
    /// Compact text never wraps and is cut off with an ellipsis, while full-size text wraps.
    /// </summary>
    private TextBlock Text(string name, double size, Brush brush, bool bold = false) => new()
    {
        Name = name, Foreground = brush, FontSize = size,
        TextWrapping = _compact ? TextWrapping.NoWrap : TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 0, 0, _compact ? 2 : 5),
    };
}

internal sealed class CompactExecHangarNotificationCard : Border
{
    internal CompactExecHangarNotificationCard(DesktopNotification notice)
    {
        // Throws unless the notification carries hangar content.
        var content = notice.ExecHangar ?? throw new ArgumentException("Hangar content required.");
        var light = notice.Appearance == "light";
        var primary = Brush(light ? "#17242C" : "#E7EEF2");
        var secondary = Brush(light ? "#4A5B64" : "#93A4AE");
        // The accent uses the warning pair for leave warnings and closures, and the other pair for
        // openings.
        var accent = Brush(content.LeaveWarning || !content.Opening
            ? (light ? "#B62F43" : "#F26D75") : (light ? "#13734F" : "#3ED59A"));
        Width = 344; Height = 88;
        CornerRadius = new CornerRadius(6);
        Background = Brush(light ? "#F5F8FA" : "#101A21");
        BorderBrush = Brush(light ? "#BAC9D1" : "#47606E");
        BorderThickness = new Thickness(1);
        // The card takes no pointer input or focus, so it cannot be clicked or dismissed by the
        // user.
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = true;
        var grid = new Grid();
        grid.Children.Add(new NotificationBrandWatermark(light, size: 60));
        grid.Children.Add(new Border { Width = 3, Background = accent, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 6), CornerRadius = new CornerRadius(1.5) });
        UIElement inner;
        // With hidden details, only a generic line appears, and it is Chinese for any "zh" locale;
        // the accessible name gets the same text without the app prefix.
        if (notice.Preview == "hiddenDetails")
        {
            var generic = notice.Locale.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "你有新的提醒" : "You have a new notification";
            inner = new TextBlock { Text = "GarreRa · " + generic, Foreground = primary, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(this, generic);
        }
        else inner = new ExecHangarNotificationPanel(content, notice.Locale, light, primary, secondary, accent,
            notice.IsCurrent, () => { }, compact: true) { VerticalAlignment = VerticalAlignment.Center };
        var padding = new Grid { Margin = new Thickness(12, 8, 12, 8) }; padding.Children.Add(inner);
        grid.Children.Add(padding);
        Child = grid;
    }

    internal static Brush Brush(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)!);
}
