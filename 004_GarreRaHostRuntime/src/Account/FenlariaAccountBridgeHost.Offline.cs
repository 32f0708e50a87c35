using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// What this device keeps of the signed-in account for showing it before it is signed in again:
/// its name in the offline account store, under the owner its local data is stored for (the one a
/// local owner alias names, else the account itself).
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    private readonly OfflineAccountStore _offline;
    private readonly LocalOwnerAliasStore _aliases;

    /// <summary>
    /// The owner whose local data belongs to <paramref name="context"/>: the target of its local
    /// owner alias, or the account itself.
    /// </summary>
    private BridgeAccountContext StorageOwner(BridgeAccountContext context) =>
        _aliases.TryGet(context, out var target) && target is not null ? target : context;

    /// <summary>
    /// Keeps the name of the account signed in as <paramref name="context"/> while that sign-in is
    /// current. A store that cannot be written does not keep the account from signing in.
    /// </summary>
    private void RememberDisplay(FenlariaSignedInAccount account, BridgeAccountContext context)
    {
        try
        {
            _offline.Observe(context, account.Session.DisplayName, () => IsCurrent(account) && CurrentContext == context,
                StorageOwner(context));
        }
        catch (Exception error) when (OfflineStoreError(error))
        {
            FenlariaAuthDiagnostics.Write("offline-account", "observe", "failed", "exception=" + error.GetType().Name);
        }
    }

    /// <summary>
    /// The progress shown while the vault's account <paramref name="accountKey"/> is restored, with
    /// the name and avatar the offline account store kept for it; without them when it kept none or
    /// cannot be read.
    /// </summary>
    private object RestoreDisplayPayload(string accountKey)
    {
        OfflineAccountDisplay? display = null;
        try { display = _offline.ReadStoredDisplay(Settings.Environment, accountKey); }
        catch (Exception error) when (OfflineStoreError(error))
        {
            FenlariaAuthDiagnostics.Write("offline-account", "restore-display", "unreadable", "exception=" + error.GetType().Name);
        }
        return new
        {
            schemaVersion = 1,
            state = "restoring",
            environment = Settings.Environment,
            displayName = display?.DisplayName,
            avatarImageData = display?.AvatarImageData,
            cachedAt = display?.CachedAtUtc,
        };
    }

    private static bool OfflineStoreError(Exception error) => error is IOException or UnauthorizedAccessException
        or CryptographicException or InvalidDataException or JsonException;
}
