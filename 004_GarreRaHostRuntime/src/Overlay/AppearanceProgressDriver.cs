namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Feeds the installed appearance progress once a second with whether the overlay is in eligible
/// normal use, as the overlay reports it; a host without the overlay reports none.
/// </summary>
internal sealed class AppearanceProgressDriver : IDisposable
{
    private readonly ITimer _timer;

    internal AppearanceProgressDriver(IInstalledAppearanceProgress progress, Func<bool>? eligibleUse, TimeProvider? time = null)
    {
        _timer = (time ?? TimeProvider.System).CreateTimer(_ =>
        {
            bool eligible;
            try { eligible = eligibleUse?.Invoke() == true; }
            catch (Exception) { eligible = false; }
            progress.Observe(eligible);
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Dispose() => _timer.Dispose();
}
