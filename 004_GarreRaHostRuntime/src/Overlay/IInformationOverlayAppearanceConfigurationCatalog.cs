/*
 * Contract that returns overlay appearance configurations as raw JSON elements, not typed models.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayAppearanceConfigurationCatalog
{
    IReadOnlyList<JsonElement> GetAppearanceConfigurations();
}
