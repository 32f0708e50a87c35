namespace GarreRa.HostRuntime;

/// <summary>
/// The last step of a store write: a flushed temporary file in the target's directory takes the
/// target's place in one rename. A target held open for a moment by another reader (a sharing
/// violation on Windows) is retried until a short deadline; after it the caller's message is
/// thrown as an <see cref="IOException"/>.
/// </summary>
internal static class StoreFileCommit
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Moves temporary over path (or into place when path is absent) while current() holds.
    /// Returns false, leaving path untouched, when current() fails.
    /// </summary>
    internal static bool Replace(string temporary, string path, Func<bool> current, string message)
        => Commit(temporary, path, current, message);

    /// <summary>
    /// As <see cref="Replace"/>, but the target's bytes (at most maximumBytes) are taken first and
    /// must still be the same just before each swap attempt; a changed target returns false.
    /// </summary>
    internal static bool ReplaceIfUnchanged(
        string temporary, string path, Func<bool> current, int maximumBytes, string message)
    {
        var before = Read(path, maximumBytes);
        return Commit(temporary, path,
            () => current() && Same(before, Read(path, maximumBytes)), message);
    }

    private static bool Commit(string temporary, string path, Func<bool> current, string message)
    {
        var deadline = DateTime.UtcNow + Deadline;
        while (true)
        {
            if (!current()) return false;
            try
            {
                File.Move(temporary, path, overwrite: true);
                return true;
            }
            catch (IOException error) when (error is not FileNotFoundException and not DirectoryNotFoundException)
            {
                if (DateTime.UtcNow >= deadline) throw new IOException(message, error);
            }
            Thread.Sleep(25);
        }
    }

    private static byte[]? Read(string path, int maximumBytes)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            if (stream.Length > maximumBytes) throw new InvalidDataException();
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            if (stream.ReadByte() != -1) throw new InvalidDataException();
            return bytes;
        }
    }

    private static bool Same(byte[]? left, byte[]? right)
        => left is null ? right is null : right is not null && left.AsSpan().SequenceEqual(right);
}
