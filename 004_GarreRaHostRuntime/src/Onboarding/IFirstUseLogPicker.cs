/*
 * Contract for picking a first-use log path for a locale; the result may be null.
 */
namespace GarreRa.HostRuntime.Onboarding;

public interface IFirstUseLogPicker
{
    Task<string?> PickAsync(string locale, CancellationToken token);
}
