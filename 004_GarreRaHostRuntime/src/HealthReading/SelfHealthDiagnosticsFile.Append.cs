namespace GarreRa.HostRuntime.HealthReading;

internal static partial class SelfHealthDiagnosticsFile
{
    /// <summary>
    /// Appends <paramref name="line"/> with its UTC time to the log under <paramref name="root"/>;
    /// a log that reached <see cref="MaximumBytes"/> is started again. A failure to write is
    /// dropped: diagnostics never stop the reader.
    /// </summary>
    private static void Append(string root, string line)
    {
        lock (Gate)
        {
            try
            {
                var path = Path.Combine(Path.GetFullPath(root), FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (new FileInfo(path) is { Exists: true, Length: >= MaximumBytes }) File.Delete(path);
                File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("O") + " " + line.ReplaceLineEndings(" ") + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
