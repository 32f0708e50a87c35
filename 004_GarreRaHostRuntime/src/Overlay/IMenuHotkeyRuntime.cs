/*
 * Contract that configures a menu hotkey registration and returns a string, then reports menu
 * window updates for that registration with a request number, phase and window value.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IMenuHotkeyRuntime
{
    ValueTask<string> ConfigureMenuHotkeyAsync(
        MenuHotkeyRegistration registration,
        CancellationToken cancellationToken = default);

    ValueTask UpdateMenuWindowAsync(
        MenuHotkeyRegistration registration,
        long request,
        string phase,
        long window,
        CancellationToken cancellationToken = default);
}
