namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// A small device settings file under the data root. A missing file reads as null; a reparse point
/// anywhere on the path, a directory in the file's place or a file over 64 KiB is refused with an
/// exception. A write goes to a flushed temporary file that then replaces the target in one step,
/// so a reader sees either the old content or the new one.
/// </summary>
internal static class LocalSettingsFile
{
    internal const int MaximumBytes = 64 * 1024;

    internal static byte[]? Read(string path)
    {
        if (!Safe(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumBytes) throw new InvalidDataException("The settings file is too large.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static void Write(string path, byte[] bytes)
    {
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("The settings file is too large.");
        Safe(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Checked again just before the swap, so a link planted during the write is refused.
            Safe(path);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Walks from the full path up to the volume root; levels that do not exist yet are skipped.
    /// Returns whether the file itself exists.
    /// </summary>
    private static bool Safe(string path)
    {
        var full = Path.GetFullPath(path);
        var exists = false;
        for (string? current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("A settings path is a reparse point.");
            if (current != full) continue;
            if (attributes.HasFlag(FileAttributes.Directory)) throw new IOException("A settings file is a directory.");
            exists = true;
        }
        return exists;
    }
}
