/*
 * Operations for an installed update: validate the original, capture or restore the registration
 * at a path, wait for owners, install, probe a version with a nonce, stop the candidate, and
 * restart the restored install.
 */
namespace GarreRa.HostRuntime.Updates;

internal interface IInstalledUpdateOperations
{
    void ValidateOriginal();
    void CaptureRegistration(string path);
    void RestoreRegistration(string path);
    Task WaitForOwnersAsync(CancellationToken cancellation);
    Task InstallAsync(CancellationToken cancellation);
    Task<bool> ProbeAsync(string version, string nonce, CancellationToken cancellation);
    Task StopCandidateAsync(CancellationToken cancellation);
    Task RestartRestoredAsync(CancellationToken cancellation);
}
