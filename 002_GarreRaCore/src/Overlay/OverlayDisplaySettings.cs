using System.Text.Json.Serialization;

namespace GarreRa.Core.Overlay;

/// <summary>
/// Saved display settings of the information overlay. Every member starts at its type's default;
/// the calm opacities read 0 as unset, see <see cref="OverlayCalmDisplayLevels.Resolve"/>.
/// </summary>
public sealed record OverlayDisplaySettings
{
    public const double DefaultVisorTilt = 15d;
    public const double DefaultVisorViewingDistance = 1000d;

    public static OverlayDisplaySettings Default { get; } = new();

    public double Opacity { get; init; }
    public OverlaySkin Skin { get; init; }
    public OverlaySkin RequestedSkin { get; init; }

    /// <summary>
    /// The appearance options a preview draws with. The workspace keeps them per preset, so saved
    /// settings carry none.
    /// </summary>
    [JsonIgnore]
    public OverlayAppearanceOptions? AppearanceOptions { get; init; }
    public OverlayVisualTheme Theme { get; init; }
    public bool AutoThemeByShip { get; init; }
    public OverlayAnimationFrameRate AnimationFrameRate { get; init; }
    public OverlayScenePreference ScenePreference { get; init; }

    public bool ShowNotice { get; init; }
    public bool ShowSquads { get; init; }
    public bool ShowMembers { get; init; }
    public bool ShowChat { get; init; }
    public bool ShowCrosshair { get; init; }
    public bool ShowEventNotifications { get; init; }
    public OverlayEventNotificationTypes EventNotificationTypes { get; init; }
    public int EventNotificationMaxVisibleCount { get; init; }
    public OverlayChatDisplayMode ChatDisplayMode { get; init; }

    public bool EnableStartupTransition { get; init; }
    public OverlayStartupTransitionStyle StartupTransitionStyle { get; init; }
    public bool StartupTransitionFollowOverlayTheme { get; init; }

    public bool AutoOpenOverlayOnGameStart { get; init; }
    public bool AutoOpenOverlayOnGameForeground { get; init; }
    public bool AutoCloseOverlayOnGameBackground { get; init; }
    public bool AutoFocusGameWindowOnOpen { get; init; }

    public OverlayCalmDisplay CalmDisplay { get; init; }
    public double CalmIdleOpacity { get; init; }
    public double CalmLitOpacity { get; init; }
    public int CalmWaitSeconds { get; init; }
    public OverlayCalmLightWhen CalmLightWhen { get; init; }

    /// <summary>
    /// Tilt in degrees. NaN, infinity and values outside 0 to under 90 fall back to 15.
    /// </summary>
    public static double NormalizeVisorTilt(double value)
        => double.IsFinite(value) && value is >= 0d and < 90d ? value : DefaultVisorTilt;

    /// <summary>
    /// NaN, infinity, zero and negative distances fall back to 1000.
    /// </summary>
    public static double NormalizeVisorViewingDistance(double value)
        => double.IsFinite(value) && value > 0d ? value : DefaultVisorViewingDistance;
}
