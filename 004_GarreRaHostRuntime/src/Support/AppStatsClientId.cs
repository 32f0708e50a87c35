namespace GarreRa.HostRuntime.Support;

/// <summary>
/// The anonymous id the usage heartbeat names this installation by: a random id kept in
/// <c>app-stats-client-id</c> under the data root, made on first use and again if the file no
/// longer holds one.
/// </summary>
internal static class AppStatsClientId
{
    internal const string FileName = "app-stats-client-id";

    internal static string LoadOrCreate(string dataRoot)
    {
        var path = Path.Combine(Path.GetFullPath(dataRoot), FileName);
        try
        {
            if (Guid.TryParseExact(File.ReadAllText(path).Trim(), "N", out var stored) && stored != Guid.Empty) return stored.ToString("N");
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, id);
        File.Move(temporary, path, overwrite: true);
        return id;
    }
}
