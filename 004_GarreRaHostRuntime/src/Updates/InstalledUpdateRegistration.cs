using Microsoft.Win32;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// The installer's (Inno Setup) per-user uninstall registration of the application: the
/// installed version and the install folder. It compares by value, so two reads can be compared.
/// </summary>
internal sealed record InstalledUpdateRegistration(string Version, string InstallLocation)
{
    internal const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6E9A218B-6149-4F61-8C90-B34567DECA02}_is1";

    /// <summary>
    /// Reads DisplayVersion and InstallLocation; a missing key or value, or a location that is not
    /// a full path, throws.
    /// </summary>
    internal static InstalledUpdateRegistration Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = root.OpenSubKey(UninstallKey) ?? throw new InvalidDataException();
        if (key.GetValue("DisplayVersion") is not string { Length: > 0 } version
            || key.GetValue("InstallLocation") is not string { Length: > 0 } location
            || !Path.IsPathFullyQualified(location))
            throw new InvalidDataException();
        return new(version, Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)));
    }

    /// <summary>
    /// Throws unless root is the registered install folder and the client and host executables
    /// both lie inside it.
    /// </summary>
    internal void Require(string client, string host, string root)
    {
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), InstallLocation,
                StringComparison.OrdinalIgnoreCase)
            || !Inside(client) || !Inside(host))
            throw new InvalidDataException();
    }

    private bool Inside(string path)
        => Path.GetFullPath(path).StartsWith(InstallLocation + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
