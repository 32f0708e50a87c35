/*
 * Contract for choosing a new JSON file path from a suggested name and locale.
 */
namespace GarreRa.HostRuntime.Support;

public interface IGameplayExportPicker
{
    Task<string> ChooseNewJsonFileAsync(
        string suggestedName,
        string locale,
        CancellationToken cancellation);
}
