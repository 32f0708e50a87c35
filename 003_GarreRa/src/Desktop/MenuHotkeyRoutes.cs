using GarreRa.HostRuntime.Overlay;

namespace GarreRa.Desktop;

/// <summary>
/// The menu hotkey's routing, apart from Win32: the host's registration becomes one menu route in
/// <see cref="SafeHotkeyRoutes"/>, held through <see cref="RegisteredHotkeySet"/>, and a press of
/// its id (once per press window) calls <c>pressed</c> with the registration it was made for.
/// </summary>
internal sealed class MenuHotkeyRoutes
{
    internal const int MenuCommand = 1;
    private readonly RegisteredHotkeySet _set;
    private readonly SafeHotkeyRoutes _routes = new();
    private readonly Func<MenuHotkeyRegistration, bool> _pressed;
    private MenuHotkeyRegistration? _registration;

    internal MenuHotkeyRoutes(Func<int, GameCompatibleHotkeyBinding, bool> register, Action<int> unregister,
        Func<MenuHotkeyRegistration, bool> pressed)
    {
        _set = new(register, unregister);
        _pressed = pressed;
    }

    /// <summary>The registration last configured while its chord is held.</summary>
    internal MenuHotkeyRegistration? Registered => _registration is { } registration && _set.Holds(MenuCommand) ? registration : null;

    /// <summary>
    /// Holds the registration's chord, or lets it go; answers "registered", "failed" (the system
    /// refused it, as when another program holds it), "disabled" or "invalid".
    /// </summary>
    internal string Configure(MenuHotkeyRegistration registration)
    {
        _registration = registration;
        var plan = OverlayHotkeyBindingPolicy.Build(null, false, registration.Binding, registration.Enabled);
        if (plan is { MenuState: OverlayHotkeyBindingState.Ready, MenuHotkey: { } chord })
            _routes.Menu[MenuCommand] = new(MenuCommand, chord.ToGameCompatibleBinding());
        else _routes.Menu.Remove(MenuCommand);
        _set.Sync(_routes.Build([]));
        return plan.MenuState switch
        {
            OverlayHotkeyBindingState.Ready => _set.Holds(MenuCommand) ? "registered" : "failed",
            OverlayHotkeyBindingState.Disabled => "disabled",
            _ => "invalid",
        };
    }

    /// <summary>Tries again to hold chords the system refused before.</summary>
    internal bool Retry() => _set.RetryFailed();

    /// <summary>A hotkey message for <paramref name="id"/> at <paramref name="time"/> (ms ticks).</summary>
    internal void Hotkey(int id, uint time)
    {
        if (!_set.TryResolve(id, out var command) || !_set.AcceptPress(command, time)) return;
        _routes.Trigger(command, static (_, _) => { }, _ => { if (_registration is { } registration) _pressed(registration); });
    }
}
