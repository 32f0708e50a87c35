namespace GarreRa.Desktop;

/// <summary>Windows modifier bits accepted by the game-compatible hotkey gates.</summary>
internal static class GameCompatibleHotkeyModifiers
{
    /// <summary>
    /// These are the Win32 RegisterHotKey modifier bits. SupportedMask equals 0x000F.
    /// </summary>
    internal const uint Alt = 0x0001;
    internal const uint Control = 0x0002;
    internal const uint Shift = 0x0004;
    internal const uint Windows = 0x0008;

    /// All four supported modifier bits.
    internal const uint SupportedMask = Alt | Control | Shift | Windows;
}
