using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// What the root needs from its account host when a signed-in player goes offline keeping the
/// account: whether that exact session is signed in, and its online stop that keeps the credential.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// True while <paramref name="context"/> is signed in at <paramref name="generation"/>.
    /// </summary>
    internal bool IsSignedIn(BridgeAccountContext context, long generation)
    {
        lock (_gate) return !_disposed && _account is not null && _context == context && generation == Generation;
    }

    /// <summary>
    /// Stops the online session of <paramref name="context"/> at <paramref name="generation"/> for
    /// offline use, keeping it: a running sign-in is cancelled and the relay session released; the
    /// credential stays in the vault and is neither retired nor revoked. False when that session
    /// was not, or is no longer, the signed-in one.
    /// </summary>
    internal async Task<bool> StopOnlinePreservingSessionAsync(BridgeAccountContext context, long generation)
    {
        FenlariaSignedInAccount account;
        lock (_gate)
        {
            if (_disposed || _account is null || _context != context || generation != Generation) return false;
            account = _account;
        }
        await CancelLoginAsync().ConfigureAwait(false);
        _gameplayTime.Invalidate();
        await StopSharingAsync(CancellationToken.None, shutdown: true).ConfigureAwait(false);
        await _device.ReleaseAsync().ConfigureAwait(false);
        return IsCurrent(account) && generation == Generation;
    }
}
