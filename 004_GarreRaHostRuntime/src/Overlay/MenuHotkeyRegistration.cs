namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The menu hotkey handed to the desktop runtime, tied to the generation it was read under.
/// </summary>
public sealed record MenuHotkeyRegistration(long Generation, string Binding, bool Enabled);
