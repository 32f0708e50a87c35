/*
 * Contract that tries to present a rally banner notice and clears banners by id.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IRallyBannerSink
{
    ValueTask<bool> TryPresentAsync(
        RallyBannerNotice notice,
        CancellationToken cancellationToken);

    void Clear(Guid id);
}
