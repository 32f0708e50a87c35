/*
 * A revisioned record of overlay setup choices: render mode, hotkey, opacity, and auto open, close
 * and notification flags.
 */
namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalOverlaySetupChoices(
    long Revision,
    string RenderMode,
    string HotkeyBinding,
    bool HotkeyEnabled,
    double Opacity,
    bool AutoOpenOnGameStart,
    bool AutoOpenOnGameForeground,
    bool AutoCloseOnGameBackground,
    bool ShowEventNotifications);
