using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class OfflineAccountStore
{
    /// <summary>
    /// Opens a read of the remote images of <paramref name="kind"/> for the owner record: the online
    /// record of <paramref name="selected"/>, or the record pinned at
    /// <paramref name="offlineRevision"/> (of <paramref name="selected"/> when one is given). The
    /// lease holds the record's owner and credential, the kind's epoch, the index epoch and the
    /// revision of every image of that owner and kind, so a publish through it replaces only what
    /// it saw. The epochs and the index are created on the first read. Null when the record is not
    /// in that scope or current() fails.
    /// </summary>
    internal RemoteImageReadLease CaptureRemoteImageRead(
        BridgeAccountContext selected,
        long? offlineRevision,
        string kind,
        Func<bool> current)
    {
        if (!RemoteImageKinds.Contains(kind) || !current()) return null;
        using var writer = RemoteImageWriter();
        if (Read() is not { } document || !current() ||
            (offlineRevision is null
                ? document.Owner != selected || document.OfflineRevision is not null
                : document.OfflineRevision != offlineRevision || selected is not null && document.Owner != selected))
            return null;
        RemoteImageEpochs epochs = ReadRemoteImageEpochs();
        if (epochs is null)
        {
            epochs = new RemoteImageEpochs(1, NewRemoteImageEpoch(), NewRemoteImageEpoch(),
                NewRemoteImageEpoch(), NewRemoteImageEpoch());
            if (!PublishProtectedBytes(RemoteImageEpochPath, JsonSerializer.SerializeToUtf8Bytes(epochs, Json),
                    RemoteImageEntropy, 4096, current))
                return null;
        }
        RemoteImageIndex index = ReadRemoteImageIndex();
        if (index is null)
        {
            index = new RemoteImageIndex(1, NewRemoteImageEpoch(), 0, new(StringComparer.Ordinal));
            if (!PublishRemoteImageIndex(index, current)) return null;
        }
        var lease = new RemoteImageReadLease(document.Owner, document.OfflineRevision, document.OfflineCredential,
            kind, epochs.For(kind), index.Epoch, new Dictionary<string, string>());
        string prefix = kind + "-" + RemoteImageOwnerKey(lease) + "-";
        lease = lease with
        {
            Revisions = index.Entries.Where(row => row.Key.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(row => row.Key, row => row.Value.Revision, StringComparer.Ordinal)
        };
        return OwnsRemoteImageRead(lease, current) ? lease : null;
    }
}
