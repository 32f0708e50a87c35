namespace GarreRa.Core.Overlay;

/// <summary>
/// Each value equals its frames per second. Off is zero, so it is the default.
/// </summary>
public enum OverlayAnimationFrameRate
{
    Off = 0,
    Fps30 = 30,
    Fps60 = 60,
    Fps120 = 120
}
