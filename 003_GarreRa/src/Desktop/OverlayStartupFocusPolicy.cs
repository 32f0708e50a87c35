/*
 * Works out how long overlay startup waits before handing focus back, and whether to retry at the
 * closed shutter, from display settings and the motion flag. Turning off motion or the startup
 * transition puts both members on their plain path.
 */
using GarreRa.Core.Overlay;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SkiaSharp;
using Vortice.Mathematics;
using MouseButton = System.Windows.Input.MouseButton;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.DirectComposition;

namespace GarreRa.Desktop;

internal static class OverlayStartupFocusPolicy
{
    /// <summary>
    /// Used when motion is off, the transition is disabled, or the style matches no listed case.
    /// For CompositionBreak, a remaining time of 340.5 is returned as is without rounding, while a
    /// NaN or negative value falls back to the skin's rounded-up handoff time.
    /// </summary>
    internal const double WithoutTransitionDelayMs = 120;

    // Keep the input gate closed until the selected transition's visible signal
    // is complete. Lens relies on the native OBN window's layered showing animation and
    // must not wait for the Composition Break's longer theatrical boundary.
    internal static double DelayMs(
        OverlayDisplaySettings settings,
        bool motionEnabled,
        double? activeAppearanceRemainingMs = null) =>
        !motionEnabled || !settings.EnableStartupTransition
            ? WithoutTransitionDelayMs
            : settings.StartupTransitionStyle == OverlayStartupTransitionStyle.Lens
                ? Math.Ceiling(OverlayCompositionStartupTransitionWindow.PreferredGameFocusDelayMs)
                : settings.StartupTransitionStyle == OverlayStartupTransitionStyle.SlowZoom
                    ? Math.Ceiling(920d)
                    : settings.StartupTransitionStyle == OverlayStartupTransitionStyle.CompositionBreak
                        ? activeAppearanceRemainingMs is { } remaining && double.IsFinite(remaining) && remaining >= 0
                            ? remaining
                            : Math.Ceiling(OverlaySkinCatalog.Get(settings.Skin).StartupFocusHandoffMs)
                        : WithoutTransitionDelayMs;

    /// <summary>
    /// True only under the same conditions where DelayMs returns the fixed 920 ms SlowZoom delay.
    /// </summary>
    internal static bool RetryAtClosedShutter(
        OverlayDisplaySettings settings,
        bool motionEnabled) =>
        motionEnabled
        && settings.EnableStartupTransition
        && settings.StartupTransitionStyle == OverlayStartupTransitionStyle.SlowZoom;
}
