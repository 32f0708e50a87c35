/*
 * Contract that tries to present a shared activity notice and returns a boolean.
 */
namespace GarreRa.HostRuntime.Privacy;

public interface ISharedActivitySink
{
    ValueTask<bool> TryPresentActivityAsync(
        SharedActivityNotice notice,
        CancellationToken token);
}
