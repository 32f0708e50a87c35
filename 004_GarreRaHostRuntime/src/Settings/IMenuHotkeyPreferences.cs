/*
 * Contract that reads the menu hotkey and saves options against an expected revision.
 */
namespace GarreRa.HostRuntime.Settings;

public interface IMenuHotkeyPreferences
{
    MenuHotkeyPreferences ReadHotkey();
    MenuHotkeyPreferences SaveHotkey(long expectedRevision, MenuHotkeyOptions options);
}
