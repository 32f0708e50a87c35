using System.Security.Cryptography;
using System.Text;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class OfflineAccountStore
{
    /// <summary>
    /// The display kept for the account that the token vault of <paramref name="environment"/> keys
    /// as <paramref name="accountKey"/> (SHA-256 of "Authority:Subject", uppercase hex), while its
    /// record is not pinned; null for any other record or none.
    /// </summary>
    internal OfflineAccountDisplay ReadStoredDisplay(string environment, string accountKey)
    {
        if (Read() is not { OfflineRevision: null } document || document.Owner.Environment != environment) return null;
        string owner = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(document.Owner.Authority + ":" + document.Owner.Subject)));
        return owner == accountKey ? Display(document) : null;
    }
}
