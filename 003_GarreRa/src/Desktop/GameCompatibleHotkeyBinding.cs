namespace GarreRa.Desktop;

/// <summary>
/// One chord as the Win32 RegisterHotKey gate takes it: the <see cref="GameCompatibleHotkeyModifiers"/>
/// bits and the virtual-key code. Equal chords compare equal, so a binding keys its registration.
/// </summary>
internal readonly record struct GameCompatibleHotkeyBinding(uint Modifiers, uint VirtualKey);

/// <summary>A command routed to the chord that triggers it.</summary>
internal readonly record struct GameCompatibleHotkeyRoute(int CommandId, GameCompatibleHotkeyBinding Binding);
