/*
 * Contract that lists appearance ids with progress data and reads one appearance's progress as a
 * JSON element, which may be null.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayAppearanceProgressCatalog
{
    IReadOnlyList<string> GetAppearanceProgressIds();
    ValueTask<JsonElement?> ReadAppearanceProgressAsync(
        string appearanceId, CancellationToken cancellationToken = default);
}
