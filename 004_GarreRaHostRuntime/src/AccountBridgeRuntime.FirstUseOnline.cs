using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

/// <summary>
/// Online first use: the root builds an online candidate (another runtime that signs in), the
/// confirmed candidate is prepared as a business owner, staged as an installation and handed to the
/// native binding. An online candidate needs an account host that can sign in; a runtime without one
/// builds no candidate, so these members answer as a runtime that is no candidate.
/// </summary>
public sealed partial class AccountBridgeRuntime
{
    private FirstUseOnlineCandidateIntent? _candidateIntent;

    /// <summary>
    /// The candidate factory of the first-use mode. No account host can sign in here, so no
    /// candidate is built and online setup is unavailable.
    /// </summary>
    internal Task<AccountBridgeRuntime> ConstructFirstUseOnlineCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromException<AccountBridgeRuntime>(new LocalFirstUseException("firstUse.unavailable"));
    }

    internal bool IsFirstUseOnlineCandidateFor(FirstUseOnlineCandidateIntent intent) =>
        _candidateIntent is { } own && own == intent && intent.IsCurrent;

    internal bool FirstUseAuthenticationSealed => false;
    internal bool RetainsFirstUseSession => false;
    internal bool HasPreservedFirstUseSessionExit => false;

    internal string FirstUseSignInState(FirstUseOnlineCandidateIntent intent) =>
        IsFirstUseOnlineCandidateFor(intent) ? "signInRequired" : "unavailable";

    internal bool RequiresFirstUseGameIdentityReauthorization(FirstUseOnlineCandidateIntent intent) => false;

    internal FirstUseOnlineIdentityObservation FirstUseAccountDisplay(FirstUseOnlineCandidateIntent intent) =>
        new(FirstUseSignInState(intent));

    internal Task<string> ReauthorizeFirstUseCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token) =>
        Task.FromException<string>(new LocalFirstUseException("firstUse.context_changed"));

    internal Task<string> ResumeFirstUseCandidateAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token) =>
        Task.FromException<string>(new LocalFirstUseException("firstUse.context_changed"));

    internal Task<object> FirstUseGameIdentityAsync(FirstUseOnlineCandidateIntent intent, string command, JsonElement payload,
        Func<bool> current, CancellationToken token) =>
        Task.FromException<object>(new LocalFirstUseException("firstUse.context_changed"));

    internal Task<FirstUseFenlariaIdentityRead> ReadFirstUseIdentityAsync(FirstUseOnlineCandidateIntent intent, CancellationToken token) =>
        Task.FromException<FirstUseFenlariaIdentityRead>(new LocalFirstUseException("firstUse.context_changed"));

    internal Task<FirstUseFenlariaIdentityRead?> ReadInstalledFirstUseIdentityAsync(CancellationToken token) =>
        Task.FromResult<FirstUseFenlariaIdentityRead?>(null);

    internal bool IsFirstUseIdentityCurrent(FirstUseOnlineCandidateIntent intent, FirstUseFenlariaIdentityFacts facts) => false;
    internal bool InstalledFirstUseIdentityCurrent(FirstUseFenlariaIdentityFacts facts) => false;

    internal void RequireFirstUseGameIdentity(Func<bool> allowed)
    {
        if (_candidateIntent is null || !Current(allowed)) throw new LocalFirstUseException("firstUse.context_changed");
    }

    internal Task<PreparedFirstUseOnlineCandidate> PrepareFirstUseOnlineHandoffAsync(FirstUseOnlineCandidateIntent intent,
        FirstUseFenlariaIdentityFacts facts, Func<bool> current, CancellationToken token) =>
        Task.FromException<PreparedFirstUseOnlineCandidate>(new LocalFirstUseException("firstUse.context_changed"));

    internal Task<bool> ShutdownFirstUseOnlineCandidateAsync() => RetireFirstUseOnlineCandidateAsync();

    /// <summary>
    /// Retires this runtime as a candidate; true once it has stopped.
    /// </summary>
    internal Task<bool> RetireFirstUseOnlineCandidateAsync()
    {
        Dispose();
        return Task.FromResult(true);
    }

    internal FirstUseBusinessInstallation.OnlineGraph? CaptureInstalledFirstUseGraph(FirstUseModeRuntime mode,
        PreparedFirstUseOnlineCandidate candidate) => null;

    /// <summary>
    /// A candidate prepared for handoff after its identity was confirmed.
    /// </summary>
    internal sealed class PreparedFirstUseOnlineCandidate(AccountBridgeRuntime candidate, Func<bool> current)
    {
        internal AccountBridgeRuntime Candidate { get; } = candidate;
        internal bool IsCurrent => !Candidate._disposed && Current(current);

        internal Task<PreparedFirstUseBusinessOwner> PrepareBusinessOwnerAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(new PreparedFirstUseBusinessOwner(this));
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
        /// the local sources whose exit it proved.
        /// </summary>
        internal FirstUseBusinessInstallation? StageInstallation(NativeAccountRuntimeBinding.PreparedNativeCallbacks callbacks, Task sources) =>
            IsCurrent && callbacks.Authorizes(this, sources) ? new FirstUseBusinessInstallation(this, callbacks, sources) : null;
    }

    /// <summary>
    /// The staged business owner: configured, then activated, then attached to the native binding.
    /// Requests go to its owner.
    /// </summary>
    internal sealed class FirstUseBusinessInstallation : IBridgeRequestDispatcher
    {
        private readonly PreparedFirstUseBusinessOwner _prepared;
        private readonly NativeAccountRuntimeBinding.PreparedNativeCallbacks _callbacks;
        private readonly Task _sources;
        private bool _configured;
        private bool _retired;

        internal FirstUseBusinessInstallation(PreparedFirstUseBusinessOwner prepared,
            NativeAccountRuntimeBinding.PreparedNativeCallbacks callbacks, Task sources)
        {
            _prepared = prepared; _callbacks = callbacks; _sources = sources;
        }

        internal AccountBridgeRuntime Owner => _prepared.Owner;
        internal bool IsActive { get; private set; }
        internal bool HasCompletedCandidateExit => _retired;

        public event Action<BridgeEnvelope>? EventReady
        {
            add => Owner.EventReady += value;
            remove => Owner.EventReady -= value;
        }

        public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default) =>
            Owner.DispatchAsync(request, cancellationToken);

        internal bool Configure(Action<AccountBridgeRuntime> configure)
        {
            if (_configured || _retired || !_prepared.IsCurrent) return false;
            configure(Owner);
            return _configured = true;
        }

        internal bool TryActivate()
        {
            if (!_configured || _retired || !_prepared.IsCurrent) return false;
            return IsActive = true;
        }

        internal NativeAccountRuntimeBinding.InstalledNativeCallbacks AttachNativeCallbacks(NativeAccountRuntimeBinding binding) =>
            binding.InstallCore(this, _callbacks, _prepared, _sources)!;

        internal async Task<bool> RetireAsync()
        {
            IsActive = false;
            _retired = await Owner.RetireFirstUseOnlineCandidateAsync().ConfigureAwait(false);
            return _retired;
        }

        internal OnlineGraph? CaptureOnlineGraph(FirstUseModeRuntime mode, PreparedFirstUseOnlineCandidate candidate) =>
            IsActive && _prepared.IsFor(candidate) ? new OnlineGraph(this, _callbacks.Root) : null;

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
            internal bool IsLive => Installation.IsActive;
            internal bool HasNativeExit => Installation._callbacks.HasExitedSuccessfully;
            internal Task<bool> RestoreNativeAsync(long epoch) => Installation._callbacks.RestoreLocalAsync(Prepared, epoch);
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
