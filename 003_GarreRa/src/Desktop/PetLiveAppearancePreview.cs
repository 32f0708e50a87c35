/*
 * Shows a separate WPF window that previews the pet overlay with a draft OverlayAppearanceOptions,
 * without saving or applying it. RefreshHud measures a dark stage area in screen pixels and places
 * an OverlayCompositionHudWindow over it. The HUD is created on the first refresh that passes its
 * guards and is updated on later refreshes. A 100 ms timer asks PetPreviewFlow for the next scene
 * event. Chat events go into a bounded message list that reaches the HUD through RefreshHud, and
 * other kinds go straight to the HUD. Closing the window disposes it, which stops the timer and
 * releases the HUD.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarreRa.Core.Overlay;
using GarreRa.Core.Presence;
namespace GarreRa.Desktop;

internal sealed class PetLiveAppearancePreview : Window, IDisposable
{
    private readonly Border _stage = new()
    {
        Background = new SolidColorBrush(Color.FromRgb(11, 17, 18)),
        Margin = new Thickness(16, 0, 16, 8)
    };
    private readonly OverlayAppearanceOptions _options;
    private readonly bool _reduceMotion;
    private readonly bool _offscreen;
    /// <summary>
    /// When set, this rectangle replaces the surface computed from the stage, and the surface scale
    /// is forced to 1.0.
    /// </summary>
    private readonly Rect? _testSurfaceBounds;
    private OverlayCompositionHudWindow? _hud;
    private bool _disposed;
    private readonly PetPreviewFlow _flow = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Drives the scene flow. It starts only after Loaded and stops in Dispose.
    /// </summary>
    private readonly DispatcherTimer _sceneTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Holds chat lines for the example scene. The timer caps it at eight entries, and it is
    /// cleared whenever example mode changes.
    /// </summary>
    private readonly List<OverlayChatMessage> _sceneMessages = [];
    private readonly CheckBox _exampleChoice = new()
    {
        Content = "演示公告、双事件与弹幕（仅示例内容）",
        Margin = new Thickness(16, 0, 16, 8)
    };
    private readonly ComboBox _arrangement = new()
    {
        ItemsSource = new[] { "上下贴合", "上下分开", "左右贴合", "普通模块左侧贴边", "事件栏左侧吸附" },
        SelectedIndex = 0,
        Margin = new Thickness(16, 0, 16, 8)
    };
    private bool _examples;
    /// <summary>
    /// Source id given to each scene event. SetPreviewExamples resets it to 1, which is the id of
    /// the seeded message, so the first event after that gets 2.
    /// </summary>
    private int _sequence;

    internal OverlayCompositionHudWindow? Hud => _hud;
    internal bool Released => _disposed;

    internal PetLiveAppearancePreview(
        Rect bounds,
        OverlayAppearanceOptions options,
        bool reduceMotion,
        Rect? testSurfaceBounds = null)
    {
        _options = options;
        _reduceMotion = reduceMotion;
        _testSurfaceBounds = testSurfaceBounds;
        // The window counts as offscreen when it lies entirely left of or above the screen origin.
        // An offscreen preview is not activated when shown, it still ticks the flow while
        // inactive, and it keeps its HUD visible.
        _offscreen = bounds.Right < 0 || bounds.Bottom < 0;
        Title = "哈基公民 · 实时浮层预览";
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        MinWidth = 740;
        MinHeight = 870;
        ShowActivated = !_offscreen;
        Background = new SolidColorBrush(Color.FromRgb(8, 15, 20));
        Foreground = new SolidColorBrush(Color.FromRgb(217, 229, 231));
        var panel = new DockPanel();
        var hint = new TextBlock
        {
            Text = "哈基公民\n猫会按自然节奏活动，不需要点击或操作。场景布置来自当前草稿，预览不会保存或应用外观。",
            Margin = new Thickness(16),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);
        DockPanel.SetDock(_exampleChoice, Dock.Top);
        panel.Children.Add(_exampleChoice);
        DockPanel.SetDock(_arrangement, Dock.Top);
        panel.Children.Add(_arrangement);
        _exampleChoice.Checked += (_, _) => SetPreviewExamples(true);
        _exampleChoice.Unchecked += (_, _) => SetPreviewExamples(false);
        _arrangement.SelectionChanged += (_, _) => RefreshHud();
        _sceneTimer.Tick += (_, _) =>
        {
            // The flow only advances as active while the window is focused (or offscreen) and not
            // minimized. A null kind means no event is due at this moment.
            var active = (_offscreen || IsActive) && WindowState != WindowState.Minimized;
            var kind = _flow.Tick(_clock.ElapsedMilliseconds, active);
            if (kind == null || _hud == null || _disposed)
            {
                return;
            }
            var source = ++_sequence;
            if (kind == PetPreviewFlow.Kind.Chat)
            {
                // Keeps at most eight messages by dropping the oldest before adding a new one.
                if (_sceneMessages.Count >= 8)
                {
                    _sceneMessages.RemoveAt(0);
                }
                _sceneMessages.Add(new OverlayChatMessage(source, "private-appearance-scene-example", "Preview peer", "示例成员", "这条弹幕是预览示例；猫只会通过正常新活动通路回应。", DateTimeOffset.UtcNow, false, false, "#D5C59F"));
                RefreshHud();
                return;
            }
            // Non-chat kinds skip the message list and trigger pet activity directly on the
            // existing HUD, tagged with the same source id.
            _hud.EmitPetPreviewSourceActivity(kind.Value, source);
        };
        var close = new Button
        {
            Content = "关闭预览 · Esc",
            Margin = new Thickness(16, 0, 16, 12),
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(16, 6, 16, 6)
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(_stage);
        Content = panel;
        // The HUD needs the stage's measured size and screen position, so the first refresh runs
        // after layout and before the timer can emit anything.
        Loaded += (_, _) => { RefreshHud(); _sceneTimer.Start(); };
        LocationChanged += (_, _) => RefreshHud();
        SizeChanged += (_, _) => RefreshHud();
        Activated += (_, _) => _hud?.Show();
        // An offscreen window is never focused, so hiding its HUD on deactivation would leave the
        // preview blank.
        Deactivated += (_, _) => { if (!_offscreen) _hud?.SetVisible(false); };
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                _hud?.SetVisible(false);
            }
            else
            {
                RefreshHud();
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        // Closing routes through Dispose. Dispose calls Close only while the window is still
        // visible, and its _disposed guard stops the two from repeating.
        Closed += (_, _) => Dispose();
    }

    private void RefreshHud()
    {
        // The stage must be at least 600 by 580 device-independent pixels. The window minimums of
        // 740 by 870 leave room for the hint, the controls and the close button around it.
        if (_disposed || !IsLoaded || _stage.ActualWidth < 600 || _stage.ActualHeight < 580 || WindowState == WindowState.Minimized)
        {
            return;
        }
        var topLeft = _stage.PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(_stage);
        var viewport = PetPreviewViewport.Resolve(
            topLeft.X,
            topLeft.Y,
            _stage.ActualWidth,
            _stage.ActualHeight,
            dpi.DpiScaleX);
        // The viewport comes from the stage's screen origin and the horizontal DPI scale. A test
        // surface is treated as already in final units, so its scale stays 1.0.
        var surface = _testSurfaceBounds ?? new Rect(viewport.X, viewport.Y, viewport.Width, viewport.Height);
        var surfaceScale = _testSurfaceBounds == null ? dpi.DpiScaleX : 1.0;
        // The fixed 440 px panel width and the 276 and 240 px heights become fractions of the
        // stage. For an 800 by 690 stage, width is 0.55 and the squads panel takes 0.4 of the
        // height. The members panel then starts at 0.15 + 0.4 = 0.55 and takes about 0.348.
        var width = 440.0 / _stage.ActualWidth;
        var items = new[]
        {
            new OverlayLayoutItem("Squads", "概况", 0.08, 0.15, width, 276.0 / _stage.ActualHeight, Brushes.Transparent),
            new OverlayLayoutItem("Members", "成员", 0.08, 0.15 + (276.0 / _stage.ActualHeight), width, 240.0 / _stage.ActualHeight, Brushes.Transparent)
        };
        // Only the squads and members panels are enabled. Reduced motion pauses animation instead
        // of lowering the frame rate.
        var settings = OverlayDisplaySettings.Default with
        {
            Skin = OverlaySkin.Aurora,
            RequestedSkin = OverlaySkin.Aurora,
            AnimationFrameRate = _reduceMotion ? OverlayAnimationFrameRate.Paused : OverlayAnimationFrameRate.High,
            AppearanceOptions = _options,
            EnableStartupTransition = false,
            ShowNotice = false,
            ShowSquads = true,
            ShowMembers = true,
            ShowChat = false,
            ShowCrosshair = false,
            ShowEventNotifications = false
        };
        // In example mode the HUD is built once and then driven by RefreshPetPreviewScene, which
        // receives the arrangement index and the scene messages. RefreshWithDpi is not used on
        // this path.
        if (_examples)
        {
            if (_hud == null)
            {
                _hud = new OverlayCompositionHudWindow(
                    new OverlayAuthorizedRoster(System.Array.Empty<PlayerRow>()),
                    System.Array.Empty<OverlayChatMessage>(), items, settings,
                    new OverlayRosterSelectionSettings(null, null),
                    "zh-CN",
                    false, new OverlayCommandState(null, null, null, null, null, null),
                    PlayerPresenceKind.Online, "", surface,
                    OverlayStartupTransitionContext.ForLanguage("zh-CN"),
                    OverlaySceneContext.Local(settings.ScenePreference), surfaceScale, null);
            }
            _hud.RefreshPetPreviewScene(surface, surfaceScale, _options, _reduceMotion, _arrangement.SelectedIndex,
                _sceneMessages);
            // The HUD is only shown while the preview window is focused, or always when the window
            // is offscreen. Otherwise it is hidden so it does not float over other apps.
            if (_offscreen || IsActive)
            {
                _hud.Show();
            }
            else
            {
                _hud.SetVisible(false);
            }
            return;
        }
        // Outside example mode the full HUD inputs are rebuilt with an empty roster and no chat,
        // so a size or position change reaches the HUD through RefreshWithDpi.
        if (_hud == null)
        {
            _hud = new OverlayCompositionHudWindow(
                new OverlayAuthorizedRoster(System.Array.Empty<PlayerRow>()),
                System.Array.Empty<OverlayChatMessage>(), items, settings,
                new OverlayRosterSelectionSettings(null, null),
                "zh-CN",
                false, new OverlayCommandState(null, null, null, null, null, null),
                PlayerPresenceKind.Online, "", surface,
                OverlayStartupTransitionContext.ForLanguage("zh-CN"),
                OverlaySceneContext.Local(settings.ScenePreference), surfaceScale, null);
        }
        else
        {
            _hud.RefreshWithDpi(
                new OverlayAuthorizedRoster(System.Array.Empty<PlayerRow>()),
                System.Array.Empty<OverlayChatMessage>(), items, settings,
                new OverlayRosterSelectionSettings(null, null),
                "zh-CN",
                false, new OverlayCommandState(null, null, null, null, null, null),
                PlayerPresenceKind.Online, "", surface,
                OverlayStartupTransitionContext.ForLanguage("zh-CN"),
                OverlaySceneContext.Local(settings.ScenePreference), surfaceScale, null);
        }

        if (_offscreen || IsActive)
        {
            _hud.Show();
        }
        else
        {
            _hud.SetVisible(false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so that timer ticks and refreshes raised during teardown return
        // early.
        _disposed = true;
        _sceneTimer.Stop();
        _flow.Enable(false, _clock.ElapsedMilliseconds);
        _sceneMessages.Clear();
        // The field is cleared before the HUD is disposed so that no handler can reach a HUD that
        // is being disposed.
        var hud = _hud;
        _hud = null;
        hud?.Dispose();
        if (IsVisible) Close();
    }

    internal void SetPreviewExamples(bool enabled)
    {
        // Repeating the current mode is ignored, so setting the checkbox below from inside its own
        // handler does not cause a second reset.
        if (_disposed || _examples == enabled)
        {
            return;
        }
        _examples = enabled;
        _sequence = 1;
        _sceneMessages.Clear();
        // Example mode needs a wider window for the extra scene layout.
        MinWidth = enabled ? 1040 : 740;
        if (enabled)
        {
            // The seeded message has id 1 and is dated one minute back, so it appears as history
            // that the cat does not answer.
            _sceneMessages.Add(new OverlayChatMessage(1L, "private-appearance-scene-example", "Preview peer", "示例成员", "此前的示例消息不会触发猫的回应。", DateTimeOffset.UtcNow.AddMinutes(-1), false, false, "#D5C59F"));
        }
        // The flow is switched on or off from the current clock time, so pacing restarts whenever
        // example mode is toggled.
        _flow.Enable(enabled, _clock.ElapsedMilliseconds);
        _exampleChoice.IsChecked = enabled;
        RefreshHud();
    }
}
