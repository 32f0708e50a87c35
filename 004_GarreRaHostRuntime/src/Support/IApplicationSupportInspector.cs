/*
 * Contract that inspects application support state and returns a snapshot.
 */
namespace GarreRa.HostRuntime.Support;

internal interface IApplicationSupportInspector
{
    ApplicationSupportSnapshot Inspect();
}
