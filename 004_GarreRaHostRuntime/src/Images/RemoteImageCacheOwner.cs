using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Images;

/* Ordinary immutable evidence for the account/cache epoch being filled. */
internal sealed record RemoteImageCacheOwner(
    BridgeAccountContext Selected,
    long? OfflineRevision,
    long Generation,
    Func<bool> Current,
    Func<bool>? Verify = null);
