/*
 * Parses a '+'-joined text such as "Ctrl+Alt+Y" into modifier bits and one virtual-key code.
 * TryParse folds each modifier name into a bit mask, hands any other part to KeyOf, and returns
 * null on the first bad part.
 */
namespace GarreRa.Desktop;

/// <summary>
/// One hotkey chord read from its text form ("Ctrl+Alt+Y"): the modifier bits of
/// <see cref="GameCompatibleHotkeyModifiers"/> and the Win32 virtual-key code of its one key.
/// </summary>
internal sealed record OverlayHotkeyChord(uint Modifiers, uint VirtualKey)
{
    internal GameCompatibleHotkeyBinding ToGameCompatibleBinding() => new(Modifiers, VirtualKey);

    /// <summary>Null when the text is not modifiers and exactly one known key joined by '+'.</summary>
    internal static OverlayHotkeyChord? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        uint modifiers = 0;
        uint? key = null;
        // Trimmed entries let "Ctrl + Y" read like "Ctrl+Y". An empty part, as in "Ctrl++Y",
        // matches no modifier and no key, so it fails.
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            uint modifier = part.ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => GameCompatibleHotkeyModifiers.Control,
                "ALT" => GameCompatibleHotkeyModifiers.Alt,
                "SHIFT" => GameCompatibleHotkeyModifiers.Shift,
                "WIN" or "WINDOWS" => GameCompatibleHotkeyModifiers.Windows,
                _ => 0,
            };
            if (modifier != 0)
            {
                // A modifier named twice, as in "Ctrl+Control+Y", rejects the chord.
                if ((modifiers & modifier) != 0) return null;
                modifiers |= modifier;
                continue;
            }
            // A second key, as in "Ctrl+A+B", or an unknown name rejects the chord.
            if (key is not null || KeyOf(part) is not uint code) return null;
            key = code;
        }
        return key is uint virtualKey ? new OverlayHotkeyChord(modifiers, virtualKey) : null;
    }

    private static uint? KeyOf(string name)
    {
        var upper = name.ToUpperInvariant();
        // Letters and digits are their own codes as uppercase characters, so "a" gives 'A'.
        if (upper.Length == 1 && upper[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') return upper[0];
        // "F5" gives 0x70 + 5 - 1 = 0x74, and F1 to F24 span 0x70 to 0x87.
        if (upper.Length is 2 or 3 && upper[0] == 'F' && int.TryParse(upper.AsSpan(1), out var f) && f is >= 1 and <= 24)
            return (uint)(0x70 + f - 1);
        return upper switch
        {
            "SPACE" => 0x20,
            "TAB" => 0x09,
            "ENTER" => 0x0D,
            "ESC" or "ESCAPE" => 0x1B,
            "INSERT" => 0x2D,
            "DELETE" => 0x2E,
            "HOME" => 0x24,
            "END" => 0x23,
            "PAGEUP" => 0x21,
            "PAGEDOWN" => 0x22,
            "`" => 0xC0,
            _ => null,
        };
    }
}
