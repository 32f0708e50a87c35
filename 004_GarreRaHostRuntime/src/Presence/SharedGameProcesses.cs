/*
 * Answers game presence queries from one shared snapshot cache, and each public call runs its own
 * observation, so two calls may see different process sets.
 */
namespace GarreRa.HostRuntime.Presence;

public static class SharedGameProcesses
{
    private static readonly GameProcessSnapshotCache Cache = new(new WindowsGameProcessSource());

    public static GameProcessSession Session() => GameProcessSnapshotCache.Resolve(Cache.Observe());

    public static bool IsRunning() => IsRunning(Cache.Observe());

    public static Overlay.GameStartupSession Startup() => Startup(Cache.Observe());

    internal static bool IsRunning(IEnumerable<GameProcessEvidence> evidence)
    {
        // A failed snapshot reports only a Pid 0 entry, which counts as not running here.
        return evidence.Any(item => item.Pid > 0);
    }

    internal static Overlay.GameStartupSession Startup(IReadOnlyCollection<GameProcessEvidence> evidence)
    {
        // That Pid 0 entry from a failed snapshot makes startup unknown.
        if (evidence.Any(item => item.Pid <= 0))
        {
            return new Overlay.GameStartupSession("unknown", 0, null);
        }

        // Evidence repeating one Pid counts as a single running process.
        var running = evidence.DistinctBy(item => item.Pid).ToArray();
        return running.Length switch
        {
            0 => new Overlay.GameStartupSession("notRunning", 0, null),
            1 => new Overlay.GameStartupSession("running", running[0].Pid, running[0].StartedAt),
            _ => new Overlay.GameStartupSession("unknown", 0, null),
        };
    }
}
