/*
 * Contract that fetches the ExecHangar configuration asynchronously, with cancellation.
 */
using GarreRa.Core.Tools;

namespace GarreRa.HostRuntime.Tools;

public interface IExecHangarConfigClient
{
    Task<ExecHangarConfig> FetchAsync(CancellationToken token);
}
