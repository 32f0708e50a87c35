/*
 * Contract that reads and saves continuous-play settings and continuous-play state as separate
 * values.
 */
namespace GarreRa.HostRuntime.Reminders;

internal interface IContinuousPlayStore
{
    ContinuousPlaySettings ReadSettings();
    ContinuousPlayState ReadState();
    void SaveSettings(ContinuousPlaySettings value);
    void SaveState(ContinuousPlayState value);
}
