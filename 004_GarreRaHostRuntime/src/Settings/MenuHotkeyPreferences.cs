namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// The saved menu hotkey; Revision counts saves, and a save names the revision it expects.
/// </summary>
public sealed record MenuHotkeyPreferences(long Revision, string Binding, bool Enabled);

/// <summary>
/// The menu hotkey a save asks for.
/// </summary>
public sealed record MenuHotkeyOptions(string Binding, bool Enabled);
