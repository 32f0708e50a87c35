namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// What the desktop's overlay runtime reports after a command: the workspace revision it applied,
/// its window state ("open", "closed", "opening", "suppressed", "failed" or "unavailable"), whether
/// the window is visible, and the skin it draws with, which is a fallback when the requested one
/// could not be used.
/// </summary>
public sealed record InformationOverlayRuntimeSnapshot(
    long AppliedRevision,
    string WindowState,
    bool IsVisible,
    string EffectiveSkin,
    bool UsedFallbackSkin);
