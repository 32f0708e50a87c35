/*
 * Lists the results a hangar archive operation can report; Ok is 0 and so is the default.
 */
namespace GarreRa.HostRuntime.Auth;

public enum HangarArchiveOutcome
{
    Ok,
    Conflict,
    Unsupported,
    RateLimited,
    Invalid
}
