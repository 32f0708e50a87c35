namespace GarreRa.HostRuntime.Onboarding;

/// <summary>The schema-1 answer to onboarding.mode.read, projected from a mode observation.</summary>
internal sealed record FirstUseModeView(
    int SchemaVersion, string State, long Revision, string? ActiveMode, bool PublicationSuspended)
{
    internal FirstUseModeView(FirstUseModeObservation observed)
        : this(1, observed.State, observed.Revision, observed.ActiveMode, observed.PublicationSuspended)
    {
    }
}
