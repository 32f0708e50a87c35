/*
 * Contract that returns the location where application data is stored.
 */
namespace GarreRa.HostRuntime.Support;

internal interface IApplicationDataLocationReader
{
    ApplicationDataLocation GetDataLocation();
}
