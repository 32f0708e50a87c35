namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// How far a setup completion got in the local first-use record: none, completing (the
/// completion was started), or history (it was recorded in history).
/// </summary>
internal enum FirstUseCompletionActivity
{
    None,
    Completing,
    History,
}
