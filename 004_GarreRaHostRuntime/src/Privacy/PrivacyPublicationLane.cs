/*
 * Names the three lanes a privacy publication can use: combined, ordinary and official.
 */
namespace GarreRa.HostRuntime.Privacy;

internal enum PrivacyPublicationLane
{
    Combined,
    Ordinary,
    Official
}
