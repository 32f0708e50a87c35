namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The log picker of a host that shows no desktop file dialog: nothing is picked, so the player
/// selects one of the logs that <c>locateLogs</c> found instead.
/// </summary>
internal sealed class NoDialogLogPicker : IFirstUseLogPicker
{
    public Task<string?> PickAsync(string locale, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(null);
    }
}
