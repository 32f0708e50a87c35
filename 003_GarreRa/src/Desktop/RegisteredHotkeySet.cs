/*
 * Keeps global hotkey registrations in step with a wanted list of binding-to-command routes,
 * through caller-supplied register and unregister delegates. Sync unregisters stale bindings,
 * registers new ones under fresh IDs and records refusals in a failed set that RetryFailed can try
 * again. TryResolve maps a registration ID back to its command, and AcceptPress drops a repeated
 * press of one command within a short window.
 */
namespace GarreRa.Desktop;

internal sealed class RegisteredHotkeySet
{
    private readonly Func<int, GameCompatibleHotkeyBinding, bool> _register;
    private readonly Action<int> _unregister;
    private const int FirstId = 23360;
    private const int LastId = 49151;
    private const long PressWindowMilliseconds = 180;
    /// <summary>
    /// Live registrations by binding, each holding the ID given to the register delegate and the
    /// command it routes to.
    /// </summary>
    private readonly Dictionary<GameCompatibleHotkeyBinding, (int Id, int Command)> _held = [];
    private readonly Dictionary<int, uint> _lastPress = [];
    /// <summary>
    /// Replaced on each Sync, so it holds only failures from the latest Sync that RetryFailed has
    /// not yet cleared.
    /// </summary>
    private Dictionary<GameCompatibleHotkeyBinding, int> _failed = [];
    private int _nextId = FirstId;

    public RegisteredHotkeySet(Func<int, GameCompatibleHotkeyBinding, bool> register, Action<int> unregister)
    {
        _register = register; _unregister = unregister;
    }

    internal IReadOnlyCollection<GameCompatibleHotkeyBinding> Failed => _failed.Keys;
    internal string? FailedText => _failed.Count == 0 ? null : string.Join(", ", _failed.Keys.Select(Describe).Order(StringComparer.Ordinal));

    internal void Sync(IReadOnlyList<GameCompatibleHotkeyRoute> wanted)
    {
        var next = new Dictionary<GameCompatibleHotkeyBinding, int>();
        // TryAdd keeps the first route when the wanted list repeats a binding, and later commands
        // for that binding are ignored.
        foreach (var route in wanted) next.TryAdd(route.Binding, route.CommandId);
        foreach (var (binding, held) in _held.ToArray())
        {
            // A binding whose command changed is unregistered here and re-registered under a new
            // ID in the loop below.
            if (!next.TryGetValue(binding, out var command) || command != held.Command)
            {
                _unregister(held.Id);
                _held.Remove(binding);
            }
        }
        _failed = [];
        foreach (var (binding, command) in next)
        {
            if (!_held.ContainsKey(binding) && !TryRegister(binding, command)) _failed[binding] = command;
        }
        // Press history is dropped for commands no longer routed.
        foreach (var command in _lastPress.Keys.Where(command => !next.ContainsValue(command)).ToArray()) _lastPress.Remove(command);
    }

    internal bool RetryFailed()
    {
        var changed = false;
        foreach (var (binding, command) in _failed.ToArray())
        {
            if (TryRegister(binding, command)) { _failed.Remove(binding); changed = true; }
        }
        return changed;
    }

    internal bool Holds(int command) => _held.Values.Any(held => held.Command == command);

    internal bool TryResolve(int id, out int command)
    {
        foreach (var held in _held.Values)
        {
            if (held.Id == id) { command = held.Command; return true; }
        }
        command = 0;
        return false;
    }

    internal bool AcceptPress(int command, uint timestamp)
    {
        // The smaller of the two unsigned differences is the distance even across wraparound or
        // out-of-order stamps. With last 100, a timestamp of 250 gives 150, which is within 180,
        // so the press is rejected, while 300 gives 200 and is accepted.
        if (_lastPress.TryGetValue(command, out var last) && Math.Min(timestamp - last, last - timestamp) <= PressWindowMilliseconds) return false;
        _lastPress[command] = timestamp;
        return true;
    }

    private bool TryRegister(GameCompatibleHotkeyBinding binding, int command)
    {
        var id = _nextId;
        while (_held.Values.Any(held => held.Id == id)) id = id >= LastId ? FirstId : id + 1;
        _nextId = id >= LastId ? FirstId : id + 1;
        if (!_register(id, binding)) return false;
        _held[binding] = (id, command);
        return true;
    }

    internal static string Describe(GameCompatibleHotkeyBinding binding)
    {
        var parts = new List<string>();
        if ((binding.Modifiers & 2u) != 0) parts.Add("Ctrl");
        if ((binding.Modifiers & 1u) != 0) parts.Add("Alt");
        if ((binding.Modifiers & 4u) != 0) parts.Add("Shift");
        if ((binding.Modifiers & 8u) != 0) parts.Add("Win");
        var key = binding.VirtualKey;
        var printable = key is >= 65u and <= 90u or >= 48u and <= 57u;
        // Letters and digits print as their character, 112 to 135 as F1 to F24, and anything else
        // as hex. For example, modifiers 6 with key 112 give "Ctrl+Shift+F1", and key 32 alone
        // gives "0x20".
        parts.Add(printable ? ((char)key).ToString() : key is >= 112u and <= 135u ? "F" + (key - 111u) : "0x" + key.ToString("X2"));
        return string.Join("+", parts);
    }
}
