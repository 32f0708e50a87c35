/*
 * Holds the default accept and decline hotkeys as constant strings.
 */
namespace GarreRa.HostRuntime.Overlay;

public static class TemporaryHotkeyDefaults
{
    public const string Accept = "Ctrl+Alt+Y";
    public const string Decline = "Ctrl+Alt+N";
}
