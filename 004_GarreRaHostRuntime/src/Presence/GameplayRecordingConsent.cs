/*
 * Three-state consent for gameplay recording; Unknown is the default zero value.
 */
namespace GarreRa.HostRuntime.Presence;

public enum GameplayRecordingConsent
{
    Unknown,
    Allowed,
    Declined
}
