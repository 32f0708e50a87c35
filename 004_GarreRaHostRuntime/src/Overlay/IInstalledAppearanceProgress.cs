namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Progress of an installed private appearance, fed by eligible overlay use; Changed fires after
/// the progress state moves.
/// </summary>
public interface IInstalledAppearanceProgress : IDisposable
{
    event Action? Changed;
    ValueTask RefreshAsync(CancellationToken cancellationToken = default);
    InstalledAppearanceProgressSnapshot Read();
    void Observe(bool eligibleNormalUse);
}
