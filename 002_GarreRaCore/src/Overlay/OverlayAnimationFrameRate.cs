namespace GarreRa.Core.Overlay;

/// <summary>
/// Each value equals its frames per second. Off is zero, so it is the default.
/// </summary>
public enum OverlayAnimationFrameRate
{
    Off = 0,
    Fps30 = 30,
    Fps60 = 60,
    Fps120 = 120,
    /// <summary>
    /// Aliases that follow the same rule: Disabled and Paused run at 0 frames per second like Off,
    /// Hz60 equals Fps60 and High equals Fps120.
    /// </summary>
    Disabled = 0,
    Paused = 0,
    Hz60 = 60,
    High = 120
}
