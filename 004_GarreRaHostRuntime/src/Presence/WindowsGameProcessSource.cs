using System.Diagnostics;

namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// Lists the running processes and opens the game's through System.Diagnostics.Process, so it also
/// works off Windows, where a process name is already the executable file name.
/// </summary>
internal sealed class WindowsGameProcessSource : IGameProcessSource
{
    public IGameProcessSnapshot Capture() => new Snapshot(Process.GetProcesses());

    public IGameProcessHandle Open(GameProcessEntry entry)
    {
        var process = Process.GetProcessById(entry.Pid);
        try
        {
            // A pid taken by another executable since the snapshot is refused rather than read.
            if (!Name(process).Equals(entry.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The process is not the one the snapshot listed.");
            }

            return new Handle(process);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    // Windows gives the name without ".exe", so it is put back to match the executable file name
    // (for example "StarCitizen.exe").
    private static string Name(Process process) =>
        OperatingSystem.IsWindows() ? process.ProcessName + ".exe" : process.ProcessName;

    private sealed class Snapshot(Process[] processes) : IGameProcessSnapshot
    {
        public IEnumerable<GameProcessEntry> Entries
        {
            get
            {
                foreach (var process in processes)
                {
                    string name;
                    try
                    {
                        name = Name(process);
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited after the listing and has no name any more.
                        continue;
                    }

                    yield return new GameProcessEntry(process.Id, name);
                }
            }
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private sealed class Handle(Process process) : IGameProcessHandle
    {
        // The executable is the main module's full path, for example
        // X:\Game\LIVE\Bin64\StarCitizen.exe; a process whose path cannot be read has none.
        public GameProcessEvidence Read() => new(
            process.Id,
            process.MainModule?.FileName,
            new DateTimeOffset(process.StartTime.ToUniversalTime()));

        public bool? Exited() => process.HasExited;

        public void Dispose() => process.Dispose();
    }
}
