namespace GarreRa.HostRuntime.Onboarding;

/// <summary>What of a local first-use source may be shown to the renderer.</summary>
internal static class LocalFirstUseRelease
{
    /// <summary>
    /// A log path as shown to the renderer: its drive root, channel folder and file name, as in
    /// C:\…\LIVE\Game.log. The folders in between, which can name the Windows user, are left out.
    /// </summary>
    internal static string? DisplayPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var channel = Path.GetFileName(Path.GetDirectoryName(path));
        return string.IsNullOrEmpty(channel) ? path
            : Path.Combine(Path.GetPathRoot(path) ?? "", "…", channel, Path.GetFileName(path));
    }
}
