/*
 * Returns an offline restore display only while it still belongs to the scope's owner and while
 * the generation, context, availability and any storage fence still match the current binding. The
 * binding is read once before the checks and compared again after them, so a rebind made during
 * the checks yields null. BindAuthenticated moves the binding forward only for the same owner, one
 * generation ahead.
 */
namespace GarreRa.HostRuntime.Account;

using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

internal sealed class AccountRestoreDisplayScope : IDisposable
{
    private readonly FenlariaRestoreDisplayRead _read;
    private readonly Func<long> _generation;
    private readonly Func<BridgeAccountContext?> _context;
    private readonly Func<bool> _available;
    /// <summary>
    /// Generation and context sit in one record that is replaced whole, so readers never see one
    /// updated without the other.
    /// </summary>
    private volatile Binding _binding;
    private Func<bool>? _storageCurrent;
    public AccountRestoreDisplayScope(FenlariaRestoreDisplayRead read,
        BridgeAccountContext owner,
        long initialGeneration,
        Func<long> generation,
        Func<BridgeAccountContext?> context,
        Func<bool> available)
    {
        _read = read;
        _generation = generation;
        _context = context;
        _available = available;
        _binding = new(initialGeneration, null);
        Owner = owner;
        InitialGeneration = initialGeneration;
    }
    internal BridgeAccountContext Owner { get; }
    internal long InitialGeneration { get; }
    internal bool HasAuthenticatedOwner => Volatile.Read(in _binding).Context is not null;
    internal void BindStorageFence(Func<bool> current)
    {
        // Only the first fence is kept; later calls are ignored.
        Interlocked.CompareExchange(ref _storageCurrent, current, null);
    }
    #region Observation.ReadCurrent
    internal FenlariaOfflineDisplayOwner? ReadCurrent()
    {
        var owner = Volatile.Read(in _binding);
        var display = _read.ReadCurrent();
        // Any mismatch gives null. A fence returning false fails the check, but no fence bound
        // counts as current.
        if (display is null || display.Authority != Owner.Authority || display.Subject != Owner.Subject ||
                !_available() || _generation() != owner.Generation || _context() != owner.Context ||
                Volatile.Read(in _storageCurrent)?.Invoke() is false || !ReferenceEquals(owner, Volatile.Read(in _binding)))
        {
            return null;
        }
        return display;
    }
    #endregion
    internal void BindAuthenticated(BridgeAccountContext actual, long actualGeneration)
    {
        // For example, initial generation 4 accepts only 5. The MaxValue test keeps the +1 from
        // overflowing.
        if(actual == Owner && InitialGeneration < long.MaxValue && actualGeneration == InitialGeneration + 1 &&
            _read.ReadCurrent() is not null)
        {
            Volatile.Write(ref _binding, new(actualGeneration, actual));
        }
    }
    public void Dispose() => _read.Dispose();
    internal Task DrainAsync() => _read.DrainAsync();
    private sealed record Binding(long Generation, BridgeAccountContext? Context);
}
