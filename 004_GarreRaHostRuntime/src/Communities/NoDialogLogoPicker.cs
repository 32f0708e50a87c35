namespace GarreRa.HostRuntime.Communities;

/// <summary>
/// The image picker of a host that shows no desktop file dialog: nothing is picked, so there is
/// nothing to crop.
/// </summary>
internal sealed class NoDialogLogoPicker : ICommunityLogoPicker
{
    public Task<CommunityLogoSource> PickAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult<CommunityLogoSource>(null!);
    }

    public string Crop(string sourceRef, double x, double y, double size) => throw new InvalidDataException("No image is picked.");

    public void Clear() { }

    public void Dispose() { }
}
