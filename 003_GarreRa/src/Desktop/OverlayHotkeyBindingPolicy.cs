namespace GarreRa.Desktop;

/// <summary>The state and chord of the Information and menu hotkeys, read together so they can be checked against each other.</summary>
internal sealed record OverlayHotkeyBindingPlan(
    OverlayHotkeyBindingState InformationState,
    OverlayHotkeyChord? InformationHotkey,
    OverlayHotkeyBindingState MenuState,
    OverlayHotkeyChord? MenuHotkey);

internal static class OverlayHotkeyBindingPolicy
{
    /// <summary>
    /// Each enabled binding must parse, carry a modifier other than Shift alone, and not be a chord
    /// Windows keeps for itself; the menu chord may not repeat the Information chord.
    /// </summary>
    internal static OverlayHotkeyBindingPlan Build(
        string? informationBinding, bool informationEnabled, string? menuBinding, bool menuEnabled)
    {
        var (informationState, information) = Read(informationBinding, informationEnabled);
        var (menuState, menu) = Read(menuBinding, menuEnabled);
        if (menuState == OverlayHotkeyBindingState.Ready && informationState == OverlayHotkeyBindingState.Ready &&
            menu == information)
        {
            return new(informationState, information, OverlayHotkeyBindingState.ConflictWithInformation, null);
        }
        return new(informationState, information, menuState, menu);
    }

    private static (OverlayHotkeyBindingState, OverlayHotkeyChord?) Read(string? binding, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(binding)) return (OverlayHotkeyBindingState.Disabled, null);
        if (OverlayHotkeyChord.TryParse(binding) is not { } chord) return (OverlayHotkeyBindingState.Invalid, null);
        if ((chord.Modifiers & ~GameCompatibleHotkeyModifiers.Shift) == 0) return (OverlayHotkeyBindingState.ModifierRequired, null);
        if (Reserved(chord)) return (OverlayHotkeyBindingState.Reserved, null);
        return (OverlayHotkeyBindingState.Ready, chord);
    }

    /// <summary>Alt+F4, Alt+Tab, Ctrl+Esc, Ctrl+Alt+Delete and every Windows-key chord belong to the system.</summary>
    private static bool Reserved(OverlayHotkeyChord chord) =>
        (chord.Modifiers & GameCompatibleHotkeyModifiers.Windows) != 0 ||
        chord is { Modifiers: GameCompatibleHotkeyModifiers.Alt, VirtualKey: 0x73 or 0x09 } ||
        chord is { Modifiers: GameCompatibleHotkeyModifiers.Control, VirtualKey: 0x1B } ||
        chord is { Modifiers: GameCompatibleHotkeyModifiers.Control | GameCompatibleHotkeyModifiers.Alt, VirtualKey: 0x2E };
}
