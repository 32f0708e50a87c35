/*
 * Keeps a capped set of client sizes, read lazily once from a file under the root and rewritten in
 * full whenever a new size is added. Contains and Add both reject out-of-range sizes, then take
 * the lock and call Load before touching the set, so the file is read at most once per instance.
 * Path resolution returns no path when the root, any of its ancestors or the file itself is a
 * reparse point, and listed I/O failures are swallowed, leaving the set as far as it got. Saves
 * write a temporary file and move it over the record.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Client resolutions this install has seen the vitals tile readable at,
/// remembered across restarts in one small document under a writable
/// root, one "WIDTHxHEIGHT" line each.
/// </summary>
/// <remarks>
/// Malformed documents, unreadable paths and reparse redirections read
/// as empty, exactly like a first run; the path never follows a reparse
/// point out of the root.
/// </remarks>
internal sealed class SelfHealthReadableSizes
{
    internal const string FileName = "self-health-readable-sizes.txt";

    internal const int MaximumSizes = 32;

    internal const int SmallestSide = 32;

    internal const int LargestSide = 20_000;

    internal const int MaximumFileBytes = 4096;

    /// <summary>
    /// Accepts two to five digits per side with no leading zero, e.g. "1920x1080"; "9x9" never
    /// matches, and Valid still drops values such as 99999 that exceed LargestSide.
    /// </summary>
    private static readonly Regex Line = new(@"^([1-9][0-9]{1,4})x([1-9][0-9]{1,4})$", RegexOptions.CultureInvariant);
    private readonly string? _root;

    private readonly object _gate = new();

    private readonly HashSet<(int Width, int Height)> _sizes = [];

    /// <summary>
    /// Set before the read starts, so a failed read is not retried and the set keeps whatever was
    /// parsed before the failure.
    /// </summary>
    private bool _loaded;

    public SelfHealthReadableSizes(string? root)
        => _root = root;

    internal static bool Valid((int Width, int Height) size)
        => size.Width is >= SmallestSide and <= LargestSide
            && size.Height is >= SmallestSide and <= LargestSide;

    public bool Contains((int Width, int Height) size)
    {
        if (!Valid(size))
        {
            return false;
        }

        lock (_gate)
        {
            Load();
            return _sizes.Contains(size);
        }
    }

    public void Add((int Width, int Height) size)
    {
        if (!Valid(size))
        {
            return;
        }

        lock (_gate)
        {
            Load();
            // At MaximumSizes entries a new size is dropped silently, and a duplicate returns
            // before Save, so the file is written only when the set actually grew.
            if (_sizes.Count >= MaximumSizes || !_sizes.Add(size))
            {
                return;
            }

            Save();
        }
    }

    private string? PathOrNull()
    {
        if (_root is null)
        {
            return null;
        }

        try
        {
            string root = Path.GetFullPath(_root);
            // Walks from the full root up to the filesystem root; a directory that does not exist
            // yet is passed over because Exists is false.
            for (DirectoryInfo? current = new(root); current is not null; current = current.Parent)
            {
                if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return null;
                }
            }

            string path = Path.Combine(root, FileName);
            return File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) ? null : path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private void Load()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        string? path = PathOrNull();
        if (path is null)
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            // One byte beyond the limit is what exposes an oversized file: a 5000-byte file fills
            // all 4097 bytes, length exceeds 4096, and nothing is loaded.
            byte[] buffer = new byte[MaximumFileBytes + 1];
            int length = 0;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Read may return fewer bytes than asked, so the loop continues until the buffer
                // is full or Read returns 0 at end of stream.
                while (length < buffer.Length && stream.Read(buffer, length, buffer.Length - length) is > 0 and { } read)
                {
                    length += read;
                }
            }

            if (length > MaximumFileBytes)
            {
                return;
            }

            foreach (string raw in Encoding.ASCII.GetString(buffer, 0, length).Split('\n'))
            {
                if (_sizes.Count >= MaximumSizes)
                {
                    break;
                }

                // Dropping a trailing carriage return lets CRLF files parse; the empty piece after
                // the final newline simply fails the match.
                Match match = Line.Match(raw.EndsWith('\r') ? raw[..^1] : raw);
                if (match.Success
                    && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int width)
                    && int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int height)
                    && Valid((width, height)))
                {
                    _ = _sizes.Add((width, height));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    private void Save()
    {
        string? path = PathOrNull();
        if (path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole set is written, one newline-terminated line per size, in the set's
            // enumeration order.
            string content = string.Concat(_sizes.Select(size => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{size.Width}x{size.Height}\n")));
            // A fresh random name per save keeps writers apart, and CreateNew fails rather than
            // reuse an existing file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Encoding.ASCII.GetBytes(content));
                }

                // Written aside and moved over, so a crash mid-write never
                // truncates the record.
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temporary name no longer exists; this only
                    // removes a leftover from a failed write or move.
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }
}
