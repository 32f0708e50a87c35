namespace GarreRa.Desktop;

/// <summary>
/// Running totals of the visor's render events, diffed by the self-ring watch and summed
/// into its once-a-minute summary. <see cref="Refresh"/> carries the refresh-path counters.
/// </summary>
internal readonly record struct OverlayVisorRenderCounts(
    int Flashes = 0,
    int IntroFrames = 0,
    int LiveClears = 0,
    int TopmostChecks = 0,
    int TopmostRaised = 0,
    bool RingMissing = false,
    OverlayVisorRefreshTotals Refresh = default);

/// <summary>The refresh-path counters, diffed per summary minute.</summary>
internal readonly record struct OverlayVisorRefreshTotals(
    int Timer = 0,
    int Push = 0,
    int Modules = 0,
    int Menu = 0,
    int Forced = 0,
    int Sync = 0);

/// <summary>Process-wide totals of those counters; callers snapshot and diff them.</summary>
internal static class OverlayVisorRefreshCounts
{
    /// <summary>
    /// Counts only grow; readers diff two snapshots rather than resetting these.
    /// </summary>
    private static int _timer;
    private static int _push;
    private static int _modules;
    private static int _menu;
    private static int _forced;
    private static int _sync;

    /// <summary>
    /// Interlocked so increments from several threads are not lost.
    /// </summary>
    public static void Timer() => System.Threading.Interlocked.Increment(ref _timer);
    public static void Push() => System.Threading.Interlocked.Increment(ref _push);
    public static void Modules() => System.Threading.Interlocked.Increment(ref _modules);
    public static void Menu() => System.Threading.Interlocked.Increment(ref _menu);
    public static void Forced() => System.Threading.Interlocked.Increment(ref _forced);
    public static void Sync() => System.Threading.Interlocked.Increment(ref _sync);

    /// <summary>
    /// Each field is read on its own, so a snapshot taken during increments can mix moments.
    /// </summary>
    public static OverlayVisorRefreshTotals Read() => new(
        System.Threading.Volatile.Read(ref _timer),
        System.Threading.Volatile.Read(ref _push),
        System.Threading.Volatile.Read(ref _modules),
        System.Threading.Volatile.Read(ref _menu),
        System.Threading.Volatile.Read(ref _forced),
        System.Threading.Volatile.Read(ref _sync));
}
