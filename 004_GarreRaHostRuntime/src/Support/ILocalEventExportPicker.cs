/*
 * Contract for choosing a new text file path from a suggested name and locale.
 */
namespace GarreRa.HostRuntime.Support;

public interface ILocalEventExportPicker
{
    Task<string> ChooseNewTextFileAsync(
        string suggestedName,
        string locale,
        CancellationToken cancellation);
}
