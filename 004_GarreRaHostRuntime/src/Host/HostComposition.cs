using GarreRa.HostRuntime.Onboarding;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// One dispatcher of the start, the exact request names it takes and the capabilities it
/// advertises.
/// </summary>
internal sealed record HostRoute(IBridgeRequestDispatcher Dispatcher, Func<string, bool> Handles, IReadOnlyList<string> Capabilities);

/// <summary>
/// Creates the real classes under the data root and owns them; disposal runs in reverse order.
/// </summary>
internal sealed class HostComposition : IAsyncDisposable
{
    private readonly List<HostRoute> _routes = [];
    private readonly List<object> _owned = [];

    internal IReadOnlyList<HostRoute> Routes => _routes;
    internal Func<long> Generation { get; private set; } = static () => 0;
    internal IReadOnlyList<string> Capabilities => [.. _routes.SelectMany(static route => route.Capabilities)];

    internal static HostComposition Create(HostSettings settings)
    {
        var composition = new HostComposition();
        composition.Route(new NativeOverlayObservationBridgeDispatcher(new UnavailableNativeOverlayReader(), () => composition.Generation()),
            static name => name == NativeOverlayObservationBridgeDispatcher.ReadRequest, NativeOverlayObservationBridgeDispatcher.Capability);
        return composition;
    }

    private T Own<T>(T value) where T : class { _owned.Add(value); return value; }

    private void Route(IBridgeRequestDispatcher dispatcher, Func<string, bool> handles, params string[] capabilities) =>
        _routes.Add(new(Own(dispatcher), handles, capabilities));

    public async ValueTask DisposeAsync()
    {
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            if (_owned[i] is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else if (_owned[i] is IDisposable disposable) disposable.Dispose();
        }
        _owned.Clear();
    }
}
