/*
 * Disposable source that checks asynchronously whether an application update is available.
 */
namespace GarreRa.HostRuntime.Updates;

public interface IApplicationUpdateSource : IDisposable
{
    Task<ApplicationUpdateCheck> CheckForUpdateAsync(
        CancellationToken cancellation = default);
}
