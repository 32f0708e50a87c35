/*
 * Holds menu routes keyed by command and host routes in slots 100 and 101 beside a caller-supplied
 * primary route list. ConfigureHost sets or clears a host slot, giving it a fresh command ID from
 * a counter shared by all instances and rejecting any clashing binding. Build merges everything
 * into one array, and Trigger sends host commands to a callback off the calling thread while menu
 * commands go straight to the menu callback.
 */
namespace GarreRa.Desktop;

internal sealed class SafeHotkeyRoutes
{
    internal Action<string> Diagnostic { get; init; } = DesktopRuntimeDiagnostics.WriteDiagnosticLog;
    internal SortedDictionary<int, GameCompatibleHotkeyRoute> Menu { get; } = [];
    internal SortedDictionary<int, HostRoute> Host { get; } = [];
    /// <summary>
    /// Host routes by current command ID, so Trigger can find them. A replaced or removed slot's
    /// old ID is dropped here and becomes stale.
    /// </summary>
    private readonly Dictionary<int, HostRoute> _hostCommands = [];
    /// <summary>
    /// Starts at 999, so the first host command ID is 1000, matching Trigger's stale-command
    /// threshold.
    /// </summary>
    private static int _lastHostCommand = 999;

    internal static int AllocateHostCommand(ref int lastCommand)
    {
        int observed, next;
        // If another thread moves the counter between the read and the exchange, the exchange
        // fails and the loop retries, and int.MaxValue is refused instead of wrapping.
        do
        {
            observed = Volatile.Read(ref lastCommand);
            if (observed == int.MaxValue) throw new InvalidOperationException("Host hotkey command IDs exhausted.");
            next = observed + 1;
        } while (Interlocked.CompareExchange(ref lastCommand, next, observed) != observed);
        return next;
    }

    internal void ConfigureHost(int slot, string? binding, long lease, IEnumerable<GameCompatibleHotkeyRoute> primary)
    {
        if (slot is not (100 or 101)) throw new ArgumentOutOfRangeException(nameof(slot));
        if (binding is null)
        {
            if (Host.Remove(slot, out var removed))
            {
                _hostCommands.Remove(removed.CommandId);
            }
            return;
        }
        var plan = OverlayHotkeyBindingPolicy.Build(null, false, binding, true);
        if (plan is not { MenuState: OverlayHotkeyBindingState.Ready, MenuHotkey: OverlayHotkeyChord chord })
            throw new ArgumentException("Invalid Host hotkey.", nameof(binding));
        var parsed = chord.ToGameCompatibleBinding();
        // The slot being replaced is left out, so re-binding a slot to its current chord succeeds.
        if (primary.Concat(Menu.Values).Concat(Host.Values.Where(r => r.Slot != slot).Select(r => new GameCompatibleHotkeyRoute(r.CommandId, r.Binding))).Any(r => r.Binding == parsed))
            throw new InvalidOperationException("Host hotkey conflict.");
        // Each successful call allocates a new ID, even for an unchanged chord.
        var candidate = new HostRoute(slot, AllocateHostCommand(ref _lastHostCommand), parsed, lease);
        if (Host.TryGetValue(slot, out var old)) _hostCommands.Remove(old.CommandId);
        Host[slot] = candidate; _hostCommands.Add(candidate.CommandId, candidate);
    }

    internal GameCompatibleHotkeyRoute[] Build(IEnumerable<GameCompatibleHotkeyRoute> primary)
    {
        var routes = primary.Concat(Menu.Values).ToList();
        foreach (var route in Host.Values)
        {
            // Host is sorted by slot, so when the two host slots clash, slot 100 is kept and slot
            // 101 is logged and left out.
            if (routes.Any(r => r.Binding == route.Binding)) Diagnostic("host-hotkey-conflict");
            else routes.Add(new GameCompatibleHotkeyRoute(route.CommandId, route.Binding));
        }
        return routes.ToArray();
    }

    internal void Trigger(int command, Action<int, long> host, Action<int> menu, Action<Action>? enqueue = null)
    {
        if (_hostCommands.TryGetValue(command, out var route))
        {
            var lease = route.Lease;
            if (enqueue is null) ThreadPool.QueueUserWorkItem(_ => HostCallback());
            else enqueue(HostCallback);
            void HostCallback()
            {
                // Exceptions are logged, because an unhandled one on the thread pool would end the
                // process.
                try { host(route.Slot, lease); }
                catch { Diagnostic("host-hotkey-callback-failed"); }
            }
        }
        else if (Menu.ContainsKey(command)) menu(command);
        else if (command >= 1000) Diagnostic($"host-hotkey-stale-command command={command}");
    }

    internal sealed record HostRoute(int Slot, int CommandId, GameCompatibleHotkeyBinding Binding, long Lease);
}
