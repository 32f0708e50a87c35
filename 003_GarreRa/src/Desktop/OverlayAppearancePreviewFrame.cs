/*
 * Validates and snapshots what one overlay appearance preview needs: a skin, display settings, one
 * to eight layout modules, appearance options and a language. The constructor rejects any
 * out-of-range input before it stores anything. It then copies each module, so later changes to
 * the caller's items do not reach the frame, and derives preview settings from the caller's
 * settings. Callers read the result through Settings and BarrageFrameRate, through CopyLayout,
 * which returns fresh module copies, and through DesktopLayout.
 */
using System.Linq;
using System.Windows.Media;
using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;

sealed class OverlayAppearancePreviewFrame
{
    private readonly InformationOverlayLayoutItem[] _layout;
    internal long Revision { get; }
    internal OverlayDisplaySettings Settings { get; }
    internal OverlayAnimationFrameRate BarrageFrameRate { get; }
    internal string Language { get; }

    internal OverlayAppearancePreviewFrame(long revision, OverlaySkin skin, OverlayDisplaySettings settings,
        IEnumerable<InformationOverlayLayoutItem> layout, OverlayAppearanceOptions options, string language,
        bool reduceMotion = false)
    {
        ArgumentNullException.ThrowIfNull(settings); ArgumentNullException.ThrowIfNull(layout); ArgumentNullException.ThrowIfNull(options);
        if (revision < 0 || !Enum.IsDefined(skin)) throw new ArgumentOutOfRangeException(nameof(revision));
        if (language is not ("zh" or "zh-CN" or "zh-Hant" or "en" or "en-US")) throw new ArgumentException("Unsupported preview language.", nameof(language));
        // Only a listed skin flagged as previewable is accepted, and SingleOrDefault also throws
        // if two previewable catalog entries share the skin.
        var profile = OverlaySkinCatalog.Listed.SingleOrDefault(p => p.Id == skin && p.IsPreviewAvailable)
            ?? throw new ArgumentException("Appearance is not previewable.", nameof(skin));
        // Taking nine instead of eight lets the check below catch an oversized layout without
        // enumerating the whole sequence, and an empty layout yields zero and fails too.
        var modules = layout.Take(9).ToArray(); var count = modules.Length;
        if (count is < 1 or > 8 || modules.Any(item => item is null) || modules.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != modules.Length) throw new ArgumentException("Invalid preview layout.", nameof(layout));
        foreach (var item in modules)
        {
            // X and Y must lie in 0 to 0.95, Width and Height in 0.05 to 1 and the three opacities
            // in 0 to 1, all inclusive, and non-finite values always fail Range.
            var key = item.Key; if (key is not ("Notice" or "Squads" or "Members" or "Chat" or "Crosshair") || !Enum.IsDefined(item.HorizontalAnchor)
                || !Enum.IsDefined(item.VerticalAnchor) || !Range(item.X, 0, 0.95) || !Range(item.Y, 0, 0.95)
                || !Range(item.Width, 0.05, 1) || !Range(item.Height, 0.05, 1) || !Range(item.TextOpacity, 0, 1)
                || !Range(item.BackgroundOpacity, 0, 1) || !Range(item.DecorationOpacity, 0, 1)) throw new ArgumentException("Invalid preview module.", nameof(layout));
        }
        // Copies are stored so that no caller-held item is shared with the frame.
        _layout = modules.Select(Copy).ToArray(); Revision = revision; Language = language;
        // The rate is read before reduceMotion is applied below, and Off becomes Hz60, so the
        // barrage rate is never Off.
        BarrageFrameRate = settings.AnimationFrameRate == OverlayAnimationFrameRate.Off ? OverlayAnimationFrameRate.Hz60 : settings.AnimationFrameRate;
        // A skin that locks its theme forces its default theme and disables ship-based auto theme.
        // The startup transition is switched off but keeps the skin's style, window focusing is
        // off, and reduceMotion sets the frame rate to Off.
        Settings = settings with
        {
            Skin = skin, RequestedSkin = skin, AppearanceOptions = options,
            Theme = profile.LocksTheme ? profile.DefaultTheme : OverlaySkinCatalog.DrawnTheme(settings.Theme),
            AutoThemeByShip = !profile.LocksTheme && settings.AutoThemeByShip,
            StartupTransitionFollowOverlayTheme = true, StartupTransitionStyle = profile.StartupTransition,
            EnableStartupTransition = false, AutoFocusGameWindowOnOpen = false,
            AnimationFrameRate = reduceMotion ? OverlayAnimationFrameRate.Off : settings.AnimationFrameRate
        };
    }

    internal IReadOnlyList<InformationOverlayLayoutItem> CopyLayout() => _layout.Select(Copy).ToArray();
    /// <summary>
    /// Passes each key twice and a transparent brush, keeping position, anchors, lock state and
    /// opacities.
    /// </summary>
    internal OverlayLayoutItem[] DesktopLayout() => _layout.Select(item => new OverlayLayoutItem(item.Key, item.Key,
        item.X, item.Y, item.Width, item.Height, Brushes.Transparent, item.HorizontalAnchor, item.VerticalAnchor,
        item.IsLocked, item.TextOpacity, item.BackgroundOpacity, item.DecorationOpacity)).ToArray();
    private static bool Range(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    private static InformationOverlayLayoutItem Copy(InformationOverlayLayoutItem item) => new(item.Key, item.X,
        item.Y, item.Width, item.Height, item.HorizontalAnchor, item.VerticalAnchor, item.IsLocked, item.TextOpacity,
        item.BackgroundOpacity, item.DecorationOpacity);
}
