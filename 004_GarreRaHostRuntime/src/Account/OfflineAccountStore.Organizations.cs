using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class OfflineAccountStore
{
    /// <summary>
    /// The cached organization directory of the owner record, for the online owner
    /// <paramref name="owner"/> while the record is not pinned, or for the record pinned at
    /// <paramref name="revision"/>. Only a document of the record's owner that the read policy
    /// allows is shown, and the record and the policy are read again afterwards: any change in
    /// between, or current() failing on either side, yields null.
    /// </summary>
    private OfflineOrganizationDirectory ReadScopedOrganizations(
        BridgeAccountContext owner,
        long? revision,
        Func<bool> current)
    {
        if (!current() || Read() is not { } before || !InScope(before)) return null;
        OrganizationReadPolicy policy = ReadOrganizationPolicy();
        OrganizationsDocument document = ReadOrganizations();
        if (document?.Owner != before.Owner || !OrganizationPolicyAllows(policy, document)) return null;
        OrganizationReadPolicy afterPolicy = ReadOrganizationPolicy();
        if (Read() is not { } after || after.Owner != before.Owner || !InScope(after) ||
            afterPolicy?.Epoch != policy?.Epoch || afterPolicy?.AllowedVersion != policy?.AllowedVersion ||
            !current()) return null;
        return new OfflineOrganizationDirectory(document.Version, document.CachedAtUtc, document.Complete, document.Items);

        bool InScope(Document record) => owner is not null
            ? record.Owner == owner && record.OfflineRevision is null
            : record.OfflineRevision == revision;
    }
}
