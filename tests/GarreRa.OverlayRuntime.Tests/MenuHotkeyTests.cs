/*
 * Checks that menu hotkey text such as "Ctrl+Alt+M" becomes a modifier-and-key binding held under
 * a numeric id. It also checks that presses on that id reach the host while presses on other ids
 * are dropped. Rebinding, disabling, unusable text and a refused registration are each reported
 * through Configure's result string. A fake desktop stands in for the system calls, so each test
 * reads the held bindings and the delivered presses directly.
 */
using GarreRa.Desktop;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>How the menu hotkey is bound to a system hotkey and how its presses reach the host.</summary>
public sealed class MenuHotkeyTests
{
    private sealed class Desktop
    {
        internal readonly Dictionary<int, GameCompatibleHotkeyBinding> Held = [];
        internal readonly List<MenuHotkeyRegistration> Presses = [];
        internal bool Refuse;
        internal MenuHotkeyRoutes Routes { get; }

        /// <summary>
        /// Registration fails while Refuse is set or when the id is already held, because TryAdd
        /// rejects a duplicate key. Unregistering removes the id. Delivery records the press and
        /// reports success.
        /// </summary>
        internal Desktop() => Routes = new((id, binding) => !Refuse && Held.TryAdd(id, binding), id => Held.Remove(id),
            registration => { Presses.Add(registration); return true; });
    }

    [Fact]
    public void A_bound_chord_is_held_and_each_press_reaches_the_host_once_per_press_window()
    {
        var desktop = new Desktop();
        var registration = new MenuHotkeyRegistration(3, "Ctrl+Alt+M", true);
        Assert.Equal("registered", desktop.Routes.Configure(registration));
        var (id, binding) = Assert.Single(desktop.Held);
        Assert.Equal(new GameCompatibleHotkeyBinding(GameCompatibleHotkeyModifiers.Control | GameCompatibleHotkeyModifiers.Alt, 'M'), binding);

        // The press at 10 180 comes 180 ms after the first and is dropped. The press on id + 1
        // matches no held binding. The press at 10 181 comes 181 ms after the first and is
        // delivered, so two presses arrive.
        desktop.Routes.Hotkey(id, 10_000);
        desktop.Routes.Hotkey(id, 10_180);
        desktop.Routes.Hotkey(id + 1, 20_000);
        desktop.Routes.Hotkey(id, 10_181);
        Assert.Equal([registration, registration], desktop.Presses);
    }

    [Fact]
    public void Rebinding_lets_the_old_chord_go_so_its_presses_no_longer_count()
    {
        var desktop = new Desktop();
        desktop.Routes.Configure(new(1, "Ctrl+Alt+M", true));
        var old = desktop.Held.Keys.Single();
        var rebound = new MenuHotkeyRegistration(1, "Ctrl+F5", true);
        Assert.Equal("registered", desktop.Routes.Configure(rebound));

        var (id, binding) = Assert.Single(desktop.Held);
        // The rebound chord is held under a new id and the old id is released, so a press on the
        // old id reaches nothing.
        Assert.NotEqual(old, id);
        // Ctrl+F5 is held with Control alone and the key code 0x74.
        Assert.Equal(new GameCompatibleHotkeyBinding(GameCompatibleHotkeyModifiers.Control, 0x74), binding);
        desktop.Routes.Hotkey(old, 1_000);
        desktop.Routes.Hotkey(id, 1_000);
        Assert.Equal([rebound], desktop.Presses);
    }

    [Fact]
    public void Unusable_switched_off_and_refused_chords_are_reported_and_a_refused_one_is_held_once_it_comes_free()
    {
        var desktop = new Desktop();
        // A Shift-only chord, Alt+F4 and an unknown key name are all reported as invalid, and none
        // of them is held.
        Assert.Equal("invalid", desktop.Routes.Configure(new(1, "Shift+M", true)));
        Assert.Equal("invalid", desktop.Routes.Configure(new(1, "Alt+F4", true)));
        Assert.Equal("invalid", desktop.Routes.Configure(new(1, "Ctrl+Nope", true)));
        Assert.Empty(desktop.Held);

        Assert.Equal("registered", desktop.Routes.Configure(new(1, "Ctrl+Alt+M", true)));
        // Switching the hotkey off releases the held chord and clears Registered.
        Assert.Equal("disabled", desktop.Routes.Configure(new(1, "Ctrl+Alt+M", false)));
        Assert.Empty(desktop.Held);
        Assert.Null(desktop.Routes.Registered);

        desktop.Refuse = true;
        var wanted = new MenuHotkeyRegistration(2, "Ctrl+Alt+M", true);
        // The refused registration is still remembered, so Retry registers it once Refuse is
        // cleared.
        Assert.Equal("failed", desktop.Routes.Configure(wanted));
        Assert.Null(desktop.Routes.Registered);
        desktop.Refuse = false;
        Assert.True(desktop.Routes.Retry());
        Assert.Same(wanted, desktop.Routes.Registered);
        desktop.Routes.Hotkey(desktop.Held.Keys.Single(), 5_000);
        Assert.Equal([wanted], desktop.Presses);
    }
}
