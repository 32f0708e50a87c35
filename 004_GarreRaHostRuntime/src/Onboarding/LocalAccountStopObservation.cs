namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// What stopping the account for local mode reached: the stop state (such as sessionStopped or
/// credentialClearPending), the account generation that was stopped, and which shutdown stages
/// finished.
/// </summary>
internal sealed record LocalAccountStopObservation(
    string State,
    long Generation,
    bool RequestsDrained,
    bool PublicationStopped,
    bool SessionLoopsStopped,
    bool BusinessBackgroundStopped);
