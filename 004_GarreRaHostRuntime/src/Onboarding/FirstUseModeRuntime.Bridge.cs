using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Profiles;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The members the mode and online-review dispatchers call: each runs one mode operation at the
/// current revision and answers with the mode's observation, or null when the caller's session
/// stopped being current or the operation was refused.
/// </summary>
internal sealed partial class FirstUseModeRuntime
{
	/// <summary>The offline reads a mode-dispatcher answer was built from.</summary>
	internal sealed record OfflineReadModel(LocalProfileSnapshot? LocalProfile,
		OfflineAchievementDisplay? Achievements, FenlariaAchievementCatalog? Fenlaria);

	/// <summary>
	/// The offline model of the current offline revision, or null outside offline mode.
	/// </summary>
	internal OfflineReadModel? OfflineModel()
	{
		var observation = Current;
		if (observation is not { State: "offline" }) return null;
		return new(OfflineProfile(observation.Revision), OfflineAchievements(observation.Revision),
			OfflineFenlariaAchievements(observation.Revision));
	}

	/// <summary>
	/// The observation after any mode change that is running has finished.
	/// </summary>
	internal async Task<FirstUseModeObservation> ActionReadyObservation(CancellationToken token)
	{
		await _writer.WaitAsync(token).ConfigureAwait(false);
		try { return Current; }
		finally { _writer.Release(); }
	}

	/// <summary>
	/// Runs <paramref name="action"/> for the control generation the request was made at; any
	/// request but the mode read needs the offline account.
	/// </summary>
	internal async Task Demand(string name, Func<long, Task> action, CancellationToken token, Func<long> generation)
	{
		token.ThrowIfCancellationRequested();
		var attempt = ControlGeneration;
		if (attempt < 0 || generation() != attempt
			|| name != "onboarding.mode.read" && Current is not { State: "offline" })
			throw new InvalidOperationException("firstUse.context_changed");
		await action(attempt).ConfigureAwait(false);
	}

	/// <summary>
	/// The account dispatcher of the offline account, for the offline account-scoped reads.
	/// </summary>
	internal Task<AccountBridgeHostDispatcher?> PrepareOfflineAccountBridge(CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		return Task.FromResult(OfflineAccount is null ? null : new AccountBridgeHostDispatcher(_account));
	}

	internal Task<AccountBridgeHostDispatcher?> PrepareAccountBridge(CancellationToken token) =>
		PrepareOfflineAccountBridge(token);

	internal Task<FirstUseModeObservation?> OnlineReadAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, _ => Task.CompletedTask);

	/// <summary>
	/// Offline resumes its account; any other mode begins online setup, which first use allows only
	/// with evidence (a completed setup, startup-proven returning data or a local identity).
	/// </summary>
	internal Task<FirstUseModeObservation?> OnlineBeginAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision =>
		{
			if (Current.State == "offline") RequestResume(revision, Guid.NewGuid().ToString("N"));
			else if (!AllowsOnlineSelection) throw new LocalFirstUseException("firstUse.evidence_required");
			else RequestOnline(revision, Guid.NewGuid().ToString("N"));
			return Task.CompletedTask;
		});

	internal Task<FirstUseModeObservation?> OnlineLoginAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => AuthenticateOnlineCandidateAsync(revision, token));

	internal Task<FirstUseModeObservation?> OnlineResumeAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => ResumeOnlineCandidateAsync(revision, token));

	internal Task<FirstUseModeObservation?> OnlineReauthorizeAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => ReauthorizeOnlineCandidateAsync(revision, token));

	internal Task<FirstUseModeObservation?> OnlineReviewAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => ReadOnlineIdentityAsync(revision, token));

	/// <summary>
	/// Confirms the identity that the last review issued.
	/// </summary>
	internal Task<FirstUseModeObservation?> OnlineConfirmAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => _issuedIdentity is { } issued
			? ConfirmOnlineIdentityAsync(revision, issued.Key, token)
			: throw new LocalFirstUseException("firstUse.context_changed"));

	internal Task<FirstUseModeObservation?> OnlineCancelAsync(Func<bool> current, CancellationToken token) =>
		OnlineStep(current, token, revision => CancelOnlineAsync(revision, Guid.NewGuid().ToString("N"), token));

	private async Task<FirstUseModeObservation?> OnlineStep(Func<bool> current, CancellationToken token, Func<long, Task> step)
	{
		if (!current()) return null;
		try { await step(Current.Revision).ConfigureAwait(false); }
		catch (LocalFirstUseException) { return null; }
		token.ThrowIfCancellationRequested();
		return current() ? Current : null;
	}
}
