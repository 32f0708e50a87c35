/*
 * Contract for activating a Flutter update: it quiesces, starts an executable and probes it with a
 * nonce, or starts a restored executable.
 */
namespace GarreRa.HostRuntime.Updates;

internal interface IFlutterUpdateActivation
{
    Task QuiesceAsync(CancellationToken cancellation);

    Task<FlutterUpdateReady> StartAndProbeAsync(
        string executable,
        string nonce,
        CancellationToken cancellation);

    Task StartRestoredAsync(string executable, CancellationToken cancellation);
}
