using System.Security.Cryptography;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// Installs a verified installer through <see cref="IInstalledUpdateOperations"/>: the original
/// installation is validated and its registration captured, its owners wait to close, then the
/// installer runs and the candidate is probed with the version and a one-time launch nonce. When
/// the install or the probe fails, the candidate is stopped, the registration restored and the
/// restored front end started again, in that order.
/// </summary>
internal static class FlutterUpdateInstall
{
    /// <summary>
    /// The error code that refuses an install, or null when it may run: the last check must have
    /// left a verified installer ready, and installing runs only on Windows with the front end's
    /// executable known.
    /// </summary>
    internal static string? Refusal(VerifiedInstallerDownload? ready, string? client)
        => ready is null ? "applicationUpdates.not_ready"
            : !OperatingSystem.IsWindows() || client is null ? "applicationUpdates.unavailable"
            : null;

    /// <summary>
    /// True when the candidate answered the probe; false when it was rolled back.
    /// </summary>
    internal static async Task<bool> RunAsync(IInstalledUpdateOperations operations, string version, string backup,
        CancellationToken cancellation)
    {
        operations.ValidateOriginal();
        operations.CaptureRegistration(backup);
        await operations.WaitForOwnersAsync(cancellation).ConfigureAwait(false);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        bool answered;
        try
        {
            await operations.InstallAsync(cancellation).ConfigureAwait(false);
            answered = await operations.ProbeAsync(version, nonce, cancellation).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            Console.Error.WriteLine($"GarreRa host: the update to {version} failed: {failure.Message}");
            answered = false;
        }
        if (answered) return true;
        await operations.StopCandidateAsync(CancellationToken.None).ConfigureAwait(false);
        operations.RestoreRegistration(backup);
        await operations.RestartRestoredAsync(CancellationToken.None).ConfigureAwait(false);
        return false;
    }
}
