using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;

/// <summary>
/// One overlay skin as the desktop offers it: whether it can be previewed, whether it draws only
/// its own theme (and which), its startup transition and how long focus stays away from the game
/// while that transition plays.
/// </summary>
internal sealed record OverlaySkinProfile(
    OverlaySkin Id,
    bool IsPreviewAvailable,
    bool LocksTheme,
    OverlayVisualTheme DefaultTheme,
    OverlayStartupTransitionStyle StartupTransition,
    double StartupFocusHandoffMs);

/// <summary>The overlay skins the desktop draws.</summary>
internal static class OverlaySkinCatalog
{
    /// <summary>
    /// Every skin, in the order they are offered. The Night Shadow and Verdict skins draw only their
    /// own theme; Aurora has no preview.
    /// </summary>
    internal static IReadOnlyList<OverlaySkinProfile> Listed { get; } =
    [
        new(OverlaySkin.Default, true, false, OverlayVisualTheme.Default, OverlayStartupTransitionStyle.BridgeTerminal, 900),
        new(OverlaySkin.NightShadow, true, true, OverlayVisualTheme.NightShadow, OverlayStartupTransitionStyle.NightShadowFlowField, 1200),
        new(OverlaySkin.Verdict, true, true, OverlayVisualTheme.Verdict, OverlayStartupTransitionStyle.VerdictProtocol, 1200),
        new(OverlaySkin.GaldaLia, true, false, OverlayVisualTheme.Default, OverlayStartupTransitionStyle.BridgeTerminal, 900),
        new(OverlaySkin.Visor, true, false, OverlayVisualTheme.Default, OverlayStartupTransitionStyle.SlowZoom, 920),
        new(OverlaySkin.Aurora, false, false, OverlayVisualTheme.Default, OverlayStartupTransitionStyle.Lens, 900),
    ];

    /// <summary>The profile of a skin; an unknown skin gets the default skin's.</summary>
    internal static OverlaySkinProfile Get(OverlaySkin skin) => Listed.FirstOrDefault(p => p.Id == skin) ?? Listed[0];

    /// <summary>
    /// The theme a skin that does not lock its theme draws: the themes the locked skins own fall
    /// back to the default theme.
    /// </summary>
    internal static OverlayVisualTheme DrawnTheme(OverlayVisualTheme theme) =>
        Listed.Any(p => p.LocksTheme && p.DefaultTheme == theme) ? OverlayVisualTheme.Default : theme;
}
