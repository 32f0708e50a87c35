namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Epoch changes with the account scope (null when signed out), so readers can tell progress of
/// one owner from the next; TotalMs is null until the server has confirmed a total.
/// </summary>
public sealed record InstalledAppearanceProgressSnapshot(object? Epoch, long? TotalMs, string State);
