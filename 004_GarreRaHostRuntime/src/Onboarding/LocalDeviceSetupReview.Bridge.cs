namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The device review as the bridge asks for it: read at a generation, and confirm the review the
/// caller last saw.
/// </summary>
internal sealed partial class LocalDeviceSetupReviewRuntime
{
    internal async Task<LocalDeviceReviewObservation> CollectAsync(long generation, CancellationToken token)
    {
        if (generation < 0 || generation != reader.Generation) return new("contextChanged");
        var observation = await ReadAsync(token).ConfigureAwait(false);
        return generation == reader.Generation ? observation : new("contextChanged");
    }

    /// <summary>
    /// Confirms every section of the current choices while <paramref name="review"/> is still the
    /// stored review; with <paramref name="active"/> unset nothing is saved and the review is read.
    /// </summary>
    internal async Task<LocalDeviceReviewObservation> ConfirmAsync(long generation, bool active, LocalDeviceReview review,
        CancellationToken token)
    {
        var observation = await CollectAsync(generation, token).ConfigureAwait(false);
        if (!active || observation.ReviewKey is not { } key) return observation;
        if (store.Read() != review) return new("contextChanged");
        return await ConfirmAsync(key, Sections, token).ConfigureAwait(false);
    }
}
