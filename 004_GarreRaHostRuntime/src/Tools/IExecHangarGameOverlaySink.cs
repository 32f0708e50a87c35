/*
 * Disposable overlay sink that reports availability, presents a frame with an isCurrent callback,
 * and clears.
 */
namespace GarreRa.HostRuntime.Tools;

public interface IExecHangarGameOverlaySink : IDisposable
{
    bool Available { get; }
    void Present(ExecHangarGameOverlayFrame frame, Func<bool> isCurrent);
    void Clear();
}
