namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// Knows where the game writes its logs: each channel folder of an installation (LIVE, PTU,
/// TECH-PREVIEW, …) holds its current Game.log, with older ones in logbackups.
/// </summary>
internal sealed class GameLogLocator
{
    private const string LogName = "Game.log";

    // The launcher's usual installation folders under a drive root.
    private static readonly string[] InstallFolders =
    [
        Path.Combine("Program Files", "Roberts Space Industries", "StarCitizen"),
        Path.Combine("Roberts Space Industries", "StarCitizen"),
    ];

    /// <summary>
    /// A channel is named by 2 to 32 ASCII letters, digits and dashes, starting with a letter.
    /// </summary>
    internal static bool ValidChannel(string? channel) =>
        channel is { Length: >= 2 and <= 32 } && char.IsAsciiLetter(channel[0])
        && channel.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>
    /// The channel of a log is the name of the folder holding it, so X:\Game\LIVE\Game.log gives
    /// LIVE. Another file name or a folder that is no channel gives null.
    /// </summary>
    internal static string? ChannelOf(string path)
    {
        if (!Path.GetFileName(path).Equals(LogName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var channel = Path.GetFileName(Path.GetDirectoryName(path));
        return ValidChannel(channel) ? channel : null;
    }

    /// <summary>
    /// The existing Game.log of every channel folder in the usual installation folders of each ready
    /// fixed drive, found one at a time so that a caller can stop between them.
    /// </summary>
    internal IEnumerable<string> Logs()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
            {
                continue;
            }

            foreach (var folder in InstallFolders)
            {
                string[] channels;
                try
                {
                    channels = Directory.GetDirectories(Path.Combine(drive.RootDirectory.FullName, folder));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (var channel in channels.Order(StringComparer.OrdinalIgnoreCase))
                {
                    var log = Path.Combine(channel, LogName);
                    if (ValidChannel(Path.GetFileName(channel)) && File.Exists(log))
                    {
                        yield return log;
                    }
                }
            }
        }
    }
}
