using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

/// <summary>
/// Online first use: the root builds an online candidate (another runtime with its own account
/// host over the same settings) that signs in; its game identity is read and confirmed, the
/// confirmed candidate is prepared for handoff and as a business owner, staged as an installation
/// and handed to the native binding. A candidate ends either keeping its session or signing out.
/// </summary>
public sealed partial class AccountBridgeRuntime
{
    private FirstUseOnlineCandidateIntent? _candidateIntent;
    private string? _signInState;
    private Func<bool>? _gameIdentityAllowed;
    private PreparedFirstUseOnlineCandidate? _prepared;
    private FirstUseBusinessInstallation? _installation;
    private Task<bool>? _candidateExit;
    private bool _candidateExitPreserves;

    /// <summary>
    /// The candidate factory of the first-use mode: a runtime with its own account host, built for
    /// exactly <paramref name="intent"/>, whose generations continue above the root's. Without an
    /// account host no candidate can sign in and online setup is unavailable.
    /// </summary>
    internal Task<AccountBridgeRuntime> ConstructFirstUseOnlineCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate)
            if (_disposed || _createHost is null)
                return Task.FromException<AccountBridgeRuntime>(new LocalFirstUseException("firstUse.unavailable"));
        if (!intent.IsCurrent) return Task.FromException<AccountBridgeRuntime>(new LocalFirstUseException("firstUse.context_changed"));
        var candidate = new AccountBridgeRuntime(false, _createHost) { _candidateIntent = intent };
        if (intent.Generations is { } generations) candidate._host!.ContinueGenerations(generations);
        return Task.FromResult(candidate);
    }

    internal bool IsFirstUseOnlineCandidateFor(FirstUseOnlineCandidateIntent intent)
    {
        lock (_gate) if (_disposed || _candidateExit is not null || _host is null) return false;
        return _candidateIntent is { } own && own == intent && intent.IsCurrent;
    }

    /// <summary>
    /// Sealed while a prepared handoff of this candidate is current: its authentication now
    /// belongs to that handoff and is not repeated or re-read.
    /// </summary>
    internal bool FirstUseAuthenticationSealed => _prepared is { IsCurrent: true };

    /// <summary>
    /// A candidate for a return from offline keeps the session of the offline account: it resumes
    /// or reauthorizes that session instead of signing in anew.
    /// </summary>
    internal bool RetainsFirstUseSession => _candidateIntent is { RetainSession: true };

    internal bool HasPreservedFirstUseSessionExit => _candidateExitPreserves && CandidateExited;

    /// <summary>
    /// True once this candidate was retired for good (signed out and stopped).
    /// </summary>
    private bool HasRetiredFirstUseCandidate => !_candidateExitPreserves && CandidateExited;

    private bool CandidateExited => Volatile.Read(ref _candidateExit) is { IsCompletedSuccessfully: true, Result: true };

    /// <summary>
    /// identityCheckRequired once the candidate is signed in; before that signInRequired, or what
    /// the last resume found (reauthorizationRequired, sessionExpired).
    /// </summary>
    internal string FirstUseSignInState(FirstUseOnlineCandidateIntent intent) =>
        !IsFirstUseOnlineCandidateFor(intent) ? "unavailable"
        : _host?.CurrentSession is not null ? "identityCheckRequired"
        : _signInState ?? "signInRequired";

    internal bool RequiresFirstUseGameIdentityReauthorization(FirstUseOnlineCandidateIntent intent) =>
        IsFirstUseOnlineCandidateFor(intent) && _host?.CurrentSession is { RequiresFirstUseGameIdentityReauthorization: true };

    internal FirstUseOnlineIdentityObservation FirstUseAccountDisplay(FirstUseOnlineCandidateIntent intent)
    {
        var session = IsFirstUseOnlineCandidateFor(intent) ? _host?.CurrentSession : null;
        var identity = session?.AuthoritativeGameIdentity;
        return new(FirstUseSignInState(intent), null, identity?.Handle ?? identity?.NormalizedHandle, session?.DisplayName);
    }

    /// <summary>
    /// One new platform sign-in of this candidate; answers the sign-in state after it.
    /// </summary>
    internal async Task<string> ReauthorizeFirstUseCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token)
    {
        RequireCandidate(intent);
        var login = BridgeEnvelope.Request("account.login", Guid.NewGuid().ToString("N"), Generation, new { schemaVersion = 1 });
        var batch = await DispatchAsync(login, token).ConfigureAwait(false);
        if (batch.Response.Status == "ok") _signInState = null;
        return FirstUseSignInState(intent);
    }

    /// <summary>
    /// Takes up the retained session again from the vault, as stored; nothing new is signed in.
    /// A refused credential needs reauthorization, a missing one has expired; an unreachable
    /// platform leaves the state as it was for another try.
    /// </summary>
    internal async Task<string> ResumeFirstUseCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token)
    {
        RequireCandidate(intent);
        try
        {
            await _host!.GetCurrentAsync(token).ConfigureAwait(false);
            _signInState = _host.CurrentSession is null ? "sessionExpired" : null;
        }
        catch (AccountBridgeHostException refused) when (refused.Code == "account.reauthorization_required")
        {
            _signInState = "reauthorizationRequired";
        }
        catch (FenlariaRefreshTemporarilyUnavailableException) { }
        return FirstUseSignInState(intent);
    }

    /// <summary>
    /// One game identity step of the signed-in candidate, forwarded while <paramref name="current"/>
    /// holds. A step the platform refuses answers with its code, as the mode answers an unavailable
    /// step.
    /// </summary>
    internal async Task<object> FirstUseGameIdentityAsync(FirstUseOnlineCandidateIntent intent, string command, JsonElement payload,
        Func<bool> current, CancellationToken token)
    {
        RequireCandidate(intent);
        if (_host!.CurrentFacts() is not { } facts || !Current(current))
            throw new LocalFirstUseException("firstUse.context_changed");
        try
        {
            return await _host.GameIdentityAsync(facts.Context, facts.Generation, command, payload, token).ConfigureAwait(false);
        }
        catch (AccountBridgeHostException refused)
        {
            return new { version = 1, error = refused.Code };
        }
    }

    /// <summary>
    /// Reads the candidate's account again from the platform: its identity facts as observed now.
    /// </summary>
    internal async Task<FirstUseFenlariaIdentityRead> ReadFirstUseIdentityAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token)
    {
        RequireCandidate(intent);
        var read = await _host!.ReadIdentityAsync(token).ConfigureAwait(false);
        return IsFirstUseOnlineCandidateFor(intent) ? read : new("contextChanged");
    }

    /// <summary>
    /// The identity facts of the installed (or restored) account as the platform reports them now;
    /// null without an account host.
    /// </summary>
    internal async Task<FirstUseFenlariaIdentityRead?> ReadInstalledFirstUseIdentityAsync(CancellationToken token) =>
        _host is null ? null : await _host.ReadIdentityAsync(token).ConfigureAwait(false);

    internal bool IsFirstUseIdentityCurrent(FirstUseOnlineCandidateIntent intent, FirstUseFenlariaIdentityFacts facts) =>
        IsFirstUseOnlineCandidateFor(intent) && InstalledFirstUseIdentityCurrent(facts);

    /// <summary>
    /// True while the same account is signed in at the same generation with the same game identity
    /// as <paramref name="facts"/>.
    /// </summary>
    internal bool InstalledFirstUseIdentityCurrent(FirstUseFenlariaIdentityFacts facts)
    {
        lock (_gate) if (_disposed) return false;
        return _host?.CurrentFacts() is { } current && current.Context == facts.Context && current.Generation == facts.Generation
            && current.Session.AuthoritativeGameIdentity == facts.Session.AuthoritativeGameIdentity;
    }

    /// <summary>
    /// Preparation of this candidate requires <paramref name="allowed"/> now, and checks it again
    /// when the handoff is prepared.
    /// </summary>
    internal void RequireFirstUseGameIdentity(Func<bool> allowed)
    {
        if (_candidateIntent is null || !Current(allowed)) throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            if (_disposed || _candidateExit is not null) throw new LocalFirstUseException("firstUse.context_changed");
            _gameIdentityAllowed = allowed;
        }
    }

    /// <summary>
    /// Prepares this candidate for handoff with the confirmed <paramref name="facts"/>; it stays
    /// prepared while those facts, <paramref name="current"/> and this preparation hold.
    /// </summary>
    internal Task<PreparedFirstUseOnlineCandidate> PrepareFirstUseOnlineHandoffAsync(FirstUseOnlineCandidateIntent intent,
        FirstUseFenlariaIdentityFacts facts, Func<bool> current, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsFirstUseIdentityCurrent(intent, facts) || !Current(current)
            || _gameIdentityAllowed is not { } allowed || !Current(allowed))
            return Task.FromException<PreparedFirstUseOnlineCandidate>(new LocalFirstUseException("firstUse.context_changed"));
        var prepared = new PreparedFirstUseOnlineCandidate(this, intent, facts, current);
        lock (_gate)
        {
            if (_disposed || _candidateExit is not null || _installation is not null)
                return Task.FromException<PreparedFirstUseOnlineCandidate>(new LocalFirstUseException("firstUse.context_changed"));
            _prepared = prepared;
        }
        return Task.FromResult(prepared);
    }

    /// <summary>
    /// Stops this candidate keeping its session: its native callbacks close, the relay session is
    /// released and the credential stays for a later resume. True once it has stopped.
    /// </summary>
    internal Task<bool> ShutdownFirstUseOnlineCandidateAsync() => ExitFirstUseCandidate(preserve: true);

    /// <summary>
    /// Retires this candidate for good: its native callbacks close and a signed-in account signs
    /// out. True once it has stopped; an exit already under way is answered with its result.
    /// </summary>
    internal Task<bool> RetireFirstUseOnlineCandidateAsync() => ExitFirstUseCandidate(preserve: false);

    private Task<bool> ExitFirstUseCandidate(bool preserve)
    {
        lock (_gate)
        {
            if (_candidateExit is null)
            {
                _candidateExitPreserves = preserve;
                _candidateExit = ExitFirstUseCandidateAsync(preserve);
            }
            return _candidateExit;
        }
    }

    private async Task<bool> ExitFirstUseCandidateAsync(bool preserve)
    {
        // Runs outside the caller's lock.
        await Task.Yield();
        var installation = _installation;
        installation?.Stop();
        try
        {
            if (installation?.Native is { } native) await native.RetireAsync().ConfigureAwait(false);
            if (_host is not null)
                await (preserve ? _host.ShutdownPreservingSessionAsync() : _host.RetireAsync()).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally { Dispose(); }
    }

    /// <summary>
    /// The installed graph of this candidate for <paramref name="candidate"/>, once its
    /// installation is active and attached to the native binding.
    /// </summary>
    internal FirstUseBusinessInstallation.OnlineGraph? CaptureInstalledFirstUseGraph(FirstUseModeRuntime mode,
        PreparedFirstUseOnlineCandidate candidate) => _installation?.CaptureOnlineGraph(mode, candidate);

    private void RequireCandidate(FirstUseOnlineCandidateIntent intent)
    {
        if (!IsFirstUseOnlineCandidateFor(intent)) throw new LocalFirstUseException("firstUse.context_changed");
    }

    /// <summary>
    /// A candidate prepared for handoff after its identity was confirmed.
    /// </summary>
    internal sealed class PreparedFirstUseOnlineCandidate(AccountBridgeRuntime candidate, FirstUseOnlineCandidateIntent intent,
        FirstUseFenlariaIdentityFacts facts, Func<bool> current)
    {
        private PreparedFirstUseBusinessOwner? _owner;

        internal AccountBridgeRuntime Candidate { get; } = candidate;

        internal bool IsCurrent => ReferenceEquals(Candidate._prepared, this) && Candidate.IsFirstUseIdentityCurrent(intent, facts)
            && Current(current);

        /// <summary>
        /// The business owner this preparation becomes; one per preparation.
        /// </summary>
        internal Task<PreparedFirstUseBusinessOwner> PrepareBusinessOwnerAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsCurrent) return Task.FromException<PreparedFirstUseBusinessOwner>(new LocalFirstUseException("firstUse.context_changed"));
            lock (Candidate._gate) return Task.FromResult(_owner ??= new PreparedFirstUseBusinessOwner(this));
        }
    }

    /// <summary>
    /// The business owner that a prepared candidate becomes once installed.
    /// </summary>
    internal sealed class PreparedFirstUseBusinessOwner(PreparedFirstUseOnlineCandidate candidate)
    {
        internal AccountBridgeRuntime Owner => candidate.Candidate;
        internal bool IsCurrent => candidate.IsCurrent;
        internal bool IsFor(PreparedFirstUseOnlineCandidate value) => ReferenceEquals(value, candidate);

        /// <summary>
        /// Stages the installation only for the callbacks that this exact preparation drained and
        /// the local sources whose exit it proved; an owner is staged once.
        /// </summary>
        internal FirstUseBusinessInstallation? StageInstallation(NativeAccountRuntimeBinding.PreparedNativeCallbacks callbacks, Task sources)
        {
            if (!IsCurrent || !callbacks.Authorizes(this, sources)) return null;
            var installation = new FirstUseBusinessInstallation(this, callbacks, sources);
            lock (Owner._gate)
            {
                if (Owner._disposed || Owner._candidateExit is not null || Owner._installation is not null) return null;
                Owner._installation = installation;
            }
            return installation;
        }
    }

    /// <summary>
    /// The staged business owner: configured, then activated, then attached to the native binding.
    /// Requests go to its owner.
    /// </summary>
    internal sealed class FirstUseBusinessInstallation : IBridgeRequestDispatcher
    {
        private readonly object _gate = new();
        private readonly PreparedFirstUseBusinessOwner _prepared;
        private readonly NativeAccountRuntimeBinding.PreparedNativeCallbacks _callbacks;
        private readonly Task _sources;
        private volatile bool _configured;
        private volatile bool _active;
        private volatile bool _stopped;
        private NativeAccountRuntimeBinding.InstalledNativeCallbacks? _native;
        private Task<bool>? _retirement;

        internal FirstUseBusinessInstallation(PreparedFirstUseBusinessOwner prepared,
            NativeAccountRuntimeBinding.PreparedNativeCallbacks callbacks, Task sources)
        {
            _prepared = prepared; _callbacks = callbacks; _sources = sources;
        }

        internal AccountBridgeRuntime Owner => _prepared.Owner;
        internal bool IsActive => _active && !_stopped;

        /// <summary>
        /// The native callbacks this installation was attached with, or null before.
        /// </summary>
        internal NativeAccountRuntimeBinding.InstalledNativeCallbacks? Native => Volatile.Read(ref _native);

        /// <summary>
        /// True once the owner was retired for good.
        /// </summary>
        internal bool HasCompletedCandidateExit => Owner.HasRetiredFirstUseCandidate;

        public event Action<BridgeEnvelope>? EventReady
        {
            add => Owner.EventReady += value;
            remove => Owner.EventReady -= value;
        }

        public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default) =>
            Owner.DispatchAsync(request, cancellationToken);

        internal bool Configure(Action<AccountBridgeRuntime> configure)
        {
            if (_configured || _stopped || !_prepared.IsCurrent) return false;
            configure(Owner);
            return _configured = true;
        }

        internal bool TryActivate()
        {
            if (!_configured || _stopped || _active || !_prepared.IsCurrent) return false;
            return _active = true;
        }

        /// <summary>
        /// Hands the owner's callbacks to <paramref name="binding"/>; a repeat answers the callbacks
        /// already attached there. Null when the binding refuses.
        /// </summary>
        internal NativeAccountRuntimeBinding.InstalledNativeCallbacks AttachNativeCallbacks(NativeAccountRuntimeBinding binding)
        {
            // The binding's gate is taken inside; none of this installation's is held meanwhile.
            if (Native is { } attached) return attached.IsFor(binding) ? attached : null!;
            var installed = binding.InstallCore(this, _callbacks, _prepared, _sources);
            if (installed is not null) Interlocked.CompareExchange(ref _native, installed, null);
            return installed!;
        }

        /// <summary>
        /// No request reaches the owner after this.
        /// </summary>
        internal void Stop() => _stopped = true;

        /// <summary>
        /// Retires the owner for good; true once it was.
        /// </summary>
        internal Task<bool> RetireAsync()
        {
            lock (_gate) return _retirement ??= RetireCoreAsync();
        }

        private async Task<bool> RetireCoreAsync()
        {
            Stop();
            await Owner.RetireFirstUseOnlineCandidateAsync().ConfigureAwait(false);
            return HasCompletedCandidateExit;
        }

        internal OnlineGraph? CaptureOnlineGraph(FirstUseModeRuntime mode, PreparedFirstUseOnlineCandidate candidate) =>
            IsActive && Native is not null && _prepared.IsFor(candidate) && ReferenceEquals(mode, _callbacks.Root.FirstUseMode)
                ? new OnlineGraph(this, _callbacks.Root) : null;

        public void Dispose() => _ = RetireAsync();

        /// <summary>
        /// The installed online graph as the first-use mode holds it.
        /// </summary>
        internal sealed class OnlineGraph(FirstUseBusinessInstallation installation, AccountBridgeRuntime root)
        {
            internal FirstUseBusinessInstallation Installation { get; } = installation;
            internal AccountBridgeRuntime Root { get; } = root;
            internal PreparedFirstUseBusinessOwner Prepared => Installation._prepared;
            internal Task Sources => Installation._sources;

            /// <summary>
            /// Live while the installation is active in its own, still open slot of the binding.
            /// </summary>
            internal bool IsLive => Installation.Native?.HasLiveSlotProof(Installation) == true;

            internal bool HasNativeExit => Installation.Native?.HasExitedSuccessfully == true;

            internal Task<bool> RestoreNativeAsync(long epoch) => Installation.Native is { } native
                ? native.RestoreLocalAsync(Prepared, epoch)
                : Installation._callbacks.RestoreLocalAsync(Prepared, epoch);
        }
    }

    /// <summary>
    /// What configures an installed business owner.
    /// </summary>
    internal sealed record NativeBusinessComposition(Action<AccountBridgeRuntime> Configure);

    private static bool Current(Func<bool> current)
    {
        try { return current(); } catch { return false; }
    }
}
