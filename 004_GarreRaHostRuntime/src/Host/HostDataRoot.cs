namespace GarreRa.HostRuntime;

/// <summary>
/// The folder that holds this device's stores. The start sets it from its settings before any
/// store is created.
/// </summary>
public static class HostDataRoot
{
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GarreRa");

    public static string CurrentRoot { get; internal set; } = DefaultRoot;
}
