namespace GarreRa.Desktop;

/// <summary>State of an overlay hotkey binding.</summary>
internal enum OverlayHotkeyBindingState
{
    /// <summary>
    /// Disabled is zero, so a default binding state is off.
    /// </summary>
    Disabled = 0,
    Ready = 1,
    Invalid = 2,
    ModifierRequired = 3,
    Reserved = 4,
    ConflictWithInformation = 5,
}
