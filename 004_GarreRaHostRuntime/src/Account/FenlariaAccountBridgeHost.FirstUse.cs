using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// What the online candidate of first use needs from its own account host: generations that
/// follow the root's, the identity facts of the signed-in account, and the two ways a candidate
/// ends (keeping its session, or signing out for good).
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// Moves this host's generation above every generation <paramref name="generations"/> has seen,
    /// so a candidate that takes over from the root never reports a generation the root already
    /// used.
    /// </summary>
    internal void ContinueGenerations(AccountGenerationSequence generations)
    {
        lock (_gate)
        {
            var next = generations.Next(Generation);
            _generations.Observe(next);
            Interlocked.Exchange(ref _generation, next);
        }
    }

    /// <summary>
    /// The identity facts of the signed-in account at the current generation, or null.
    /// </summary>
    internal FirstUseFenlariaIdentityFacts? CurrentFacts()
    {
        lock (_gate) return _account is { } account && _context is { } context ? new(context, Generation, account.Session) : null;
    }

    /// <summary>
    /// Reads the signed-in account again from the platform and keeps it while the same account is
    /// signed in at the same generation. A changed game identity raises
    /// <see cref="GameIdentityChanged"/>. A refused credential reads as reauthorizationRequired, an
    /// unreachable platform as unavailable.
    /// </summary>
    internal async Task<FirstUseFenlariaIdentityRead> ReadIdentityAsync(CancellationToken token)
    {
        FenlariaSignedInAccount account;
        long generation;
        lock (_gate)
        {
            if (_account is null) return new("signInRequired");
            account = _account;
            generation = Generation;
        }
        FenlariaSignedInAccount reloaded;
        try { reloaded = await _client.ReloadAsync(account.Session, token).ConfigureAwait(false); }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested) { return new("reauthorizationRequired"); }
        catch (HttpRequestException) when (!token.IsCancellationRequested) { return new("unavailable"); }
        BridgeAccountContext context;
        bool changed;
        lock (_gate)
        {
            if (_account is not { } current || _context is null || current.Session.AuthorityId != reloaded.Session.AuthorityId
                || current.Session.Subject != reloaded.Session.Subject || generation != Generation)
                return new("contextChanged");
            changed = current.Session.AuthoritativeGameIdentity != reloaded.Session.AuthoritativeGameIdentity;
            _account = reloaded;
            context = _context;
        }
        if (changed) GameIdentityChanged?.Invoke(generation);
        return new("observed", new(context, generation, reloaded.Session));
    }

    /// <summary>
    /// Ends this host keeping its session: the relay session is released and the credential stays
    /// in the vault, so the account can be taken up again.
    /// </summary>
    internal async Task ShutdownPreservingSessionAsync()
    {
        await CancelLoginAsync().ConfigureAwait(false);
        await _device.ReleaseAsync().ConfigureAwait(false);
        Dispose();
    }

    /// <summary>
    /// Ends this host for good: a running sign-in is cancelled and a signed-in account is signed
    /// out (relay session released, credential retired here and revoked at the platform).
    /// </summary>
    internal async Task RetireAsync()
    {
        await CancelLoginAsync().ConfigureAwait(false);
        try
        {
            if (CurrentContext is { } context) await LogoutAsync(context, CancellationToken.None).ConfigureAwait(false);
        }
        finally { Dispose(); }
    }
}
