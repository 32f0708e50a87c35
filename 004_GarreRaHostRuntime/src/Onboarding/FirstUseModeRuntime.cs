using GarreRa.Core.Identity;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;
using System.Text.Json;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed partial class FirstUseModeRuntime
{
	/// <summary>
	/// One online commit, or an installed cancellation when IsCancellation is true. The constructor
	/// snapshots the pending choice, origin, graph, candidate, local scope and epoch. IsCurrent and
	/// WriteAndAdopt compare those snapshots with the runtime's live fields, so any later change is
	/// detected. Expected, Committed and ReturnedLocal record how far the store got, Completion
	/// carries the final observation, and PreserveSession tells CompleteCloseAsync whether to shut
	/// the candidate down with its session kept or to retire it.
	/// </summary>
	internal sealed class OnlineCommit
	{
		private readonly FirstUseModeRuntime _mode;
		private readonly AccountBridgeRuntime.PreparedFirstUseOnlineCandidate _candidate;
		private readonly LocalIdentityScope _local;
		private readonly FirstUseFenlariaIdentityFacts _bindingFacts;
		internal readonly FirstUseModeChoice Pending;
		internal readonly string OperationId;
		internal readonly FirstUseOnlineOrigin Origin;
		internal readonly AccountBridgeRuntime.FirstUseBusinessInstallation.OnlineGraph Graph;
		internal readonly long Epoch;
		internal readonly bool IsCancellation;
		/// <summary>
		/// Set inside WriteAndAdopt just before the store write. If the write throws,
		/// CompleteOnlineCommitAsync compares this value with the row it reads back to decide
		/// whether the write actually landed.
		/// </summary>
		internal volatile FirstUseModeChoice Expected;
		/// <summary>
		/// Non-null only after Adopt has run. HasInstalledOnlineAccount, LocalMode,
		/// ControlGeneration and ApplyLocalAsync treat a non-null value as proof that this commit
		/// installed an online account.
		/// </summary>
		internal volatile FirstUseModeChoice Committed;
		/// <summary>
		/// The choice written by ReturnFromOnline during a restore. A repeated restore reuses it
		/// instead of writing a second return row with a new operation id.
		/// </summary>
		internal volatile FirstUseModeChoice ReturnedLocal;
		/// <summary>
		/// Set only after sources and native state were restored while ownership still held. A
		/// commit with Committed null and this flag false makes LocalMode report unavailable.
		/// </summary>
		internal volatile bool LocalRestored;
		internal LocalIdentityScope CompletionLocalScope => _local;
		/// <summary>
		/// RunContinuationsAsynchronously keeps awaiting callers from running inline on the
		/// background thread that calls TrySetResult inside its finally block.
		/// </summary>
		internal readonly TaskCompletionSource<FirstUseModeObservation> Completion = new(
			TaskCreationOptions.RunContinuationsAsynchronously);
		/// <summary>
		/// Resolved once through TrySetResult. True asks CompleteCloseAsync to shut the candidate
		/// down while keeping its session; false lets RetireCandidateAsync decide.
		/// </summary>
		internal readonly TaskCompletionSource<bool> PreserveSession = new(
			TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>
		/// The local and bindingFacts arguments are null for account-only confirmations. IsCurrent
		/// then skips the local identity check, and Adopt creates no installed binding.
		/// </summary>
		internal OnlineCommit(FirstUseModeRuntime mode, FirstUseModeChoice pending, string operationId,
			FirstUseOnlineOrigin origin, AccountBridgeRuntime.FirstUseBusinessInstallation.OnlineGraph graph,
			AccountBridgeRuntime.PreparedFirstUseOnlineCandidate candidate, LocalIdentityScope local, long epoch,
			bool isCancellation = false, FirstUseFenlariaIdentityFacts bindingFacts = null)
		{
			_mode = mode;
			Pending = pending;
			OperationId = operationId;
			Origin = origin;
			Graph = graph;
			_candidate = candidate;
			_local = local;
			_bindingFacts = bindingFacts;
			Epoch = epoch;
			IsCancellation = isCancellation;
		}

		/// <summary>
		/// True only while every snapshot still matches the runtime: not closed, still the
		/// registered commit, same accepted choice, epoch, prepared candidate, store row and
		/// origin, no cancellation started, and the graph still live. Any exception from a store
		/// read counts as not current.
		/// </summary>
		internal bool IsCurrent()
		{
			try
			{
				return !_mode._closed && ReferenceEquals(_mode._onlineCommit, this)
					&& _mode._accepted == Pending
					&& Interlocked.Read(ref _mode._epoch) == Epoch
					&& ReferenceEquals(_mode._preparedOnline, _candidate)
					&& _mode._candidateCancel is null
					&& _mode.ModeStore.Read() == Pending
					&& _mode.ModeStore.ReadOnlineOrigin() == Origin
					&& (_local is null || _mode.CaptureLocalIdentity() == _local)
					&& Graph.IsLive;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Checks ownership and performs the store write plus adoption under `_onlineCommitGate`,
		/// so Close or an epoch bump cannot land between the check and the adoption. If `write`
		/// throws, Adopt is skipped and the exception reaches the caller with Expected already
		/// recorded.
		/// </summary>
		internal void WriteAndAdopt(FirstUseModeChoice next, Action write)
		{
			lock (_mode._onlineCommitGate)
			{
				if (_mode._closed || !ReferenceEquals(_mode._onlineCommit, this)
					|| Interlocked.Read(ref _mode._epoch) != Epoch || !Graph.IsLive)
					throw new LocalFirstUseException("firstUse.context_changed");
				Expected = next;
				write();
				Adopt(next);
			}
		}

		/// <summary>
		/// Publishes the written choice as accepted and drops any previous offline transition. When
		/// confirmed facts exist and match the local profile handle, it records a non-expiring
		/// installed binding tied to this commit. Resolving PreserveSession to true makes a later
		/// close shut the candidate down rather than retire it.
		/// </summary>
		internal void Adopt(FirstUseModeChoice value)
		{
			Committed = value;
			_mode._offline = null;
			Volatile.Write(ref _mode._accepted, value);
			if (_local is not null && _bindingFacts is not null
				&& Assess(_bindingFacts, _local.Profile.Handle) == "match")
				_mode._installedBinding = new(Guid.NewGuid().ToString("N"), this,
					Graph.Installation.Owner, value, _local, _bindingFacts, DateTimeOffset.MaxValue);
			PreserveSession.TrySetResult(true);
		}
	}

	/// <summary>
	/// Returned by CaptureGuideScope. It pairs the active profile with the control generation and
	/// mode revision observed at that moment.
	/// </summary>
	internal sealed record GuideScope(string ProfileId, long Generation, long ModeRevision);
	/// <summary>
	/// Compared with the result of CaptureLocalIdentity by record equality, so any change to the
	/// selected source or the active profile invalidates a scope that embeds it.
	/// </summary>
	internal sealed record LocalIdentityScope(LocalFirstUseSource Source, LocalDeviceProfile Profile);
	/// <summary>
	/// AccountOnly true means the review binds only the remote account. The Local value is then
	/// ignored by AssessScope and IsIdentityScopeCurrent.
	/// </summary>
	private sealed record IdentityScope(FirstUseModeChoice Pending,
		AccountBridgeRuntime Candidate, LocalIdentityScope Local, bool AccountOnly);
	/// <summary>
	/// Key is the confirmation key handed to the client. The review is valid in the half-open
	/// window from CreatedAt to ExpiresAt, which IssueReview sets two minutes apart.
	/// </summary>
	private sealed record IdentityReview(string Key, IdentityScope Scope, FirstUseFenlariaIdentityFacts Facts,
		DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

	/// <summary>
	/// Proof that an online-pending candidate started successfully for one revision. ReturnedLocal
	/// later uses it to check that the runtime came back to the local phase from exactly that
	/// origin and candidate.
	/// </summary>
	internal sealed class InstallationOrigin
	{
		private readonly FirstUseModeRuntime _mode;
		private readonly FirstUseOnlineOrigin _origin;
		private readonly Task<AccountBridgeRuntime> _started;
		private readonly long _epoch;

		private InstallationOrigin(FirstUseModeRuntime mode, FirstUseOnlineOrigin origin,
			Task<AccountBridgeRuntime> started, long epoch)
		{ _mode = mode; _origin = origin; _started = started; _epoch = epoch; }

		/// <summary>
		/// Returns null on any mismatch or exception. The epoch and the candidate task are read
		/// first and re-checked at the end, so a transition that starts in between yields null
		/// instead of a stale origin.
		/// </summary>
		internal static InstallationOrigin Capture(FirstUseModeRuntime mode, long revision)
		{
			try
			{
				var accepted = mode._accepted;
				var started = mode._candidateStart;
				long epoch = Interlocked.Read(ref mode._epoch);
				var origin = mode.ModeStore.ReadOnlineOrigin();
				if (accepted is null || accepted.Phase != "onlinePending"
					|| accepted.Revision != revision || !mode.HasConfirmedOnlineAccount(revision)
					|| started is null || !started.IsCompletedSuccessfully || origin is null
					|| !origin.CandidateStarted || !origin.IsFor(accepted)
					|| mode.ModeStore.Read() != accepted
					|| Interlocked.Read(ref mode._epoch) != epoch
					|| !ReferenceEquals(started, mode._candidateStart)) return null;
				return new(mode, origin, started, epoch);
			}
			catch { return null; }
		}

		/// <summary>
		/// Accepts only the choice written directly after the origin's pending one. For example,
		/// pending revision 4 requires accepted revision 5 in the origin local's phase. It then
		/// requires proof that the candidate was retired before returning Current's observation.
		/// </summary>
		internal FirstUseModeObservation ReturnedLocal(
			AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared)
		{
			try
			{
				var accepted = _mode._accepted;
				if (_mode._closed || accepted is null || accepted.Phase != _origin.Local.Phase
					|| accepted.Revision != _origin.Pending.Revision + 1
					|| _mode.ModeStore.Read() != accepted
					|| Interlocked.Read(ref _mode._epoch) != _epoch
					|| !ReferenceEquals(_mode._candidateStart, _started)
					|| (prepared is not null && !ReferenceEquals(prepared.Owner, _started.Result))) return null;
				// A successfully completed cancellation task whose result is true counts as
				// retirement.
				var cancellation = _mode._candidateCancel;
				bool retired = cancellation is { } completed
					&& completed.IsCompletedSuccessfully && completed.Result;
				if (!retired)
				{
					// Without a cancellation result, the installed commit counts instead: it must
					// have returned to this exact choice from the same origin and owner and have a
					// recovery exit.
					var installed = _mode._onlineCommit;
					retired = installed is not null && installed.ReturnedLocal == accepted
						&& installed.Origin == _origin
						&& ReferenceEquals(installed.Graph.Installation.Owner, _started.Result)
						&& FirstUseModeRuntime.HasOriginalRecoveryExit(installed);
				}
				// Current must still report the same revision in the local or offline state,
				// otherwise null is returned.
				var result = _mode.Current;
				return retired && result.Revision == accepted.Revision
					&& result.State is "local" or "offline" ? result : null;
			}
			catch
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Commit is null for cold bindings created by BindInstalledIdentity. ExpiresAt is MaxValue for
	/// bindings and two minutes ahead for pending installed reviews.
	/// </summary>
	private sealed record InstalledReview(string Key, OnlineCommit Commit,
		AccountBridgeRuntime Owner, FirstUseModeChoice Mode, LocalIdentityScope Local,
		FirstUseFenlariaIdentityFacts Facts, DateTimeOffset ExpiresAt);
	/// <summary>
	/// Moves an installed online commit to offline with two store writes: an offline-pending row
	/// stored in Pending, then the completed row stored in Completed. Ownership requires that this
	/// transition and its original commit are still registered and that the epoch has not moved.
	/// </summary>
	internal sealed class OfflineTransition
	{
		private FirstUseModeRuntime _mode;
		internal readonly OnlineCommit Original;
		internal readonly FirstUseModeChoice Online;
		internal readonly string OperationId;
		internal readonly long AccountGeneration;
		internal readonly long Epoch;
		internal readonly TaskCompletionSource<FirstUseModeObservation> Completion;
		internal volatile FirstUseModeChoice Pending;
		internal volatile FirstUseModeChoice Completed;
		internal volatile bool LocalRestored;

		public OfflineTransition(FirstUseModeRuntime mode, OnlineCommit original,
			FirstUseModeChoice online, string operationId, long accountGeneration, long epoch)
		{
			_mode = mode;
			Original = original;
			Online = online;
			OperationId = operationId;
			AccountGeneration = accountGeneration;
			Epoch = epoch;
			Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		internal bool OwnsTransition => !_mode._closed
			&& ReferenceEquals(_mode._offline, this) && ReferenceEquals(_mode._onlineCommit, Original)
			&& Interlocked.Read(ref _mode._epoch) == Epoch;

		/// <summary>
		/// Also requires that the installation owner's generation still equals the one the caller
		/// named when requesting offline.
		/// </summary>
		internal bool BeginCurrent() => OwnsTransition && _mode._accepted == Online
			&& _mode.ModeStore.Read() == Online && Original.Graph.IsLive
			&& Original.Graph.Installation.Owner.Generation == AccountGeneration;

		/// <summary>
		/// Physical exit means the owner kept its first-use session exit and the graph's native
		/// side has exited.
		/// </summary>
		internal bool HasPhysicalExit => Original.Graph.Installation.Owner.HasPreservedFirstUseSessionExit
			&& Original.Graph.HasNativeExit;

		/// <summary>
		/// Succeeds only after the pending write was adopted and the store still shows it, with the
		/// physical exit proven.
		/// </summary>
		internal bool CompleteCurrent()
		{
			if (!OwnsTransition) return false;
			var pending = Pending;
			return pending is not null && _mode._accepted == pending
				&& _mode.ModeStore.Read() == pending && HasPhysicalExit;
		}

		/// <summary>
		/// The guard depends on the phase being written. The offline-pending write needs a live
		/// graph, while the completing write needs the physical exit.
		/// </summary>
		internal void WriteAndAdopt(FirstUseModeChoice next, Action write)
		{
			lock (_mode._onlineCommitGate)
			{
				if (!OwnsTransition || (next.Phase == "offlinePending"
					? !Original.Graph.IsLive : !HasPhysicalExit))
					throw new LocalFirstUseException("firstUse.context_changed");
				write();
				if (next.Phase == "offlinePending") Pending = next; else Completed = next;
				Volatile.Write(ref _mode._accepted, next);
			}
		}
	}

	/// <summary>
	/// Root-account counterpart of OfflineTransition, used when no online commit exists. Liveness,
	/// exit and session preservation come from the native callbacks captured for one generation and
	/// context.
	/// </summary>
	internal sealed class RootOfflineTransition
	{
		private FirstUseModeRuntime _mode;
		internal readonly FirstUseModeChoice Online;
		internal readonly string OperationId;
		internal readonly NativeAccountRuntimeBinding Native;
		internal readonly NativeAccountRuntimeBinding.RootOfflineCallbacks Callbacks;
		internal readonly long Epoch;
		internal readonly TaskCompletionSource<FirstUseModeObservation> Completion;
		internal volatile FirstUseModeChoice Pending;
		internal volatile FirstUseModeChoice Completed;
		internal volatile bool LocalRestored;

		public RootOfflineTransition(FirstUseModeRuntime mode, FirstUseModeChoice online,
			string operationId, NativeAccountRuntimeBinding native,
			NativeAccountRuntimeBinding.RootOfflineCallbacks callbacks, long epoch)
		{
			_mode = mode;
			Online = online;
			OperationId = operationId;
			Native = native;
			Callbacks = callbacks;
			Epoch = epoch;
			Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		/// <summary>
		/// Ownership additionally requires that no online commit exists, which keeps the two
		/// offline paths apart.
		/// </summary>
		internal bool OwnsTransition => !_mode._closed && ReferenceEquals(_mode._rootOffline, this)
			&& Interlocked.Read(ref _mode._epoch) == Epoch && _mode._onlineCommit is null;

		internal bool BeginCurrent() => OwnsTransition && _mode._accepted == Online
			&& _mode.ModeStore.Read() == Online && Callbacks.IsLive;

		/// <summary>
		/// True only when the callbacks report an exit and the root account holds a preserved
		/// session exit for the same generation and context.
		/// </summary>
		internal bool HasPhysicalExit => Callbacks.HasExited
			&& Callbacks.Root.HasPreservedRootSessionExit(Callbacks.Generation, Callbacks.Context);

		internal bool CompleteCurrent()
		{
			if (!OwnsTransition) return false;
			var pending = Pending;
			return pending is not null && _mode._accepted == pending
				&& _mode.ModeStore.Read() == pending && HasPhysicalExit;
		}

		/// <summary>
		/// Same phase-dependent guard as OfflineTransition.WriteAndAdopt, but with callback
		/// liveness for the pending write and the root's physical exit for the completing write.
		/// </summary>
		internal void WriteAndAdopt(FirstUseModeChoice next, Action write)
		{
			lock (_mode._onlineCommitGate)
			{
				if (!OwnsTransition || (next.Phase == "offlinePending"
					? !Callbacks.IsLive : !HasPhysicalExit))
					throw new LocalFirstUseException("firstUse.context_changed");
				write();
				if (next.Phase == "offlinePending") Pending = next; else Completed = next;
				Volatile.Write(ref _mode._accepted, next);
			}
		}
	}

	/// <summary>
	/// Guards registration of transition objects, installation of commits, adoption of written
	/// choices and completion-receipt commits.
	/// </summary>
	private readonly object _onlineCommitGate = new();
	private volatile OnlineCommit _onlineCommit;
	/// <summary>
	/// The largest generation returned by ObserveNativeControlGeneration, so ControlGeneration does
	/// not report a smaller value than one it reported before.
	/// </summary>
	private long _controlHighWater;
	private FirstUseModeStore _modeStore;
	private LocalFirstUseStore _identities;
	private AccountBridgeRuntime _account;
	private bool _deviceOnly;
	/// <summary>
	/// When null, BuildCandidateAsync falls back to the account's own candidate constructor.
	/// </summary>
	private Func<FirstUseOnlineCandidateIntent, CancellationToken, Task<AccountBridgeRuntime>> _candidateFactory;

	/// <summary>
	/// Returns null rather than a task when no prepared candidate, successful start, confirmed
	/// identity or installed graph exists. CancelOnlineAsync then falls back to plain retirement.
	/// On success the writer stays held, and CompleteInstalledCancellationAsync releases it.
	/// </summary>
	private Task<FirstUseModeObservation> BeginInstalledCancellation(FirstUseModeChoice pending,
		string operationId, FirstUseOnlineOrigin origin)
	{
		var candidate = _preparedOnline;
		if (candidate is null || _candidateStart is not { IsCompletedSuccessfully: true } started
			|| _confirmedIdentity is not { } confirmed) return null;
		var graph = started.Result.CaptureInstalledFirstUseGraph(this, candidate);
		if (graph is null) return null;
		var installedCancellation = new OnlineCommit(this, pending, operationId, origin, graph,
			candidate, confirmed.Scope.Local, Interlocked.Read(ref _epoch), true);
		// Re-checks under the lock that no other commit was registered and the prepared candidate
		// is unchanged before this cancellation takes ownership.
		lock (_onlineCommitGate)
		{
			if (_closed || _onlineCommit is not null || _accepted != pending
				|| !ReferenceEquals(_preparedOnline, candidate))
				throw new LocalFirstUseException("firstUse.context_changed");
			_onlineCommit = installedCancellation;
			_changing = true;
			// PreserveSession is resolved immediately, to true only when the origin was offline,
			// so a close during this cancellation keeps that offline session.
			installedCancellation.PreserveSession.TrySetResult(origin.Local.Phase == "offline");
		}
		_ = CompleteInstalledCancellationAsync(installedCancellation);
		return installedCancellation.Completion.Task;
	}

	/// <summary>
	/// Task.Yield lets CancelOnlineAsync return the completion task before the restore starts. If
	/// the restore throws, the observation stays recoveryRequired at the pending revision.
	/// </summary>
	private async Task CompleteInstalledCancellationAsync(OnlineCommit cancellation)
	{
		await Task.Yield();
		var result = new FirstUseModeObservation("recoveryRequired",
			cancellation.Pending.Revision);
		try
		{
			result = await RestoreAfterOnlineWriteFailureAsync(
				cancellation).ConfigureAwait(false);
		}
		catch { }
		finally
		{
			// Runs whatever the restore did, releasing the writer held since CancelOnlineAsync and
			// publishing the result to every observer.
			_changing = false;
			_writer.Release();
			cancellation.Completion.TrySetResult(result);
		}
	}

	/// <summary>
	/// Repeated calls return the same `_candidateCancel` task. The first call sets `_closed`, bumps
	/// the epoch so snapshot checks fail, and drops all review and preparation state under the
	/// lock.
	/// </summary>
	private Task<bool> CloseOnlineOwner()
	{
		TaskCompletionSource<bool> completion = null;
		Task<AccountBridgeRuntime> candidate;
		OnlineCommit installedCancellation;
		OfflineTransition offlineTransition;
		lock (_onlineCommitGate)
		{
			if (_closed) return _candidateCancel;
			_closed = true;
			Interlocked.Increment(ref _epoch);
			_issuedIdentity = null; _confirmedIdentity = null; _preparedOnline = null;
			candidate = _candidateStart;
			installedCancellation = _onlineCommit;
			offlineTransition = _offline;
			// With no candidate but an active root offline transition, the close result waits for
			// that transition and reports its physical exit.
			if (candidate is null && _rootOffline is { } root && _candidateCancel is null)
				_candidateCancel = CloseRootOfflineAsync(root);
			// A started candidate with no cancellation yet gets a new completion task, which
			// CompleteCloseAsync resolves.
			if (candidate is not null && _candidateCancel is null)
			{
				completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
				_candidateCancel = completion.Task;
			}
		}
		// Runs outside the lock so cancellation callbacks do not execute while `_onlineCommitGate`
		// is held.
		CancelCandidateLifetime();
		if (completion is not null)
			_ = CompleteCloseAsync(candidate, installedCancellation, offlineTransition, completion);
		return _candidateCancel;
	}

	/// <summary>
	/// Waits for the root offline transition to finish, then reports whether the callbacks show a
	/// preserved exit.
	/// </summary>
	private static async Task<bool> CloseRootOfflineAsync(RootOfflineTransition transition)
	{
		await transition.Completion.Task.ConfigureAwait(false);
		return transition.HasPhysicalExit;
	}

	/// <summary>
	/// If a commit exists, waits for its PreserveSession decision, then either shuts the candidate
	/// down keeping its session or retires it. The finally block waits for the commit's and the
	/// offline transition's completions, so the close result appears only after those background
	/// tasks have finished.
	/// </summary>
	private static async Task CompleteCloseAsync(Task<AccountBridgeRuntime> candidate,
		OnlineCommit commit, OfflineTransition offline, TaskCompletionSource<bool> completion)
	{
		try
		{
			bool preserve = commit is not null && await commit.PreserveSession.Task.ConfigureAwait(false);
			bool exited;
			try
			{
				exited = preserve
					? await (await candidate.ConfigureAwait(false)).ShutdownFirstUseOnlineCandidateAsync()
						.ConfigureAwait(false)
					: await RetireCandidateAsync(candidate).ConfigureAwait(false);
			}
			finally
			{
				if (commit is not null) await commit.Completion.Task.ConfigureAwait(false);
				if (offline is not null) await offline.Completion.Task.ConfigureAwait(false);
			}
			completion.TrySetResult(exited);
		}
		catch (Exception ex)
		{
			completion.TrySetException(ex);
		}
	}

	/// <summary>
	/// True for a device-only runtime whose account is stopped and which holds no candidate or
	/// commit in memory, while the store records a started candidate for the accepted
	/// online-pending choice.
	/// </summary>
	internal bool HasColdOnlinePending
	{
		get
		{
			if (_closed || !_deviceOnly || !_account.IsDeviceOnlyFirstUseStopped || _candidateStart is not null
				|| _onlineCommit is not null || _accepted is not { Phase: "onlinePending" } accepted
				|| _modeStore.ReadOnlineOrigin() is not { CandidateStarted: true } origin) return false;
			return origin.IsFor(accepted);
		}
	}

	/// <summary>
	/// Returns from that stored online-pending state to the local phase once the recorded owner has
	/// exited.
	/// </summary>
	internal async Task<FirstUseModeObservation> RecoverColdOnlineAsync(long revision,
		string operationId, CancellationToken token = default)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		// WaitAsync with a zero timeout either takes the writer at once or fails, so concurrent
		// requests get operation_in_progress instead of queuing.
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var pending = _accepted;
			var origin = _modeStore.ReadOnlineOrigin();
			// The operation id must differ from the pending row's, because the store write below
			// records a new choice under this id.
			if (!HasColdOnlinePending || pending is null || pending.Revision != revision
				|| pending.OperationId == operationId || _modeStore.Read() != pending
				|| origin?.IsFor(pending) != true || !LocalMode().Active)
				throw new LocalFirstUseException("firstUse.context_changed");
			// An owner that has not exited leaves the row untouched and reports recoveryRequired
			// in local mode.
			if (origin.Owner.ReadExit() != "exited")
				return new("recoveryRequired", pending.Revision, "local", true);
			token.ThrowIfCancellationRequested();
			// The predicate passed to ReturnFromOnline re-checks every precondition, including the
			// owner's exit and cancellation of the token.
			_accepted = _modeStore.ReturnFromOnline(pending, operationId, () => !_closed
				&& !token.IsCancellationRequested && _deviceOnly && _account.IsDeviceOnlyFirstUseStopped
				&& _candidateStart is null && _onlineCommit is null && _accepted == pending
				&& _modeStore.ReadOnlineOrigin() == origin && origin.Owner.ReadExit() == "exited"
				&& LocalMode().Active);
			_issuedIdentity = null;
			_confirmedIdentity = null;
			_preparedOnline = null;
			// When both the new choice and the origin are offline, the retained offline account is
			// carried over from the origin revision to the new one.
			if (_accepted.Phase == "offline"
				&& origin.Local.Phase == "offline")
				_account.ReturnOfflineAccount(origin.Local.Revision, _accepted.Revision, () =>
					!_closed && _modeStore.Read() == _accepted && LocalMode().Active);
			return Current;
		}
		finally { _writer.Release(); }
	}
	private FirstUseModeStore ModeStore => _modeStore;

	/// <summary>
	/// Exceptions from binding collapse to false.
	/// </summary>
	internal bool HasInstalledOnlineForCompletion
	{
		get
		{
			try { return InstalledIdentityBound; }
			catch { return false; }
		}
	}

	/// <summary>
	/// A retry with the same revision, operation id and installation observes the running commit's
	/// task. Any other request while a commit exists is rejected.
	/// </summary>
	internal Task<FirstUseModeObservation> CommitOnlineAsync(long revision, string operationId,
		AccountBridgeRuntime.FirstUseBusinessInstallation installation, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(installation);
		token.ThrowIfCancellationRequested();
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (_onlineCommit is { } active)
		{
			if (active.Pending.Revision != revision || active.OperationId != operationId
				|| !ReferenceEquals(active.Graph.Installation, installation))
				throw new LocalFirstUseException("firstUse.context_changed");
			return Observe(active.Completion.Task, token);
		}
		if (!_writer.Wait(0))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		// On any failure before the background task starts, the catch releases the writer. On
		// success the writer stays held until CompleteOnlineCommitAsync finishes.
		try
		{
			var pending = _accepted;
			var candidate = _preparedOnline;
			var confirmed = _confirmedIdentity;
			var origin = _modeStore.ReadOnlineOrigin();
			// Requires the confirmed review for exactly this pending row and started candidate.
			// For non-account-only scopes, the current local identity must also still equal the
			// one confirmed; `&&` binds before `||` in that clause.
			if (_closed || _changing || pending is null || pending.Phase != "onlinePending"
				|| pending.Revision != revision || pending.OperationId == operationId
				|| _modeStore.Read() != pending || candidate is null || confirmed is null
				|| origin is null || !origin.CandidateStarted || !origin.IsFor(pending)
				|| confirmed.Scope.Pending != pending
				|| !confirmed.Scope.AccountOnly
					&& CaptureLocalIdentity()
						!= confirmed.Scope.Local
				|| _candidateCancel is not null
				|| _candidateStart is not { IsCompletedSuccessfully: true } started
				|| !ReferenceEquals(started.Result, installation.Owner)
				|| !ReferenceEquals(confirmed.Scope.Candidate, installation.Owner))
				throw new LocalFirstUseException("firstUse.context_changed");
			// The graph must be rooted at this runtime's account, otherwise the request is
			// rejected with mode_receipt_required.
			var graph = installation.CaptureOnlineGraph(this, candidate);
			if (graph is null || !ReferenceEquals(graph.Root, _account))
				throw new LocalFirstUseException("firstUse.mode_receipt_required");
			// Account-only confirmations pass null local scope and facts, so the commit checks no
			// local identity and installs no binding.
			var commit = new OnlineCommit(this, pending, operationId, origin, graph, candidate,
				confirmed.Scope.AccountOnly ? null : confirmed.Scope.Local, Interlocked.Read(ref _epoch), false,
				confirmed.Scope.AccountOnly ? null : confirmed.Facts);
			// Re-checks close, any existing commit and the prepared candidate under the lock
			// before publishing the commit and setting `_changing`.
			lock (_onlineCommitGate)
			{
				if (_closed || _onlineCommit is not null || !ReferenceEquals(_preparedOnline, candidate))
					throw new LocalFirstUseException("firstUse.context_changed");
				_onlineCommit = commit;
				_changing = true;
			}
			_ = CompleteOnlineCommitAsync(commit);
			return Observe(commit.Completion.Task, token);
		}
		catch
		{
			_writer.Release();
			throw;
		}
	}

	/// <summary>
	/// Cancelling the token abandons only the caller's wait. The background work keeps running, and
	/// a retry can observe it again.
	/// </summary>
	private static Task<FirstUseModeObservation> Observe(Task<FirstUseModeObservation> work,
		CancellationToken token) => token.CanBeCanceled ? work.WaitAsync(token) : work;

	/// <summary>
	/// After a yield, hands the commit to the store. If that throws, the row read back decides what
	/// happens next: the expected row is adopted, the unchanged pending row leads to a full
	/// restore, and anything else shuts the candidate down and reports recovery.
	/// </summary>
	private async Task CompleteOnlineCommitAsync(OnlineCommit commit)
	{
		await Task.Yield();
		var result = new FirstUseModeObservation("recoveryRequired", commit.Pending.Revision);
		try
		{
			try { _modeStore.CompleteOnline(commit); }
			catch
			{
				FirstUseModeChoice observed = null;
				try { observed = _modeStore.Read(); }
				catch { }
				var expected = commit.Expected;
				// Case one: the store holds the exact expected row, so the write landed and is
				// adopted.
				if (expected is not null && observed == expected)
				{
					// The store returned the exact receipt after SQLite confirmed; do not roll back.
					lock (_onlineCommitGate) commit.Adopt(expected);
				}
				else if (observed == commit.Pending)
				{
					// Case two: the store still holds the pending row. The session is kept only
					// for an offline origin, then local state is restored.
					commit.PreserveSession.TrySetResult(commit.Origin.Local.Phase == "offline");
					result = await RestoreAfterOnlineWriteFailureAsync(commit).ConfigureAwait(false);
					return;
				}
				else
				{
					// Case three: the row is neither expected nor pending. The session is
					// preserved, the candidate is shut down, and recovery is reported at whatever
					// revision is now accepted.
					commit.PreserveSession.TrySetResult(true);
					_preparedOnline = null;
					CancelCandidateLifetime();
					await commit.Graph.Installation.Owner.ShutdownFirstUseOnlineCandidateAsync()
						.ConfigureAwait(false);
					result = new("recoveryRequired", _accepted?.Revision ?? commit.Pending.Revision);
					return;
				}
			}
			result = new("online", commit.Committed.Revision, "online");
		}
		catch
		{
			// An unexpected failure keeps the session when something was committed or the origin
			// was offline.
			commit.PreserveSession.TrySetResult(commit.Committed is not null
				|| commit.Origin.Local.Phase == "offline");
			result = new("recoveryRequired", _accepted?.Revision ?? commit.Pending.Revision);
		}
		finally
		{
			// Clears `_changing`, releases the writer taken in CommitOnlineAsync and publishes the
			// observation.
			_changing = false;
			_writer.Release();
			commit.Completion.TrySetResult(result);
		}
	}

	/// <summary>
	/// Undoes a failed or cancelled online commit in order. It drops the review state, ends the
	/// candidate session, writes a return-from-online row and restores local sources and native
	/// state. Each step is guarded so that a close, a new commit or a moved store row ends with
	/// recoveryRequired.
	/// </summary>
	private async Task<FirstUseModeObservation> RestoreAfterOnlineWriteFailureAsync(OnlineCommit commit)
	{
		_issuedIdentity = null; _confirmedIdentity = null; _preparedOnline = null;
		CancelCandidateLifetime();
		// An offline origin keeps the session and shuts the candidate down. Otherwise the whole
		// installation is retired.
		bool retained = commit.Origin.Local.Phase == "offline";
		bool sessionRetired = retained
			? await commit.Graph.Installation.Owner.ShutdownFirstUseOnlineCandidateAsync()
				.ConfigureAwait(false)
			: await commit.Graph.Installation.RetireAsync().ConfigureAwait(false);
		// Requires the session exit and that the store still holds either the earlier return row
		// or the pending row with the same origin.
		if (!sessionRetired || _closed || _modeStore.Read() != (commit.ReturnedLocal ?? commit.Pending)
			|| _modeStore.ReadOnlineOrigin() != commit.Origin)
			return new("recoveryRequired", _accepted?.Revision ?? commit.Pending.Revision);
		// Ownership test reused by the store write and the account return. It requires the same
		// commit and epoch, a proven recovery exit and an unchanged origin.
		bool StillOwned() => !_closed && _onlineCommit == commit
			&& Interlocked.Read(ref _epoch) == commit.Epoch
			&& HasOriginalRecoveryExit(commit) && _modeStore.ReadOnlineOrigin() == commit.Origin;
		// Reuses ReturnedLocal from an earlier attempt, so a repeated restore after a partial
		// failure writes no second row.
		var local = commit.ReturnedLocal ?? _modeStore.ReturnFromOnline(commit.Pending,
			Guid.NewGuid().ToString("N"), StillOwned);
		commit.ReturnedLocal = local;
		_accepted = local;
		if (retained) _account.ReturnOfflineAccount(commit.Origin.Local.Revision, local.Revision,
			() => StillOwned() && _modeStore.Read() == local);
		// Sources already current for the epoch are reused. Otherwise they are restored from the
		// graph's captured sources before native state is restored.
		bool sourcesOwned = _account.HasCurrentFirstUseLocalSources(commit.Epoch)
			|| await _account.RestoreFirstUseLocalSourcesAsync(commit.Graph.Sources, commit.Epoch)
				.ConfigureAwait(false);
		bool nativeRestored = sourcesOwned && await commit.Graph.RestoreNativeAsync(commit.Epoch)
			.ConfigureAwait(false);
		if (!nativeRestored || !StillOwned())
			return new("recoveryRequired", local.Revision);
		commit.LocalRestored = true;
		// A completed offline transition that pointed at the origin's offline row is moved to the
		// new row, so LocalMode's offline checks match it.
		if (retained && _offline is { LocalRestored: true } completedOffline
			&& completedOffline.Completed == commit.Origin.Local)
			completedOffline.Completed = local;
		if (retained && _rootOffline is { LocalRestored: true } completedRoot
			&& completedRoot.Completed == commit.Origin.Local
			&& completedRoot.HasPhysicalExit)
			completedRoot.Completed = local;
		return new(local.Phase, local.Revision, "local", true);
	}

	/// <summary>
	/// A recovery exit is either a completed candidate exit, or for an offline origin, a preserved
	/// session exit plus the native exit.
	/// </summary>
	private static bool HasOriginalRecoveryExit(OnlineCommit commit) =>
		commit.Graph.Installation.HasCompletedCandidateExit
		|| (commit.Origin.Local.Phase == "offline"
			&& commit.Graph.Installation.Owner.HasPreservedFirstUseSessionExit
			&& commit.Graph.HasNativeExit);

	/// <summary>
	/// True only for a commit that returned to offline in the given epoch with a recovery exit, and
	/// only while reconstruction of local sources is allowed.
	/// </summary>
	internal bool OwnsPreservedResumeInstallation(
		AccountBridgeRuntime.FirstUseBusinessInstallation installation, long epoch)
	{
		var installed = _onlineCommit;
		return installed is { ReturnedLocal.Phase: "offline" }
			&& installed.Epoch == epoch
			&& ReferenceEquals(installed.Graph.Installation, installation)
			&& HasOriginalRecoveryExit(installed)
			&& AllowsLocalSourceReconstruction(epoch);
	}

	/// <summary>
	/// For offline, any one of four proofs allows reconstruction: a finished root transition, a
	/// returned failed commit, a finished offline transition, or an idle runtime whose LocalMode is
	/// active in this epoch. For local, the proof is a returned commit whose candidate exited, or
	/// the same idle-mode test.
	/// </summary>
	internal bool AllowsLocalSourceReconstruction(long epoch)
	{
		try
		{
			if (_closed || Interlocked.Read(ref _epoch) != epoch
				|| _accepted is not { } accepted || _modeStore.Read() != accepted) return false;
			if (accepted.Phase == "offline")
				return (_rootOffline is { } root && root.Completed == accepted
					&& root.Epoch == epoch && root.HasPhysicalExit)
					|| (_onlineCommit is { } failed && failed.ReturnedLocal == accepted
						&& failed.Epoch == epoch && HasOriginalRecoveryExit(failed))
					|| (_offline is { } transition && transition.Completed == accepted
						&& transition.Epoch == epoch && transition.HasPhysicalExit)
					|| (!_changing && LocalMode() == (true, epoch));
			if (accepted.Phase != "local") return false;
			var online = _onlineCommit;
			return online?.ReturnedLocal == accepted
				&& online.Epoch == epoch
				&& online.Graph.Installation.HasCompletedCandidateExit
				|| (!_changing && LocalMode() == (true, epoch));
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Returns -1 once closed. A committed online commit reports the larger of the root and owner
	/// generations, so root 3 and owner 5 give 5. The value then passes through the high-water
	/// mark.
	/// </summary>
	internal long ControlGeneration
	{
		get
		{
			if (_closed) return -1;
			var commit = _onlineCommit;
			long observed = commit?.Committed is not null
				? Math.Max(_account.Generation, commit.Graph.Installation.Owner.Generation)
				: _account.Generation;
			return ObserveNativeControlGeneration(observed);
		}
	}

	/// <summary>
	/// Compare-and-swap loop that raises the high-water mark. With high 5, observing 4 returns 5;
	/// observing 7 stores 7 and returns 7. The closed flag is re-read after the loop, so a
	/// concurrent close reports -1.
	/// </summary>
	internal long ObserveNativeControlGeneration(long observed)
	{
		if (_closed) return -1;
		long high;
		do
		{
			high = Interlocked.Read(ref _controlHighWater);
		} while (observed > high && Interlocked.CompareExchange(ref _controlHighWater,
			observed, high) != high);
		return _closed ? -1 : Math.Max(high, observed);
	}

	/// <summary>
	/// Only one mode writer at a time. Callers acquire it with a zero timeout, so a second request
	/// fails with operation_in_progress instead of waiting.
	/// </summary>
	private readonly SemaphoreSlim _writer = new(1, 1);
	/// <summary>
	/// In-memory copy of the last accepted mode row. Almost every check compares it with a fresh
	/// store read before acting.
	/// </summary>
	private FirstUseModeChoice _accepted;
	/// <summary>
	/// Stop facts from ApplyLocalAsync. LocalMode accepts local mode on a non-device-only runtime
	/// only when these show a fully stopped session.
	/// </summary>
	private LocalAccountStopObservation _stop;
	/// <summary>
	/// Incremented by close, by local apply and recovery, and by each offline transition. Fences
	/// and transitions capture it, so any bump invalidates them.
	/// </summary>
	private long _epoch;
	/// <summary>
	/// True while a mode change owns the runtime. LocalMode and the read fences report unavailable
	/// during it.
	/// </summary>
	private volatile bool _changing;
	private volatile bool _closed;

	/// <summary>
	/// DeviceNetwork starts as Unavailable and is replaced by Initialize with an admission
	/// predicate based on Current.
	/// </summary>
	public FirstUseModeRuntime(FirstUseModeStore store, LocalFirstUseStore identities,
		AccountBridgeRuntime account, bool deviceOnly,
		Func<FirstUseOnlineCandidateIntent, CancellationToken, Task<AccountBridgeRuntime>> candidateFactory = null,
		TimeProvider time = null)
	{
		_modeStore = store;
		_identities = identities;
		_account = account;
		_deviceOnly = deviceOnly;
		_candidateFactory = candidateFactory;
		DeviceNetwork = DeviceNetworkAdmission.Unavailable;
		_identityTime = time ?? TimeProvider.System;
		_coldBindingGate = new();
		_onlineGenerations = new();
	}

	/// <summary>
	/// Revision and generation of the last explicit game identity command; -1 means none.
	/// HasExplicitGameIdentityReview compares both.
	/// </summary>
	private long _gameIdentityReviewRevision = -1;
	private long _gameIdentityReviewGeneration = -1;
	private volatile AccountBridgeRuntime.PreparedFirstUseOnlineCandidate _preparedOnline;
	/// <summary>
	/// True from the moment handoff preparation starts until it ends. A second preparation and the
	/// identity views treat it as an operation in progress.
	/// </summary>
	private volatile bool _handoffPreparing;
	/// <summary>
	/// Serializes identity reads, confirmations and game identity commands. It is taken with a zero
	/// timeout, so overlapping calls fail with operation_in_progress.
	/// </summary>
	private readonly SemaphoreSlim _identityGate = new(1, 1);
	private readonly TimeProvider _identityTime;
	private volatile IdentityReview _issuedIdentity;
	private volatile IdentityReview _confirmedIdentity;
	/// <summary>
	/// Pending installed-account review with a two-minute key. ReviewInstalledIdentityAsync
	/// consumes it on each call.
	/// </summary>
	private volatile InstalledReview _installedReview;
	private volatile InstalledReview _installedBinding;
	private volatile OfflineTransition _offline;
	/// <summary>
	/// Single-flight task for the online candidate. Staging creates it once, and requests for
	/// local, online or resume reset it to null.
	/// </summary>
	private volatile Task<AccountBridgeRuntime> _candidateStart;
	/// <summary>
	/// Once non-null, most online operations treat the context as changed. CloseOnlineOwner returns
	/// it as the close result.
	/// </summary>
	private volatile Task<bool> _candidateCancel;
	private volatile CancellationTokenSource _candidateLifetime;
	private readonly AccountGenerationSequence _onlineGenerations;
	private volatile RootOfflineTransition _rootOffline;

	/// <summary>
	/// Cancelling can surface an ObjectDisposedException or AggregateException from the source or
	/// its callbacks. Both are ignored so that teardown continues.
	/// </summary>
	private void CancelCandidateLifetime()
	{
		try { _candidateLifetime?.Cancel(); }
		catch (ObjectDisposedException) { }
		catch (AggregateException) { }
	}

	/// <summary>
	/// Starts the candidate once per pending row. The first call durably marks the candidate as
	/// started in the store, then starts background delivery. The writer is released before
	/// awaiting the candidate, so other requests are not blocked while it is built.
	/// </summary>
	internal async Task<AccountBridgeRuntime> StageOnlineCandidateAsync(long revision,
		CancellationToken token = default)
	{
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		Task<AccountBridgeRuntime> started;
		AccountBridgeRuntime candidate;
		try
		{
			var pending = _accepted;
			if (_closed || pending is null || pending.Phase != "onlinePending"
				|| pending.Revision != revision || _modeStore.Read() != pending
				|| !LocalMode().Active || _candidateCancel is not null)
				throw new LocalFirstUseException("firstUse.context_changed");
			if (_candidateStart is null)
			{
				// The store is marked before anything starts, which is why HasColdOnlinePending
				// can later see a started candidate that no runtime instance holds.
				_modeStore.MarkOnlineCandidateStarted(pending, () => !_closed && LocalMode().Active);
				_onlineGenerations.Observe(_account.Generation);
				var intent = OnlineIntent(pending);
				var lifetime = new CancellationTokenSource();
				var completion = new TaskCompletionSource<AccountBridgeRuntime>(
					TaskCreationOptions.RunContinuationsAsynchronously);
				// If close won the race, the new lifetime source is disposed here, because close
				// would not cancel it.
				lock (_onlineCommitGate)
				{
					if (_closed)
					{
						lifetime.Dispose();
						throw new LocalFirstUseException("firstUse.context_changed");
					}
					_candidateLifetime = lifetime;
					_candidateStart = completion.Task;
				}
				_ = DeliverOnlineCandidateAsync(intent, lifetime.Token, completion);
			}
			started = _candidateStart;
		}
		finally { _writer.Release(); }
		// The token cancels only this wait. The candidate build continues under its own lifetime
		// token.
		candidate = await started.WaitAsync(token).ConfigureAwait(false);
		// After the await, the candidate is re-validated against the current intent, since a
		// cancellation or close may have happened during the build.
		if (_closed || _candidateCancel is not null
			|| !candidate.IsFirstUseOnlineCandidateFor(OnlineIntent(_accepted)))
			throw new LocalFirstUseException("firstUse.context_changed");
		return candidate;
	}

	/// <summary>
	/// The yield keeps the factory from running synchronously on the staging caller's stack.
	/// </summary>
	private async Task<AccountBridgeRuntime> BuildCandidateAsync(
		FirstUseOnlineCandidateIntent intent, CancellationToken token)
	{
		await Task.Yield();
		return await (_candidateFactory ?? _account.ConstructFirstUseOnlineCandidateAsync)(intent, token)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Maps the build outcome onto the shared completion: cancellation becomes a cancelled task,
	/// and any other exception a faulted one.
	/// </summary>
	private async Task DeliverOnlineCandidateAsync(
		FirstUseOnlineCandidateIntent intent, CancellationToken token,
		TaskCompletionSource<AccountBridgeRuntime> completion)
	{
		try
		{
			var candidate = await BuildCandidateAsync(intent, token).ConfigureAwait(false);
			completion.TrySetResult(candidate);
		}
		catch (OperationCanceledException exception)
		{
			completion.TrySetCanceled(exception.CancellationToken);
		}
		catch (Exception exception)
		{
			completion.TrySetException(exception);
		}
	}

	/// <summary>
	/// Single-flight FENLARIA authentication for the live Stage-0 owner. The candidate cannot surface
	/// health, profiles, or business callbacks until box 9 installation.
	/// </summary>
	internal async Task<bool> AuthenticateOnlineCandidateAsync(long revision, CancellationToken token)
	{
		var candidate = await StageOnlineCandidateAsync(revision, token).ConfigureAwait(false);
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			// A sealed authentication returns false without dispatching another login.
			if (candidate.FirstUseAuthenticationSealed) return false;
			// A candidate that retains a session must go through the resume path instead of a new
			// login.
			if (candidate.RetainsFirstUseSession)
				throw new LocalFirstUseException("firstUse.resume_required");
			// Any earlier review is cleared because a new login makes its facts stale.
			_issuedIdentity = null; _confirmedIdentity = null;
			if (_closed || _candidateCancel is not null || _accepted is not { } pending
				|| pending.Revision != revision || !LocalMode().Active
				|| !candidate.IsFirstUseOnlineCandidateFor(OnlineIntent(pending)))
				throw new LocalFirstUseException("firstUse.context_changed");
			var envelope = BridgeEnvelope.Request("account.login", Guid.NewGuid().ToString("N"),
				candidate.Generation, new { schemaVersion = 1 });
			var batch = await candidate.DispatchAsync(envelope, token).ConfigureAwait(false);
			// Success needs an ok response without error, with the runtime still open, not
			// cancelling, in active local mode and holding the same candidate.
			return batch.Response.Status == "ok" && batch.Response.Error is null
				&& !_closed && _candidateCancel is null && LocalMode().Active
				&& candidate.IsFirstUseOnlineCandidateFor(OnlineIntent(pending));
		}
		finally { _identityGate.Release(); }
	}

	/// <summary>
	/// An installed cancellation with the same revision and operation id is observed again instead
	/// of starting a new one.
	/// </summary>
	internal async Task<FirstUseModeObservation> CancelOnlineAsync(long revision,
		string operationId, CancellationToken token = default)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (_onlineCommit is { IsCancellation: true } retryable)
		{
			if (retryable.Pending.Revision != revision || retryable.OperationId != operationId)
				throw new LocalFirstUseException("firstUse.context_changed");
			return await Observe(retryable.Completion.Task, token).ConfigureAwait(false);
		}
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		// Installed cancellation keeps committing ownership until its background restore
		// owns the sole release. No later cancellation request may release it again.
		bool releaseWriter = true;
		try
		{
			var pending = _accepted;
			if (_closed || pending is null || pending.Phase != "onlinePending"
				|| pending.Revision != revision || pending.OperationId == operationId
				|| _modeStore.Read() != pending || !LocalMode().Active)
				throw new LocalFirstUseException("firstUse.context_changed");
			var origin = _modeStore.ReadOnlineOrigin();
			if (origin?.IsFor(pending) != true)
				throw new LocalFirstUseException("firstUse.mode_receipt_required");
			// When an installed graph exists, the background restore takes over the writer, and
			// the finally block must not release it a second time.
			if (BeginInstalledCancellation(pending, operationId, origin) is { } installedWork)
			{
				releaseWriter = false;
				return await Observe(installedWork, token).ConfigureAwait(false);
			}
			_issuedIdentity = null;
			_confirmedIdentity = null;
			_preparedOnline = null;
			// The store records a started candidate that this runtime does not hold, so no
			// retirement can be proven and recovery is reported.
			if (_candidateStart is null && origin.CandidateStarted)
				return new("recoveryRequired", pending.Revision, "local", true);
			var startedBeforeCancel = _candidateStart;
			if (startedBeforeCancel is not null)
			{
				CancelCandidateLifetime();
				// The `??=` reuses an earlier retirement task. A false result means the session
				// exit was not proven, so the store row is left as it is.
				_candidateCancel ??= RetireCandidateAsync(startedBeforeCancel);
				if (!await _candidateCancel.WaitAsync(token).ConfigureAwait(false))
					return new("recoveryRequired", pending.Revision, "local", true);
			}
			// The return row is allowed either when no candidate ever started or when retirement
			// completed with true.
			_accepted = _modeStore.ReturnFromOnline(pending, operationId, () => !_closed
				&& LocalMode().Active && _modeStore.ReadOnlineOrigin() == origin
				&& (_candidateStart is null && !origin.CandidateStarted
					|| _candidateCancel is { IsCompletedSuccessfully: true } cancellation
					&& cancellation.Result));
			// Completed offline or root transitions that referenced the origin's offline row are
			// moved to the new offline row, so LocalMode keeps recognising them.
			if (_accepted.Phase == "offline"
				&& _offline is { LocalRestored: true } completedOffline
				&& completedOffline.Completed == origin.Local)
				completedOffline.Completed = _accepted;
			if (_accepted.Phase == "offline"
				&& _rootOffline is { LocalRestored: true } completedRoot
				&& completedRoot.Completed == origin.Local)
				completedRoot.Completed = _accepted;
			if (_accepted.Phase == "offline" && origin.Local.Phase == "offline")
				_account.ReturnOfflineAccount(origin.Local.Revision, _accepted.Revision,
					() => !_closed && _modeStore.Read() == _accepted && LocalMode().Active);
			return Current;
		}
		finally
		{
			if (releaseWriter) _writer.Release();
		}
	}

	/// <summary>
	/// A candidate whose start failed has nothing to retire, which counts as success. A failure
	/// during shutdown or retirement counts as not retired.
	/// </summary>
	private static async Task<bool> RetireCandidateAsync(Task<AccountBridgeRuntime> started)
	{
		AccountBridgeRuntime candidate;
		try { candidate = await started.ConfigureAwait(false); }
		catch { return true; }
		try
		{
			return await (candidate.RetainsFirstUseSession
					? candidate.ShutdownFirstUseOnlineCandidateAsync()
					: candidate.RetireFirstUseOnlineCandidateAsync()).ConfigureAwait(false);
		}
		catch { return false; }
	}

	/// <summary>
	/// True when the accepted row is offline, or is an online-pending row whose stored origin came
	/// from offline.
	/// </summary>
	internal bool RetainsOnlineReviewSession
	{
		get
		{
			var accepted = _accepted;
			return accepted is not null && _modeStore.Read() == accepted
				&& (accepted.Phase == "offline"
					|| (accepted.Phase == "onlinePending"
						&& _modeStore.ReadOnlineOrigin() is { Local.Phase: "offline" } origin
						&& origin.IsFor(accepted)));
		}
	}

	/// <summary>Atomically converts a continuous offline recovery into an online review.</summary>
	internal FirstUseModeObservation RequestResume(long revision, string operationId)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!_writer.Wait(0))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var accepted = _accepted;
			if (_closed || accepted is null || accepted.Revision != revision
				|| _modeStore.Read() != accepted || !LocalMode().Active)
				throw new LocalFirstUseException("firstUse.context_changed");
			// A resume already pending, recognised by its intent's RetainSession flag, returns
			// Current without another write.
			if (accepted.Phase == "onlinePending" && OnlineIntent(accepted).RetainSession)
				return Current;
			if (accepted.Phase != "offline")
				throw new LocalFirstUseException("firstUse.mode_receipt_required");
			var pending = _modeStore.BeginResume(accepted, operationId,
				() => !_closed && LocalMode().Active);
			// Under the lock, adopts the resume row and resets all candidate state, so the resume
			// stages a fresh candidate.
			lock (_onlineCommitGate)
			{
				_accepted = pending;
				_issuedIdentity = null;
				_confirmedIdentity = null;
				_preparedOnline = null;
				_candidateLifetime?.Dispose();
				_candidateStart = null; _candidateCancel = null;
				_candidateLifetime = null;
				_onlineCommit = null;
			}
			return Current;
		}
		finally
		{
			_writer.Release();
		}
	}

	/// <summary>
	/// Authenticates only the exact online receipt sealed in the offline snapshot. This
	/// never accepts a newly typed identity and never reconnects in background.
	/// </summary>
	internal Task<string> ResumeOnlineCandidateAsync(long revision,
		CancellationToken token = default)
		=> RetainedSessionOperationAsync(revision, token, false);

	internal Task<string> ReauthorizeOnlineCandidateAsync(long revision,
		CancellationToken token = default)
		=> RetainedSessionOperationAsync(revision, token, true);

	/// <summary>
	/// Shared body for resume and reauthorization. It requires a retained, unsealed candidate
	/// session, and both paths clear any earlier review before forwarding.
	/// </summary>
	private async Task<string> RetainedSessionOperationAsync(long revision,
		CancellationToken token, bool reauthorize)
	{
		var candidate = await StageOnlineCandidateAsync(revision, token).ConfigureAwait(false);
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var accepted = _accepted;
			if (_closed || accepted is null || accepted.Revision != revision
				|| _candidateCancel is not null || candidate.FirstUseAuthenticationSealed
				|| !candidate.RetainsFirstUseSession || !LocalMode().Active)
				throw new LocalFirstUseException("firstUse.context_changed");
			// Reauthorization is allowed only when the sign-in state reports
			// reauthorizationRequired or sessionExpired, or when the candidate requires game
			// identity reauthorization.
			if (reauthorize
				&& candidate.FirstUseSignInState(OnlineIntent(accepted))
					is not "reauthorizationRequired" and not "sessionExpired"
				&& !candidate.RequiresFirstUseGameIdentityReauthorization(
					OnlineIntent(accepted)))
				throw new LocalFirstUseException("firstUse.reauthorization_required");
			_issuedIdentity = null; _confirmedIdentity = null;
			// A resume retries only the original server request. A reauthorization starts
			// one new guarded transition, forwards one account-only platform SignIn, and
			// maps FENLARIA's challenge into the existing dry-run-first identity confirmation.
			return reauthorize
				? await candidate.ReauthorizeFirstUseCandidateAsync(
					OnlineIntent(accepted), token).ConfigureAwait(false)
				: await candidate.ResumeFirstUseCandidateAsync(
					OnlineIntent(accepted), token).ConfigureAwait(false);
		}
		finally { _identityGate.Release(); }
	}

	/// <summary>
	/// Stops the connected native Stage-0 owner before any local account can own callbacks, homes,
	/// settings, diagnostics, or transport. The owner is retained and exits after its own graceful
	/// FENLARIA logout and credential clear; only its exact one-use checkpoint enables later cleanup.
	/// </summary>
	internal Task<FirstUseModeObservation> ApplyRootOfflineAsync(long revision,
		string operationId, long generation, NativeAccountRuntimeBinding native,
		CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(native);
		token.ThrowIfCancellationRequested();
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		// A retry with the same revision, operation id, generation and native binding observes the
		// running transition.
		if (_rootOffline is { } existing)
		{
			if (existing.Online.Revision != revision || existing.OperationId != operationId
				|| existing.Callbacks.Generation != generation || !ReferenceEquals(existing.Native, native))
				throw new LocalFirstUseException("firstUse.context_changed");
			return Observe(existing.Completion.Task, token);
		}
		if (!_writer.Wait(0))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var online = _accepted;
			// Only non-device-only runtimes in the unchosen or online phase, with no commit,
			// candidate or local stop, and with live root callbacks for the generation, may go
			// offline through the root.
			if (_closed || _changing || _deviceOnly || online is null
				|| online.Phase is not ("unchosen" or "online")
				|| online.Revision != revision || online.OperationId == operationId
				|| _modeStore.Read() != online || _onlineCommit is not null || _candidateStart is not null
				|| _stop is not null
				|| native.CaptureRootOnlineCallbacks(_account, generation) is not { } callbacks)
				throw new LocalFirstUseException("firstUse.context_changed");
			lock (_onlineCommitGate)
			{
				if (_closed || _rootOffline is not null || !callbacks.IsLive)
					throw new LocalFirstUseException("firstUse.context_changed");
				var transition = new RootOfflineTransition(this, online, operationId, native,
					callbacks, Interlocked.Increment(ref _epoch));
				_rootOffline = transition;
				_changing = true;
				_ = CompleteRootOfflineAsync(transition);
				return Observe(transition.Completion.Task, token);
			}
		}
		catch
		{
			_writer.Release();
			throw;
		}
	}

	/// <summary>
	/// Root offline steps: write the pending row, pause the network and stop the root online while
	/// keeping its session, write the completed row, pin the offline account, then retire and
	/// restore local sources and callbacks. A failed step returns early with recoveryRequired.
	/// </summary>
	private async Task CompleteRootOfflineAsync(RootOfflineTransition transition)
	{
		await Task.Yield();
		var result = new FirstUseModeObservation("recoveryRequired", transition.Online.Revision);
		bool retryUnwrittenIntent = false;
		try
		{
			// The retained credential version is read before any state changes, and
			// PinOfflineAccount receives it later.
			var credentialStamp = _account.ReadRetainedCredentialVersion(transition.Callbacks.Context,
				transition.Callbacks.Generation);
			_modeStore.BeginRootOffline(transition);
			result = new("recoveryRequired", transition.Pending.Revision);
			var network = DeviceNetwork.PauseAsync();
			var exit = ExitRootOnlineAsync(transition);
			await Task.WhenAll(network, exit).ConfigureAwait(false);
			// A false exit result, or a lost ownership or exit proof, leaves the pending row
			// written and reports recovery.
			if (!await exit.ConfigureAwait(false) || !transition.CompleteCurrent())
				return;
			_modeStore.CompleteRootOffline(transition);
			_account.PinOfflineAccount(transition.Callbacks.Context, transition.Completed.Revision,
				() => transition.OwnsTransition && transition.HasPhysicalExit
					&& _modeStore.Read() == transition.Completed, credentialStamp);
			// Local sources are first retired and then restored for this transition's epoch.
			bool sourcesOwned = await _account.RestoreFirstUseLocalSourcesAsync(
				_account.RetireFirstUseLocalSourcesAsync(), transition.Epoch).ConfigureAwait(false);
			if (!sourcesOwned || !transition.Callbacks.RestoreLocal(transition.Epoch)
				|| !transition.OwnsTransition || _modeStore.Read() != transition.Completed)
				return;
			transition.LocalRestored = true;
			result = new("offline", transition.Completed.Revision, "local", true);
		}
		catch
		{
			// When the pending row was never written and the store, accepted row and callbacks are
			// still as they were, the transition is released so the same request can be retried.
			// Otherwise the root is stopped anyway.
			if (transition.Pending is null)
			{
				FirstUseModeChoice observed = null;
				try { observed = _modeStore.Read(); }
				catch { }
				retryUnwrittenIntent = !_closed && observed == transition.Online
					&& _accepted == transition.Online && transition.Callbacks.IsLive;
				if (!retryUnwrittenIntent)
				{
					try { await ExitRootOnlineAsync(transition).ConfigureAwait(false); }
					catch { }
				}
			}
			result = new("recoveryRequired", _accepted?.Revision ?? transition.Online.Revision);
		}
		finally
		{
			// The release happens under the lock and only if nothing moved meanwhile. If it could
			// not be released, the root is exited instead.
			if (retryUnwrittenIntent)
			{
				bool released = false;
				lock (_onlineCommitGate)
				{
					if (!_closed && ReferenceEquals(_rootOffline, transition)
						&& transition.Pending is null && _accepted == transition.Online
						&& transition.Callbacks.IsLive)
					{
						_rootOffline = null;
						released = true;
					}
				}
				if (!released)
				{
					try { await ExitRootOnlineAsync(transition).ConfigureAwait(false); }
					catch { }
				}
			}
			_changing = false;
			_writer.Release();
			transition.Completion.TrySetResult(result);
		}
	}

	/// <summary>
	/// Drains the callbacks, stops the root online while keeping its session, and retires local
	/// sources concurrently. Success needs the stop result and a proven physical exit.
	/// </summary>
	private async Task<bool> ExitRootOnlineAsync(RootOfflineTransition transition)
	{
		var drained = transition.Callbacks.DrainAsync();
		var online = _account.StopRootOnlinePreservingSessionAsync(transition.Callbacks);
		var sources = _account.RetireFirstUseLocalSourcesAsync();
		await Task.WhenAll(drained, online, sources).ConfigureAwait(false);
		return online.Result && transition.HasPhysicalExit;
	}

	/// <summary>
	/// True when the root transition restored local state for exactly this choice and its physical
	/// exit still holds.
	/// </summary>
	private bool RootOfflineReady(FirstUseModeChoice choice)
	{
		var transition = _rootOffline;
		return transition is { LocalRestored: true }
			&& transition.Completed == choice && transition.HasPhysicalExit;
	}

	internal OfflineAccountDisplay OfflineAccount
	{
		get
		{
			var observation = Current;
			return observation is { State: "offline" }
				? _account.ReadOfflineAccount(observation.Revision) : null;
		}
	}

	/// <summary>
	/// Each offline reader returns data only while Current reports offline at the requested
	/// revision, and null otherwise.
	/// </summary>
	internal LocalHangarSnapshot OfflineHangar(long revision)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineHangar(revision) : null;
	}

	internal LocalProfileSnapshot OfflineProfile(long revision)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineProfile(revision) : null;
	}

	internal OfflineAchievementDisplay OfflineAchievements(long revision)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineAchievements(revision) : null;
	}

	internal Achievements.FenlariaAchievementCatalog OfflineFenlariaAchievements(long revision)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineFenlariaAchievements(revision) : null;
	}

	internal OfflinePersonalProfileDisplay OfflineRemoteProfile(long revision)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineRemoteProfile(revision) : null;
	}

	internal OfflineOrganizationDirectory OfflineOrganizations(long revision, Func<bool> current)
	{
		var observation = Current;
		return observation is { State: "offline" } && observation.Revision == revision
			? _account.ReadOfflineOrganizations(revision, current) : null;
	}

	/// <summary>Checks only the retained snapshot's live offline authority; ownership is claimed after content is decoded.</summary>
	internal Func<bool> CaptureOfflineReadFence(long revision)
	{
		// Captures the epoch and accepted row now. The returned predicate fails once either
		// changes, during a mode change, or after close.
		long epoch = Interlocked.Read(ref _epoch);
		var accepted = Volatile.Read(ref _accepted);
		return () => !_closed && !_changing && accepted is not null
			&& accepted.Phase == "offline" && accepted.Revision == revision
			&& Volatile.Read(ref _accepted) == accepted
			&& Interlocked.Read(ref _epoch) == epoch;
	}

	/// <summary>Non-transferable admission for host-owned network work.</summary>
	internal DeviceNetworkAdmission DeviceNetwork { get; private set; }

	internal void Initialize()
	{
		// A read failure leaves `_accepted` null, so LocalMode and Current report an unavailable
		// or recovery state instead of a choice.
		try { _accepted = _modeStore.ReadForInitialization(); }
		// A corrupt authoritative row must remain present and exact. No setting or
		// first-use choice may be synthesized over it; only the public leaf is withheld.
		catch (LocalFirstUseException) { _accepted = null; }
		// The admission predicate re-evaluates Current on every call and admits network work only
		// in published online mode.
		DeviceNetwork = new(() => Current is { State: "online",
			ActiveMode: "online", PublicationSuspended: false });
	}

	/// <summary>
	/// Returns (true, epoch) when local mode is usable, (false, epoch) when online mode is, and
	/// (false, -1) when neither is. Current relies on this encoding. The epoch is read first and
	/// compared again before each return, so a concurrent bump yields (false, -1).
	/// </summary>
	internal (bool Active, long LocalEpoch) LocalMode()
	{
		long epoch = Interlocked.Read(ref _epoch);
		if (_closed || _changing) return (false, -1);
		try
		{
			var accepted = Volatile.Read(ref _accepted);
			if (accepted is null || _modeStore.Read() != accepted) return (false, -1);
			// An offline row counts as local only with proof of how it was reached: a stopped
			// device-only account, a ready root transition, a restored offline transition, or a
			// restored failed commit. An offline-pending row never qualifies.
			if (accepted.Phase is "offline" or "offlinePending")
			{
				bool retained = accepted.Phase == "offline"
					&& (_deviceOnly && _account.IsDeviceOnlyFirstUseStopped
						|| RootOfflineReady(accepted)
						|| (_offline is { LocalRestored: true } offline
							&& offline.Completed == accepted
							&& offline.HasPhysicalExit)
						|| (_onlineCommit is { LocalRestored: true } failed
							&& failed.ReturnedLocal == accepted
							&& HasOriginalRecoveryExit(failed)));
				return _closed || _changing || epoch != Interlocked.Read(ref _epoch)
					? (false, -1) : retained ? (true, epoch) : (false, -1);
			}
			// An online-pending row that began from offline stays locally usable while its offline
			// origin is still proven, unless an uncommitted commit has not restored local state.
			if (accepted.Phase == "onlinePending"
				&& _modeStore.ReadOnlineOrigin() is { Local.Phase: "offline" } origin
				&& origin.IsFor(accepted))
			{
				if (_onlineCommit is { Committed: null, LocalRestored: false }) return (false, -1);
				bool resumable = _deviceOnly && _account.IsDeviceOnlyFirstUseStopped
					|| RootOfflineReady(origin.Local)
					|| (_offline is { LocalRestored: true } offline
						&& offline.Completed == origin.Local
						&& offline.HasPhysicalExit);
				return _closed || _changing || epoch != Interlocked.Read(ref _epoch)
					? (false, -1) : resumable ? (true, epoch) : (false, -1);
			}
			var commit = _onlineCommit;
			if (commit is not null)
			{
				// A committed, live commit for this row means online mode in this epoch.
				if (commit.Committed == accepted && commit.Graph.IsLive) return (false, epoch);
				if (!commit.LocalRestored) return (false, -1);
			}
			bool authorized = accepted.Phase == "local"
				|| (accepted.Phase == "onlinePending"
					&& _modeStore.ReadOnlineOrigin() is { } local && local.IsFor(accepted));
			// Outside device-only mode, local use also needs the stop facts to show a fully
			// stopped and drained session for a generation the account confirms as stopped.
			bool memoryAuthorized = authorized && (_deviceOnly && _account.IsDeviceOnlyFirstUseStopped
				|| _stop is { State: "sessionStopped", RequestsDrained: true,
						PublicationStopped: true, SessionLoopsStopped: true,
						BusinessBackgroundStopped: true } facts
					&& _account.IsLocalAccountStopped(facts.Generation));
			if (_closed || _changing || epoch != Interlocked.Read(ref _epoch))
				return (false, -1);
			// A non-device-only runtime in unchosen or online phase without local authority
			// reports online; anything else is unavailable.
			return memoryAuthorized ? (true, epoch)
				: !_deviceOnly && accepted.Phase is "unchosen" or "online"
					? (false, epoch) : (false, -1);
		}
		catch
		{
			return (false, -1);
		}
	}

	/// <summary>
	/// Reads the accepted row and LocalMode twice. If either changed in between, it reports
	/// unavailable at the newer revision rather than mixing the two states.
	/// </summary>
	internal FirstUseModeObservation Current
	{
		get
		{
			var first = Volatile.Read(ref _accepted);
			var firstLocal = LocalMode();
			var second = Volatile.Read(ref _accepted);
			if (first != second || LocalMode() != firstLocal)
				return new("unavailable", second?.Revision ?? 0);
			if (firstLocal.Active) return new(
				second.Phase == "onlinePending" ? "signInRequired"
					: second.Phase == "offline" ? "offline"
					: "local", second.Revision, "local", true);
			if (firstLocal.LocalEpoch >= 0) return new("online", second.Revision, "online");
			// Outside both modes, a running change shows switching. An unrestored transition or a
			// pending phase shows recoveryRequired, and anything else shows unavailable.
			string state = _changing ? "switching"
				: (_onlineCommit is { LocalRestored: false }
					|| _rootOffline is { LocalRestored: false }
					|| second?.Phase is "localPending" or "onlinePending" or "offlinePending")
				? "recoveryRequired" : "unavailable";
			return new(state, second?.Revision ?? 0);
		}
	}

	internal async Task<FirstUseModeObservation> ApplyLocalAsync(long revision, string operationId,
		long accountGeneration, CancellationToken token = default)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		FirstUseModeChoice pending;
		Task network;
		try
		{
			// An installed promise is not authority to replace its identity or restart.
			var saved = _modeStore.Read();
			var onlineCommit = _onlineCommit;
			// Once an online commit has committed, the local path may not replace it.
			if (onlineCommit?.Committed is not null)
				throw new LocalFirstUseException("firstUse.context_changed");
			if (_closed || saved != _accepted || revision != saved.Revision
				|| _account.Generation != accountGeneration)
				throw new LocalFirstUseException("firstUse.context_changed");
			// Reusing the saved row's operation id is a revision conflict, not a context change.
			if (saved.OperationId == operationId)
				throw new LocalFirstUseException("firstUse.revision_conflict");
			// Already in local mode, the call is idempotent. A device-only runtime must use
			// RecoverLocalAsync instead, so recovery is reported.
			if (LocalMode().Active) return Current;
			if (_deviceOnly) return new("recoveryRequired", saved.Revision);
			token.ThrowIfCancellationRequested();
			// `_changing` and the epoch bump block readers and fences for the whole stop. The
			// finally block clears `_changing` on every exit.
			_changing = true;
			Interlocked.Increment(ref _epoch);
			// A local graph may exist before the first phase row. Advance it to a
			// durable pending gate first, while the normal account is still authenticated,
			// so a post-promise SQLite fault leaves no account-scoped window.
			if (saved.Phase != "localPending")
				try
				{
					_accepted = _modeStore.Save(revision, operationId,
						"localPending", () => !_closed && !token.IsCancellationRequested
							&& _account.Generation == accountGeneration);
				}
				catch
				{
					_changing = false;
					throw;
				}
			pending = _accepted;
			// Stop the real normal-account owner before the offline root can start local
			// account one, but do not expose an offline receipt until the account ACLs are
			// retired durably. This closes a crash-created account-scoped writable window.
			network = DeviceNetwork.PauseAsync();
			// New first-use account requests are blocked before the account stop starts, and the
			// stop's credential callback saves a checkpoint tied to the pending row.
			_account.BlockFirstUseAccountRequests();
			var accountExit = _account.StopAccountForLocalModeAsync(accountGeneration, token,
				(facts, credential, current) => _modeStore.SaveCredentialCheckpoint(
					pending, facts, credential, () => !_closed && !token.IsCancellationRequested
						&& current()));
			await Task.WhenAll(network, accountExit).ConfigureAwait(false);
			var stopped = await accountExit.ConfigureAwait(false);
			// A partial stop returns its own state at the pending revision and leaves the row in
			// localPending for recovery.
			if (stopped.State != "sessionStopped" || !stopped.RequestsDrained
				|| !stopped.PublicationStopped || !stopped.SessionLoopsStopped
				|| !stopped.BusinessBackgroundStopped)
				return new(stopped.State, pending.Revision);
			_stop = stopped;
			token.ThrowIfCancellationRequested();
			// The retirement receipt is saved before the local row, and both writes require that
			// the account stays stopped at the stopped generation.
			_modeStore.SaveRetirement(pending, stopped, () => !_closed && !token.IsCancellationRequested
				&& _account.IsLocalAccountStopped(stopped.Generation));
			_accepted = _modeStore.Save(pending.Revision, Guid.NewGuid().ToString("N"),
				"local", () => !_closed && !token.IsCancellationRequested
					&& _account.IsLocalAccountStopped(stopped.Generation));
			return new("local", _accepted.Revision, "local", true);
		}
		finally { _changing = false; _writer.Release(); }
	}

	/// <summary>Reattempts only the exact retained owner and local-drive retirement for a durable receipt.</summary>
	internal async Task<FirstUseModeObservation> RecoverLocalAsync(long revision, string operationId,
		CancellationToken token = default)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var pending = _modeStore.Read();
			// Only a device-only, stopped runtime holding a localPending row may recover, and the
			// operation id must be new.
			if (_closed || !_deviceOnly || !_account.IsDeviceOnlyFirstUseStopped || pending != _accepted
				|| pending.Revision != revision || pending.Phase != "localPending"
				|| pending.OperationId == operationId)
				throw new LocalFirstUseException("firstUse.context_changed");
			var receipt = _modeStore.ReadRetirement();
			// Recovery owns the exact sole checkpoint until this pending phase advances and
			// the account-less offline snapshot is committed. Startup binds this request only.
			var checkpoint = _modeStore.ReadCredentialCheckpoint();
			// A credential checkpoint for this pending row takes priority over the retirement
			// receipt. Its owner must have exited, which is reported as ownerRunning or
			// ownerUnknown otherwise.
			if (checkpoint?.IsFor(pending) == true)
			{
				string phase = checkpoint.Owner.ReadExit();
				if (phase != "exited")
					return new(phase == "running"
						? "ownerRunning" : "ownerUnknown",
						pending.Revision);
				token.ThrowIfCancellationRequested();
				_changing = true;
				Interlocked.Increment(ref _epoch);
				// Store ownership is canonical even if this native view crosses drives. Open by
				// the durable root and let the guarded caller delegate to the exact owner drive.
				var vault = _modeStore.FindCredentialCheckpointVault(checkpoint);
				if (vault is null)
					return new("recoveryRequired", pending.Revision);
				// Re-checked by the vault before and during its clear: the runtime is open, the
				// account is stopped, and the row, checkpoint and owner exit are unchanged.
				bool CheckpointCurrent() => !_closed && !token.IsCancellationRequested
					&& _account.IsDeviceOnlyFirstUseStopped
					&& _modeStore.Read() == pending && _modeStore.ReadCredentialCheckpoint() == checkpoint
					&& checkpoint.Owner.ReadExit() == "exited";
				try
				{
					// The vault clears the retirement and then runs the callback that writes the
					// local row. That write also requires the retirement to be cleared, and a
					// false result reports recovery.
					if (!vault.TryClearRetirement(checkpoint.Credential,
						CheckpointCurrent,
						() => _accepted = _modeStore.Save(pending.Revision, operationId,
							"local", () => CheckpointCurrent() && vault.IsRetirementCleared(
								checkpoint.Credential))))
						return new("recoveryRequired", pending.Revision);
				}
				catch (Exception ex) when (ex is IOException or InvalidDataException
					or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
					or System.Security.SecurityException)
				{
					throw new LocalFirstUseException("firstUse.mode_receipt_write_failed");
				}
				return new("local", _accepted.Revision, "local", true);
			}
			if (receipt is null || !receipt.IsFor(pending))
				return new("recoveryRequired", pending.Revision);
			string ownerPhase = receipt.Owner.ReadExit();
			// This is observational. EXE and runtime logging locks do not prove exclusion.
			if (ownerPhase != "exited")
				return new(ownerPhase == "running"
					? "ownerRunning" : "ownerUnknown", pending.Revision);
			token.ThrowIfCancellationRequested();
			_changing = true;
			Interlocked.Increment(ref _epoch);
			// Without a checkpoint, the local row is written when the retirement receipt is
			// unchanged and its owner has exited.
			_accepted = _modeStore.Save(pending.Revision, operationId, "local", () =>
				!_closed && !token.IsCancellationRequested && _account.IsDeviceOnlyFirstUseStopped
				&& _modeStore.ReadRetirement() == receipt && receipt.Owner.ReadExit() == "exited");
			return new("local", _accepted.Revision, "local", true);
		}
		finally { _changing = false; _writer.Release(); }
	}

	internal FirstUseModeObservation RequestOnline(long revision, string operationId)
	{
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!_writer.Wait(0))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			if (_closed || _accepted is null || _accepted.Revision != revision
				|| _modeStore.Read() != _accepted)
				throw new LocalFirstUseException("firstUse.context_changed");
			// Unchosen, online and already online-pending rows return Current unchanged, while an
			// offline row must use RequestResume.
			if (_accepted.Phase is "unchosen" or "online") return Current;
			if (_accepted.Phase == "offline")
				throw new LocalFirstUseException("firstUse.resume_required");
			if (!LocalMode().Active)
				throw new LocalFirstUseException("firstUse.mode_receipt_required");
			if (_accepted.Phase == "onlinePending") return Current;
			// After the online-pending row is written, all candidate and review state is reset, so
			// the next stage starts a fresh candidate.
			_accepted = _modeStore.BeginOnline(_accepted, operationId, () => !_closed && LocalMode().Active);
			_issuedIdentity = null;
			_confirmedIdentity = null;
			_preparedOnline = null;
			_candidateLifetime?.Dispose();
			_candidateStart = null;
			_candidateCancel = null;
			_candidateLifetime = null;
			_onlineCommit = null;
			return Current;
		}
		finally
		{
			_changing = false;
			_writer.Release();
		}
	}

	internal void Close()
	{
		// Device network retirement starts and its task is discarded. The online owner close then
		// runs without being awaited.
		DeviceNetwork.RetireAsync();
		_ = CloseOnlineOwner();
	}

	internal Task<bool> CloseOwnedOnlineAsync()
	{
		return CloseOnlineOwner();
	}

	internal async Task<FirstUseModeObservation> RecoverLocalSelectionAsync(
		long revision, string operationId, NativeAccountRuntimeBinding native,
		CancellationToken token)
	{
		// With no transition object at all, the call falls back to the ordinary local path for the
		// runtime's mode.
		if (_onlineCommit is null && _offline is null && _rootOffline is null)
			return _deviceOnly
				? await RecoverLocalAsync(revision, operationId, token).ConfigureAwait(false)
				: await ApplyLocalAsync(revision, operationId, _account.Generation, token)
					.ConfigureAwait(false);
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId) || !native.OwnsRoot(_account))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			if (_closed || _changing || _accepted is not { } accepted || accepted.Revision != revision
				|| accepted.OperationId == operationId
				|| _modeStore.Read() != accepted)
				throw new LocalFirstUseException("firstUse.context_changed");
			token.ThrowIfCancellationRequested();
			// A native owner is already going down. Keep the checkpoint gate closed through
			// selection until one coherent local snapshot restores account entitlements.
			_changing = true;
			var root = _rootOffline;
			// An unrestored root transition must have finished, still own itself, proven its exit,
			// and match the accepted row. The completed row is written only if the first attempt
			// stopped short of it.
			if (root is { LocalRestored: false })
			{
				if (!root.Completion.Task.IsCompletedSuccessfully || !root.OwnsTransition
					|| !root.HasPhysicalExit || (root.Completed ?? root.Pending) != accepted)
					return new("recoveryRequired", revision);
				if (root.Completed is null) _modeStore.CompleteRootOffline(root);
				var choice = root.Completed;
				var sourcesProven = _account.HasCurrentFirstUseLocalSources(root.Epoch)
					|| await _account.RestoreFirstUseLocalSourcesAsync(
						_account.RetireFirstUseLocalSourcesAsync(), root.Epoch)
						.ConfigureAwait(false);
				if (!sourcesProven)
					return new("recoveryRequired", choice.Revision);
				// When the native binding does not report this runtime's account as owner, the
				// local callbacks are restored. Recovery is required if that restore fails,
				// ownership is lost, or the store row moved.
				if (!native.Read(owner => ReferenceEquals(owner, _account), false)
					&& !root.Callbacks.RestoreLocal(root.Epoch)
					|| !root.OwnsTransition || _modeStore.Read() != choice)
					return new("recoveryRequired", choice.Revision);
				root.LocalRestored = true;
				return new("offline", choice.Revision, "local", true);
			}
			var offline = _offline;
			// Same recovery for an installed offline transition, using the original graph's
			// sources and native restore.
			if (offline is { LocalRestored: false })
			{
				if (!offline.Completion.Task.IsCompletedSuccessfully || !offline.OwnsTransition
					|| !offline.HasPhysicalExit || (offline.Completed ?? offline.Pending) != accepted)
					return new("recoveryRequired", revision);
				// The first selection may have committed the exact choice before proof
				// assembly failed. Reuse that coherent fact; never write a newer nonce.
				if (offline.Completed is null) _modeStore.CompleteOffline(offline);
				var choice = offline.Completed;
				bool sourcesProven = _account.HasCurrentFirstUseLocalSources(offline.Epoch)
					|| await _account.RestoreFirstUseLocalSourcesAsync(
						offline.Original.Graph.Sources, offline.Epoch).ConfigureAwait(false);
				bool nativeRestored = sourcesProven
					&& (native.Read(owner => ReferenceEquals(owner, _account), false)
						|| await offline.Original.Graph.RestoreNativeAsync(offline.Epoch)
							.ConfigureAwait(false));
				if (!nativeRestored || !offline.OwnsTransition || _modeStore.Read() != choice)
					return new("recoveryRequired", choice.Revision);
				offline.LocalRestored = true;
				return new("offline", choice.Revision, "local", true);
			}
			// A failed online commit from this epoch, with a recovery exit and an unchanged
			// origin, reruns the full restore.
			if (_onlineCommit is { Committed: null, LocalRestored: false } failed
				&& failed.Completion.Task.IsCompletedSuccessfully
				&& failed.Epoch == Interlocked.Read(ref _epoch) && HasOriginalRecoveryExit(failed)
				&& (failed.ReturnedLocal ?? failed.Pending) == accepted
				&& _modeStore.ReadOnlineOrigin() == failed.Origin)
				// Root proof, not a client repair flag, is the sole lifecycle condition.
				return await RestoreAfterOnlineWriteFailureAsync(failed).ConfigureAwait(false);
			return new("recoveryRequired", revision);
		}
		finally
		{
			_changing = false;
			_writer.Release();
		}
	}

	/// <summary>
	/// True when a game identity command was sent for this pending revision and candidate
	/// generation. ReviewIdentityCoreAsync then keeps the ordinary local scope.
	/// </summary>
	private bool HasExplicitGameIdentityReview(IdentityScope scope) =>
		_gameIdentityReviewRevision == scope.Pending.Revision
		&& _gameIdentityReviewGeneration == scope.Candidate.Generation;

	/// <summary>
	/// Box 7 bridge owner. Mutable business owners stay distinct from both the
	/// unauthenticated account candidate and committed installation; box 9 atomically
	/// verifies the selected graph and swaps ownership after this method returns.
	/// </summary>
	internal async Task<object> FirstUseGameIdentityAsync(long revision, string command,
		JsonElement payload, Func<bool> wireCurrent, CancellationToken token)
	{
		// Unavailable shape differs by command: the profile-open command gets opened false, others
		// get an error field.
		object Unavailable() => command == "account.gameIdentity.openRsiProfile"
			? (object)new { version = 1, opened = false }
			: new { version = 1, error = "unavailable" };
		if (Current.Revision != revision) throw new LocalFirstUseException("firstUse.context_changed");
		if (!HasAuthenticatedOnlineCandidate)
			return Unavailable();
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			var pending = _accepted;
			if (_closed || _changing || !wireCurrent() || Current.Revision != revision)
				throw new LocalFirstUseException("firstUse.context_changed");
			if (pending is { Phase: "onlinePending" } && LocalMode().Active
				&& _candidateCancel is null
				&& _candidateStart is { IsCompletedSuccessfully: true } started)
			{
				// Once FENLARIA dispatch begins, preparation owns the empty-profile/lease boundary.
				// A concurrent entitlement must not be able to dispose those owners behind proof.
				var scope = new IdentityScope(pending, started.Result, null, true);
				// All decisions, including the non-profile-touching browser prompt, run under the
				// same race gate as issue/confirmation and immediately before its final forward.
				bool IsScopeCurrent() => wireCurrent()
					&& !scope.Candidate.FirstUseAuthenticationSealed && IsIdentityScopeCurrent(scope);
				if (!IsScopeCurrent()) return Unavailable();
				_issuedIdentity = null;
				_confirmedIdentity = null;
				// Every command except opening the profile records an explicit review for this
				// revision and generation.
				if (command != "account.gameIdentity.openRsiProfile")
				{
					_gameIdentityReviewRevision = pending.Revision;
					_gameIdentityReviewGeneration = scope.Candidate.Generation;
				}
				return await scope.Candidate.FirstUseGameIdentityAsync(OnlineIntent(pending),
					command, payload, IsScopeCurrent, token).ConfigureAwait(false);
			}
			return Unavailable();
		}
		finally { _identityGate.Release(); }
	}

	internal bool HasLocalIdentityForOnlineSelection => CaptureLocalIdentity() is not null;

	internal bool ReturningAtStartup { get; set; }

	/// <summary>
	/// Online selection is allowed after setup completed, on a startup return, or when a usable
	/// local identity exists.
	/// </summary>
	internal bool AllowsOnlineSelection => _modeStore.SetupCompleted || ReturningAtStartup
		|| HasLocalIdentityForOnlineSelection;

	internal bool AllowsLocalIdentitySetup => LocalMode().Active || HasInstalledOnlineAccount;

	/// <summary>
	/// Like the offline read fence but valid in any phase: it fails after close, during a change,
	/// or once the accepted row or epoch moves.
	/// </summary>
	internal Func<bool> CaptureLocalModeFence()
	{
		long epoch = Interlocked.Read(ref _epoch);
		var accepted = Volatile.Read(ref _accepted);
		return () => !_closed && !_changing && accepted is not null
			&& Volatile.Read(ref _accepted) == accepted
			&& Interlocked.Read(ref _epoch) == epoch;
	}

	internal long ModeStoreReads => _modeStore.Reads;

	/// <summary>
	/// Generation and Current are read before the local identity is captured and compared again
	/// afterwards, so a change in between returns null.
	/// </summary>
	internal GuideScope CaptureGuideScope()
	{
		try
		{
			if (_closed || _changing) return null;
			long generation = ControlGeneration;
			var mode = Current;
			if (mode.ActiveMode == "local" ? !LocalMode().Active
				: mode.ActiveMode != "online" || !HasInstalledOnlineForCompletion) return null;
			var local = CaptureLocalIdentity();
			return local is not null && generation == ControlGeneration
				&& mode == Current ? new(local.Profile.Id, generation, mode.Revision) : null;
		}
		catch (LocalFirstUseException) { return null; }
	}

	internal bool OwnsBusinessPreparation(AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared)
	{
		// Requires the current prepared candidate, a preparation made for it, and a preparation
		// that is itself still current.
		if (_closed || _preparedOnline is not { } candidate || !candidate.IsCurrent
			|| !prepared.IsFor(candidate)) return false;
		return prepared.IsCurrent;
	}

	/// <summary>
	/// Before install, the row must be online-pending with a matching origin. After install, the
	/// preparation must be the one in the live committed graph. Installed cancellations never
	/// qualify.
	/// </summary>
	internal bool OwnsActivatedBusinessPreparation(
		AccountBridgeRuntime.PreparedFirstUseBusinessOwner prepared)
	{
		if (_closed || _candidateCancel is not null
			|| _preparedOnline is not { } candidate || !prepared.IsFor(candidate)
			|| _accepted is not { } pending) return false;
		try
		{
			var installed = _onlineCommit;
			if (installed is { IsCancellation: true }) return false;
			if (pending.Phase == "online" && installed?.Committed == pending)
				return ReferenceEquals(installed.Graph.Prepared, prepared)
					&& installed.Graph.IsLive && _modeStore.Read() == pending
					&& !_closed && ReferenceEquals(_onlineCommit, installed);
			return pending.Phase == "onlinePending"
				&& _modeStore.Read() == pending
				&& _modeStore.ReadOnlineOrigin() is { } origin && origin.IsFor(pending);
		}
		catch { return false; }
	}

	internal async Task<AccountBridgeRuntime.PreparedFirstUseBusinessOwner>
		PrepareOnlineBusinessOwnerAsync(long revision, CancellationToken token = default)
	{
		// The handoff is ensured first, then both gates are held only while the preparation task
		// starts, and the task is awaited after both are released.
		var candidate = await PrepareOnlineHandoffAsync(revision, token).ConfigureAwait(false);
		if (candidate is null) return null;
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		Task<AccountBridgeRuntime.PreparedFirstUseBusinessOwner> preparing;
		bool identityEntered = false;
		try
		{
			identityEntered = await _identityGate.WaitAsync(0, token).ConfigureAwait(false);
			if (!identityEntered)
				throw new LocalFirstUseException("firstUse.operation_in_progress");
			if (_accepted?.Revision != revision || !ReferenceEquals(_preparedOnline, candidate)
				|| !candidate.IsCurrent)
			{
				// PrepareOnlineHandoffAsync's cleanup is authoritative after versioned
				// authentication. Do not reserve or retire from this superseded caller.
				return null;
			}
			preparing = candidate.PrepareBusinessOwnerAsync(token);
		}
		finally
		{
			if (identityEntered) _identityGate.Release();
			_writer.Release();
		}
		// The result is kept only if the same candidate is still prepared and current and the
		// preparation itself is still current.
		var prepared = await preparing.ConfigureAwait(false);
		return ReferenceEquals(_preparedOnline, candidate) && candidate.IsCurrent
			&& prepared?.IsCurrent == true ? prepared : null;
	}

	internal async Task<AccountBridgeRuntime.PreparedFirstUseOnlineCandidate> PrepareOnlineHandoffAsync(
		long revision, CancellationToken token = default)
	{
		if (revision < 0) throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _writer.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		Task<AccountBridgeRuntime.PreparedFirstUseOnlineCandidate> work;
		IdentityReview confirmed;
		bool identityEntered = false;
		try
		{
			// The flag is checked under the writer, so two callers cannot both start a
			// preparation.
			if (_handoffPreparing)
				throw new LocalFirstUseException("firstUse.operation_in_progress");
			identityEntered = await _identityGate.WaitAsync(0, token).ConfigureAwait(false);
			if (!identityEntered)
				throw new LocalFirstUseException("firstUse.operation_in_progress");
			if (_accepted?.Revision != revision) return null;
			var existing = _preparedOnline;
			// A current preparation is reused, and a different revision or a review that is not
			// current yields null.
			if (existing is { IsCurrent: true }) return existing;
			confirmed = _confirmedIdentity;
			if (confirmed is null || confirmed.Scope.Pending.Revision != revision
				|| !IsReviewCurrent(confirmed)) return null;
			// The candidate's game identity requirement is tied to InstalledGameIdentityAllowed,
			// which it can re-evaluate later.
			confirmed.Scope.Candidate.RequireFirstUseGameIdentity(() =>
				InstalledGameIdentityAllowed);
			_preparedOnline = null;
			// The preparation guard keeps checking that this confirmed review is still the one in
			// force, still inside its window, and that its scope is still current.
			work = confirmed.Scope.Candidate.PrepareFirstUseOnlineHandoffAsync(
				OnlineIntent(confirmed.Scope.Pending), confirmed.Facts,
				() => ReferenceEquals(_confirmedIdentity, confirmed) && WithinReview(confirmed)
					&& IsIdentityScopeCurrent(confirmed.Scope), token);
			_handoffPreparing = true;
		}
		finally
		{
			if (identityEntered) _identityGate.Release();
			_writer.Release();
		}
		try
		{
			var prepared = await work.ConfigureAwait(false);
			// Unlike the zero-timeout entry above, this wait blocks until the writer is free, so
			// the finished preparation is never dropped just because another request holds the
			// writer.
			await _writer.WaitAsync(token).ConfigureAwait(false);
			try
			{
				if (prepared is null || !ReferenceEquals(_confirmedIdentity, confirmed)
					|| !WithinReview(confirmed) || !IsIdentityScopeCurrent(confirmed.Scope)
					|| !prepared.IsCurrent) return null;
				_preparedOnline = prepared;
				return prepared;
			}
			finally { _writer.Release(); }
		}
		finally { _handoffPreparing = false; }
	}

	internal FirstUseOnlineIdentityObservation CurrentOnlineIdentity(long revision)
	{
		// Once PromiseOnline committed, identity detail describes that installed account
		// and no longer carries pre-promise review state.
		if (HasInstalledOnlineAccount)
			return CurrentInstalledIdentity(revision);
		try
		{
			// Without a scope, the state comes from the capture ladder. An online-pending row
			// whose stored candidate this runtime never started shows recoveryRequired.
			var (state, scope) = CaptureIdentityScope(revision);
			if (scope is null)
			{
				if (state == "needsLocalIdentity"
					&& _candidateStart is { IsCompletedSuccessfully: true } localStart)
					return localStart.Result.FirstUseAccountDisplay(OnlineIntent(_accepted));
				var publicState = state == "signInRequired"
					&& _candidateStart is null
					&& _modeStore.ReadOnlineOrigin()?.CandidateStarted == true
					? "recoveryRequired" : state;
				return new(publicState);
			}
			// Preparation owns its snapshots de facto throughout. Exposing confirm/open under
			// this already-operative wire command would invite a disposal-vs-ACL race.
			if (_handoffPreparing || _preparedOnline?.IsCurrent == true)
				return new("operationInProgress", scope.Local?.Profile.Handle);
			// A sealed candidate is past the review stage, so it reports operationInProgress.
			if (scope.Candidate.FirstUseAuthenticationSealed)
				return new("operationInProgress", scope.Local?.Profile.Handle);
			// A confirmed review takes precedence over an issued one, and only an issued review
			// exposes its key.
			if (_confirmedIdentity is { } confirmed && IsReviewCurrent(confirmed))
				return View(ConfirmedState(confirmed.Scope), confirmed.Scope, confirmed.Facts);
			if (_issuedIdentity is { } issued && IsReviewCurrent(issued))
				return View(ReviewState(issued.Scope), issued.Scope, issued.Facts) with
				{ ConfirmationKey = issued.Key };
			// A versioned, string-only remote/local conflict is the candidate's public
			// reauthorization state. Do not collapse it back to the backend's generic
			// signInRequired, which remains the actual required wire/control fault.
			return scope.Candidate.FirstUseAccountDisplay(OnlineIntent(scope.Pending)) with
			{
				LocalHandle = scope.Local?.Profile.Handle,
				State = scope.Candidate.RequiresFirstUseGameIdentityReauthorization(OnlineIntent(scope.Pending))
					? "reauthorizationRequired"
					: scope.Candidate.FirstUseSignInState(OnlineIntent(scope.Pending))
			};
		}
		catch (LocalFirstUseException) { return new("unavailable"); }
	}

	internal async Task<FirstUseOnlineIdentityObservation> ReadOnlineIdentityAsync(long revision,
		CancellationToken token = default)
	{
		if (HasInstalledOnlineAccount)
			return await ReviewInstalledIdentityAsync(revision, null, token).ConfigureAwait(false);
		if (revision < 0) throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			// After an actual authentication challenge, unlock decisions require this same
			// candidate's post-session FENLARIA lease. Re-reading would forward another
			// stale-session probe and yield repeated expired-token errors.
			if (_candidateStart is { IsCompletedSuccessfully: true } candidateStart
				&& candidateStart.Result.FirstUseAuthenticationSealed)
				return CurrentOnlineIdentity(revision);
			// Each read discards earlier reviews, so an issued key from a previous read can no
			// longer be confirmed.
			_issuedIdentity = null; _confirmedIdentity = null;
			var (state, scope) = CaptureIdentityScope(revision);
			return scope is null
				? state == "needsLocalIdentity" ? CurrentOnlineIdentity(revision) : new(state)
				: await ReviewIdentityCoreAsync(scope, token).ConfigureAwait(false);
		}
		catch (LocalFirstUseException) { return new("unavailable"); }
		finally { _identityGate.Release(); }
	}

	internal async Task<FirstUseOnlineIdentityObservation> ConfirmOnlineIdentityAsync(
		long revision, string confirmationKey, CancellationToken token = default)
	{
		if (HasInstalledOnlineAccount)
			return await ReviewInstalledIdentityAsync(revision, confirmationKey, token)
				.ConfigureAwait(false);
		if (revision < 0 || !LocalFirstUseValidation.Id(confirmationKey))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			if (_candidateStart is { IsCompletedSuccessfully: true } candidateStart
				&& candidateStart.Result.FirstUseAuthenticationSealed)
				return CurrentOnlineIdentity(revision);
			// The issued review is consumed whatever the outcome, so each confirmation key works
			// at most once.
			var issued = _issuedIdentity;
			_issuedIdentity = null; _confirmedIdentity = null;
			if (issued is null || issued.Key != confirmationKey
				|| issued.Scope.Pending.Revision != revision || !IsIdentityScopeCurrent(issued.Scope))
				throw new LocalFirstUseException("firstUse.context_changed");
			// A key used outside its two-minute window reports reviewExpired before any remote
			// read.
			if (!WithinReview(issued)) return new("reviewExpired");
			var read = await issued.Scope.Candidate.ReadFirstUseIdentityAsync(
				OnlineIntent(issued.Scope.Pending), token).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			if (!IsIdentityScopeCurrent(issued.Scope) || !WithinReview(issued))
				return new("contextChanged");
			var latest = read.Facts;
			// Only same-fact FENLARIA authentication outcomes may survive into final confirmation.
			if (latest is null || read.State != "observed") return View(read.State, issued.Scope);
			// Fresh facts must still match, otherwise their assessment is returned with no
			// confirmation.
			var latestAssessment = AssessScope(latest, issued.Scope);
			if (latestAssessment != "match") return View(latestAssessment, issued.Scope, latest);
			// The entitlement/local scope matched above. Any server or local-owner delta therefore
			// changes only facts; the old challenge may bind the new context, never its session
			// authorization. Issue instead of confirming that changed material immediately.
			if (issued.Facts.Context != latest.Context || issued.Facts.Generation != latest.Generation
				|| issued.Facts.Session.AuthoritativeGameIdentity.CanonicalHandle
					!= latest.Session.AuthoritativeGameIdentity.CanonicalHandle
				|| issued.Facts.Session.DisplayName != latest.Session.DisplayName)
				return IssueReview(issued.Scope, latest);
			// Only identical context, generation, handle and display name reach this point, and
			// the confirmed review keeps the issued key and window.
			var confirmed = issued with { Facts = latest };
			if (!IsReviewCurrent(confirmed)) return new("contextChanged");
			_confirmedIdentity = confirmed;
			return View(ConfirmedState(issued.Scope), issued.Scope, latest);
		}
		finally { _identityGate.Release(); }
	}

	/// <summary>
	/// For the pre-install path, only confirmations bound to a local profile count.
	/// HasConfirmedOnlineAccount accepts account-only confirmations too.
	/// </summary>
	internal bool HasConfirmedOnlineIdentity(long revision)
	{
		if (HasInstalledOnlineAccount)
			return revision == (_accepted?.Revision ?? -1) && HasInstalledOnlineForCompletion;
		return _confirmedIdentity is { Scope.AccountOnly: false } confirmed
			&& confirmed.Scope.Pending.Revision == revision && IsReviewCurrent(confirmed);
	}

	internal bool HasConfirmedOnlineAccount(long revision) =>
		_confirmedIdentity is { } confirmed && confirmed.Scope.Pending.Revision == revision
		&& IsReviewCurrent(confirmed);

	private async Task<FirstUseOnlineIdentityObservation> ReviewIdentityCoreAsync(IdentityScope scope,
		CancellationToken token)
	{
		var read = await scope.Candidate.ReadFirstUseIdentityAsync(OnlineIntent(scope.Pending), token)
			.ConfigureAwait(false);
		token.ThrowIfCancellationRequested();
		if (!IsIdentityScopeCurrent(scope)) return new("contextChanged");
		var facts = read.Facts;
		if (facts is null || read.State != "observed") return View(read.State, scope);
		// A mismatch during a first connection that retains its session, with setup not completed
		// and no explicit game identity command, is re-assessed as account-only.
		var assessment = AssessScope(facts, scope);
		// A device-only first connection has no ordinary local profile yet. If its remote
		// name conflicts with that new account, perform an account-only proof. No profile is
		// created or canonical-handle captured.
		if (assessment != "match" && !_modeStore.SetupCompleted && !HasExplicitGameIdentityReview(scope)
			&& OnlineIntent(scope.Pending).RetainSession
			&& scope.Candidate.RetainsFirstUseSession)
		{
			scope = scope with { AccountOnly = true }; assessment = AssessScope(facts, scope);
		}
		return assessment == "match" ? IssueReview(scope, facts) : View(assessment, scope, facts);
	}

	/// <summary>
	/// The window is half-open: issued at t, the key is valid until just before t plus two minutes.
	/// </summary>
	private FirstUseOnlineIdentityObservation IssueReview(IdentityScope scope, FirstUseFenlariaIdentityFacts facts)
	{
		var issued = _identityTime.GetUtcNow();
		var review = new IdentityReview(Guid.NewGuid().ToString("N"), scope, facts, issued,
			issued.AddMinutes(2));
		if (!IsReviewCurrent(review)) return new("contextChanged");
		_issuedIdentity = review;
		return View(ReviewState(scope), scope, facts) with { ConfirmationKey = review.Key };
	}

	/// <summary>
	/// Ordered ladder: contextChanged, notStarted, signInRequired with no candidate, authorizing
	/// while it builds, unavailable if it failed. A missing local identity gives needsLocalIdentity
	/// unless a first-connection resume allows an account-only scope.
	/// </summary>
	private (string State, IdentityScope Scope) CaptureIdentityScope(long revision)
	{
		var pending = _accepted;
		if (_closed || pending is null || pending.Revision != revision || _modeStore.Read() != pending
			|| !LocalMode().Active)
			return ("contextChanged", null);
		if (pending.Phase != "onlinePending") return ("notStarted", null);
		var started = _candidateStart;
		if (_candidateCancel is not null) return ("contextChanged", null);
		// A remote identity is authoritative by itself. Ordinary setup still needs the matching
		// local scope, but an account-only first review must surface FENLARIA before that scope
		// exists; a complete but mismatching local profile remains its own reconciliation state.
		if (started is null) return ("signInRequired", null);
		if (!started.IsCompleted) return ("authorizing", null);
		if (!started.IsCompletedSuccessfully || !started.Result.IsFirstUseOnlineCandidateFor(
			OnlineIntent(pending))) return ("unavailable", null);
		var local = CaptureLocalIdentity();
		if (local is null && (_modeStore.SetupCompleted || !OnlineIntent(pending).RetainSession))
			return ("needsLocalIdentity", null);
		var scope = new IdentityScope(pending, started.Result, local, local is null);
		return IsIdentityScopeCurrent(scope) ? ("observed", scope) : ("contextChanged", null);
	}

	/// <summary>
	/// Returns null unless the selected source confirms the active profile with a valid handle and
	/// confirmation times not in the future. SingleOrDefault throws when keys are duplicated.
	/// </summary>
	private LocalIdentityScope CaptureLocalIdentity()
	{
		var saved = _identities.Read();
		var source = saved.Sources.SingleOrDefault(value => value.SourceKey == saved.SelectedSourceKey);
		var profile = saved.Profiles.SingleOrDefault(value => value.Id == source?.ConfirmedProfileId);
		var now = _identityTime.GetUtcNow();
		return source is null || profile is null || saved.ActiveProfileId != profile.Id
			|| source.NeedsFreshGameEvidence
			|| source.ConfirmedObservedAt is not { } observed || observed > now || profile.ConfirmedAt > now
			|| !LocalFirstUseValidation.Handle(profile.Handle) ? null : new(source, profile);
	}

	/// <summary>
	/// Diagnostic twin of CaptureLocalIdentity that names the first failing check. It returns
	/// unknown when every check passes.
	/// </summary>
	private string LocalIdentityGap()
	{
		try
		{
			var saved = _identities.Read();
			var source = saved.Sources.SingleOrDefault(value => value.SourceKey == saved.SelectedSourceKey);
			if (source is null) return "no-source";
			if (source.NeedsFreshGameEvidence) return "fresh-evidence";
			var profile = saved.Profiles.SingleOrDefault(value => value.Id == source.ConfirmedProfileId);
			if (profile is null) return "no-profile";
			if (saved.ActiveProfileId != profile.Id) return "inactive";
			var now = _identityTime.GetUtcNow();
			if (source.ConfirmedObservedAt is not { } observed || observed > now || profile.ConfirmedAt > now)
				return "no-observed";
			return LocalFirstUseValidation.Handle(profile.Handle) ? "unknown" : "invalid-handle";
		}
		catch { return "read-failed"; }
	}

	/// <summary>
	/// Account-only scopes are valid only before setup completes. Ordinary scopes require the exact
	/// local identity they captured.
	/// </summary>
	private bool IsIdentityScopeCurrent(IdentityScope scope)
	{
		try
		{
			return !_closed && !_changing && _accepted == scope.Pending
				&& _modeStore.Read() == scope.Pending && LocalMode().Active && _candidateCancel is null
				&& _candidateStart is { IsCompletedSuccessfully: true } started
				&& ReferenceEquals(started.Result, scope.Candidate)
				&& scope.Candidate.IsFirstUseOnlineCandidateFor(OnlineIntent(scope.Pending))
				&& (!scope.AccountOnly || !_modeStore.SetupCompleted)
				&& (scope.AccountOnly || CaptureLocalIdentity() == scope.Local);
		}
		catch (LocalFirstUseException) { return false; }
	}

	/// <summary>
	/// A clock that moves back before CreatedAt also fails, because both bounds are checked.
	/// </summary>
	private bool WithinReview(IdentityReview value)
	{
		var now = _identityTime.GetUtcNow();
		return now >= value.CreatedAt && now < value.ExpiresAt;
	}

	private bool IsReviewCurrent(IdentityReview value)
	{
		return WithinReview(value) && IsIdentityScopeCurrent(value.Scope)
			&& value.Scope.Candidate.IsFirstUseIdentityCurrent(OnlineIntent(value.Scope.Pending),
				value.Facts) && AssessScope(value.Facts, value.Scope) == "match";
	}

	/// <summary>
	/// A required reauthorization wins over everything else. Ordinary scopes compare with the local
	/// handle, while account-only scopes are assessed without a handle, and only for a current
	/// retained session.
	/// </summary>
	private string AssessScope(FirstUseFenlariaIdentityFacts facts, IdentityScope scope)
	{
		if (facts.Session.RequiresFirstUseGameIdentityReauthorization) return "reauthorizationRequired";
		// An account-only first connection remains deliberately separate from local devices and
		// never captures the remote handle as a local profile.
		if (!scope.AccountOnly && scope.Local is { } local) return Assess(facts, local.Profile.Handle);
		return OnlineIntent(scope.Pending).RetainSession && scope.Candidate.RetainsFirstUseSession
			&& scope.Candidate.IsFirstUseIdentityCurrent(OnlineIntent(scope.Pending), facts)
			? Assess(facts, null) : "needsLocalIdentity";
	}

	private static string ReviewState(IdentityScope scope) =>
		scope.AccountOnly ? "accountReviewRequired" : "reviewRequired";

	private static string ConfirmedState(IdentityScope scope) =>
		scope.AccountOnly ? "accountConfirmedForHandoff" : "confirmedForHandoff";

	/// <summary>
	/// Maps the binding policy state to the wire strings. Any state not listed becomes unavailable.
	/// </summary>
	private static string Assess(FirstUseFenlariaIdentityFacts facts, string localHandle) =>
		IdentityBindingPolicy.Evaluate(facts.Session.AuthoritativeGameIdentity, localHandle).State switch
		{
			IdentityVerificationState.Verified => "match",
			IdentityVerificationState.Mismatched => "mismatch",
			IdentityVerificationState.NotChecked => "verificationRequired",
			IdentityVerificationState.Pending => "verificationPending",
			IdentityVerificationState.ReverifyRequired => "reverifyRequired",
			IdentityVerificationState.Revoked => "revoked",
			_ => "unavailable"
		};

	/// <summary>
	/// Account-only views omit the local handle. The remote handle falls back to the normalized
	/// handle when no display handle is present.
	/// </summary>
	private static FirstUseOnlineIdentityObservation View(string state, IdentityScope scope,
		FirstUseFenlariaIdentityFacts facts = null)
	{
		string handle = facts?.Session.AuthoritativeGameIdentity.Handle
			?? facts?.Session.AuthoritativeGameIdentity.NormalizedHandle;
		return new(state, scope.AccountOnly ? null : scope.Local?.Profile.Handle,
			handle, facts?.Session.DisplayName);
	}

	/// <summary>
	/// Valid only in the online or unchosen phase at the captured revision, and only until the
	/// accepted row or epoch changes.
	/// </summary>
	internal Func<bool> CaptureOnlineReadFence(long revision)
	{
		long epoch = Interlocked.Read(ref _epoch);
		var accepted = Volatile.Read(ref _accepted);
		return () =>
		{
			bool active = !_closed && !_changing && accepted is not null
				&& accepted.Revision == revision
				&& accepted.Phase is "online" or "unchosen";
			return active && Volatile.Read(ref _accepted) == accepted
				&& Interlocked.Read(ref _epoch) == epoch;
		};
	}

	/// <summary>Null is a legitimate all-clear. Empty is an observed backup that lost OS ACL protection.</summary>
	internal FirstUseCompletionStore ColdCompletionHistory { private get; set; }

	/// <summary>
	/// Serializes completion-history writes in BackfillCompletion and RecordConfirmedCompletion.
	/// </summary>
	private readonly object _coldBindingGate = new();
	/// <summary>
	/// A hot install needs a live, committed, non-cancellation commit for this online row. Without
	/// a commit, a non-device-only runtime relies on the account's cold first-use account.
	/// </summary>
	internal bool HasInstalledOnlineAccount
	{
		get
		{
			try
			{
				return !_closed && !_changing && _candidateCancel is null
					&& _accepted is { Phase: "online" } accepted
					&& _modeStore.Read() == accepted
					&& (_onlineCommit is { IsCancellation: false, Committed: not null } commit
						? commit.Committed == accepted && commit.Graph.IsLive
						: _onlineCommit is null
							&& !_deviceOnly
							&& _account.HasColdFirstUseAccount);
			}
			catch { return false; }
		}
	}

	/// <summary>
	/// RetainSession is true when the stored origin came from offline and belongs to this row,
	/// which selects the resume behaviour in the candidate.
	/// </summary>
	private FirstUseOnlineCandidateIntent OnlineIntent(FirstUseModeChoice pending)
	{
		var origin = _modeStore.ReadOnlineOrigin();
		return new(_modeStore, pending, _onlineGenerations,
			origin is { Local.Phase: "offline" } && origin.IsFor(pending));
	}

	/// <summary>
	/// True while the accepted online-pending candidate reports that an identity check is required.
	/// </summary>
	internal bool HasAuthenticatedOnlineCandidate
	{
		get
		{
			try
			{
				var candidate = _candidateStart;
				return !_closed && _candidateCancel is null
					&& _accepted is { Phase: "onlinePending" } pending
					&& _modeStore.Read() == pending
					&& candidate is { IsCompletedSuccessfully: true }
					&& candidate.Result.FirstUseSignInState(OnlineIntent(pending))
						== "identityCheckRequired";
			}
			catch { return false; }
		}
	}

	/// <summary>
	/// Allowed when the installed identity is bound, or before install when a confirmed,
	/// non-account-only review still matches the same local identity and current facts.
	/// </summary>
	private bool InstalledGameIdentityAllowed
	{
		get
		{
			try
			{
				return InstalledIdentityBound || !_closed && _candidateCancel is null
					&& _accepted is { Phase: "onlinePending" } pending
					&& _modeStore.Read() == pending && _confirmedIdentity is { } confirmed
					&& confirmed.Scope is { AccountOnly: false, Local: not null }
					&& confirmed.Scope.Pending == pending
					&& CaptureLocalIdentity() == confirmed.Scope.Local
					&& confirmed.Scope.Candidate.InstalledFirstUseIdentityCurrent(confirmed.Facts)
					&& Assess(confirmed.Facts, confirmed.Scope.Local.Profile.Handle) == "match";
			}
			catch { return false; }
		}
	}

	/// <summary>
	/// The source comparison ignores ListeningEnabled by copying the live value into the stored
	/// source before comparing.
	/// </summary>
	private bool BindingCurrent(InstalledReview value)
	{
		if (!HasInstalledOnlineAccount
			|| !ReferenceEquals(_onlineCommit, value.Commit)
			|| _accepted != value.Mode
			|| CaptureLocalIdentity() is not { } local
			|| local.Profile != value.Local.Profile
			|| local.Source with { ListeningEnabled = value.Local.Source.ListeningEnabled }
				!= value.Local.Source
			|| !value.Owner.InstalledFirstUseIdentityCurrent(value.Facts)) return false;
		return Assess(value.Facts, value.Local.Profile.Handle) == "match";
	}

	// Installed-account callers ask only this monotonic gate. Ordinary and setup-aware
	// identity assessment answer account/facts questions and deliberately do not mutate it.
	private bool InstalledIdentityBound
	{
		get
		{
			string outcome;
			// Any exception becomes the outcome exception, and every outcome is noted in
			// diagnostics before being reduced to bound or not.
			try { outcome = BindInstalledIdentity(); }
			catch { outcome = "exception"; }
			FirstUseIdentityDiagnostics.Note(outcome);
			return outcome == "bound";
		}
	}

	/// <summary>
	/// Returns a diagnostic outcome string. An existing binding is only re-validated. A cold
	/// binding needs online completion history for the same profile and source, plus current facts
	/// that match the local handle.
	/// </summary>
	private string BindInstalledIdentity()
	{
		var bound = _installedBinding;
		if (bound is not null)
			return BindingCurrent(bound) ? "bound" : "binding-stale";
		if (!HasInstalledOnlineAccount) return "no-online-account";
		// Once the broader hot course promises online, its in-memory installer is the complete
		// transition boundary. A persisted cold receipt must not turn a failed branch into binding.
		if (_onlineCommit is not null) return "no-history";
		var local = CaptureLocalIdentity();
		if (local is null) return "no-local-identity:" + LocalIdentityGap();
		var existing = ColdCompletionHistory?.Read();
		FirstUseFenlariaIdentityFacts facts;
		// Without history, a startup return may backfill it, but only when current cold facts
		// match and belong to a restored session.
		if (existing is null)
		{
			if (ColdCompletionHistory is null || !ReturningAtStartup) return "no-history";
			// Never use the static account entitlement as a fallback: a wiped local profile can
			// rename a different remote identity, which is exactly what this boundary must see.
			var current = _account.CurrentColdFirstUseFacts();
			if (current is null) return "no-facts";
			var now = Assess(current, local.Profile.Handle);
			if (now != "match") return "assess-" + now;
			if (!_account.IsRestoredColdFirstUseSession(current)) return "not-restored-session";
			if (!BackfillCompletion(local, current)) return "no-history";
			existing = ColdCompletionHistory.Read();
		}
		// Uncertain history, another mode, or another profile or source blocks binding.
		if (existing is { Unconfirmed: true }) return "history-uncertain";
		if (existing is null || existing.Mode != "online") return "history-mode-mismatch";
		if (existing.ProfileId != local.Profile.Id) return "history-profile-mismatch";
		if (existing.SourceKey != local.Source.SourceKey) return "history-source-mismatch";
		facts = _account.CurrentColdFirstUseFacts();
		if (facts is null) return "no-facts";
		var assessment = Assess(facts, local.Profile.Handle);
		if (assessment != "match") return "assess-" + assessment;
		// Commit is null because a cold binding has no in-memory installer, and it is stored only
		// after BindingCurrent confirms it.
		var candidateBinding = new InstalledReview(Guid.NewGuid().ToString("N"), null, _account,
			_accepted, local, facts, DateTimeOffset.MaxValue);
		if (!BindingCurrent(candidateBinding)) return "binding-stale";
		_installedBinding = candidateBinding;
		return "bound";
	}

	/// <summary>
	/// Runs the store's commit callback under the lock, after re-checking that no change, commit or
	/// cancellation holds the accepted row.
	/// </summary>
	private Action<Action> ReceiptCommitGate(FirstUseModeChoice mode) => commit =>
	{
		lock (_onlineCommitGate)
		{
			// A settings write, stop, cancellation, or completed receipt already holding the
			// sealed boundary is authoritative; a conflict here may not enter the store write
			// proof and create a torn identity commit.
			if (_closed || _changing || _accepted != mode || _onlineCommit is not null
				|| _candidateCancel is not null) throw new LocalFirstUseException(
				"firstUse.context_changed");
			commit();
		}
	};

	private static bool ReceiptMatches(FirstUseCompletion receipt, LocalIdentityScope local)
		=> receipt is not null && receipt.Mode == "online" && !receipt.LogDeferred
		&& receipt.ProfileId == local.Profile.Id && receipt.SourceKey == local.Source.SourceKey;

	// Upgrades a genuine pre-add installation without accepting any new typed identity.
	private bool BackfillCompletion(LocalIdentityScope local, FirstUseFenlariaIdentityFacts facts)
	{
		// An existing record is accepted without a write. Otherwise a new online record is saved,
		// with the same ownership test applied before, at and after the commit.
		var completions = ColdCompletionHistory!;
		var mode = _accepted;
		bool StillCurrent() => !_closed && !_changing && _accepted == mode
			&& _onlineCommit is null && HasInstalledOnlineAccount && CaptureLocalIdentity() == local
			&& _account.IsRestoredColdFirstUseSession(facts)
			&& Assess(facts, local.Profile.Handle) == "match";
		lock (_coldBindingGate)
		{
			try
			{
				if (completions.Read() is not null) return true;
				if (!StillCurrent()) return false;
				completions.Save(null, Guid.NewGuid().ToString("N"), "online",
					local.Profile.Id, local.Source.SourceKey, StillCurrent,
					commitGate: ReceiptCommitGate(mode),
					afterCommit: StillCurrent,
					replaceUnreadable: false);
				FirstUseIdentityDiagnostics.Note("history-backfilled");
				return true;
			}
			catch (LocalFirstUseException) { return false; }
		}
	}

	private bool RecordConfirmedCompletion(InstalledReview value)
	{
		var completions = ColdCompletionHistory;
		// Without a completion store there is nothing to record, which counts as success.
		if (completions is null) return true;
		lock (_coldBindingGate)
		{
			try
			{
				FirstUseCompletion existing = null;
				bool repairProtection = false;
				// Unreadable history sets repairProtection, which lets the save replace the
				// unreadable record.
				try { existing = completions.Read(); }
				catch (LocalFirstUseException exception) when (exception.Code
					== "firstUse.completion_read_failed") { repairProtection = true; }
				catch (InvalidDataException) { repairProtection = true; }
				// Do not synthesize the 0.7.x verification record for ordinary startups.
				if (existing is null && !repairProtection && !ReturningAtStartup) return true;
				if (ReceiptMatches(existing, value.Local) && existing is { Unconfirmed: false }) return true;
				if (_closed || _changing || !BindingCurrent(value)) return false;
				completions.Save(existing, Guid.NewGuid().ToString("N"), "online",
					value.Local.Profile.Id, value.Local.Source.SourceKey,
					() => !_closed && !_changing && BindingCurrent(value),
					commitGate: ReceiptCommitGate(value.Mode),
					afterCommit: () => !_closed && !_changing
						&& BindingCurrent(value), replaceUnreadable: repairProtection);
				// The write is read back and must match the local scope and be confirmed,
				// otherwise it counts as a failed write.
				if (completions.Read() is not { } current || !ReceiptMatches(current, value.Local)
					|| current.Unconfirmed) throw new LocalFirstUseException(
					"firstUse.completion_write_failed");
				FirstUseIdentityDiagnostics.Note(repairProtection
					? "history-recovered" : "history-updated");
				return true;
			}
			catch (LocalFirstUseException)
			{
				FirstUseIdentityDiagnostics.Note("history-update-failed");
				return false;
			}
		}
	}
	private FirstUseOnlineIdentityObservation CurrentInstalledIdentity(long revision)
	{
		if (revision != (_accepted?.Revision ?? -1) || !HasInstalledOnlineAccount)
			return new("contextChanged");
		// Evaluated for its side effect: it may create a cold binding before the checks below.
		_ = InstalledIdentityBound;
		if (_installedBinding is { } bound && BindingCurrent(bound))
			return InstalledView("boundOnlineIdentity", bound);
		// An unexpired installed review that still binds is shown with its key, and otherwise the
		// state depends on whether a local identity exists.
		if (_installedReview is { } issued && _identityTime.GetUtcNow() < issued.ExpiresAt
			&& BindingCurrent(issued))
			return InstalledView("installedReviewRequired", issued) with
			{ ConfirmationKey = issued.Key };
		return new(CaptureLocalIdentity() is null ? "needsLocalIdentity" : "identityCheckRequired");
	}

	private async Task<FirstUseOnlineIdentityObservation> ReviewInstalledIdentityAsync(
		long revision, string key, CancellationToken token)
	{
		if (revision < 0 || key is not null && !LocalFirstUseValidation.Id(key))
			throw new LocalFirstUseException("firstUse.invalid_request");
		if (!await _identityGate.WaitAsync(0, token).ConfigureAwait(false))
			throw new LocalFirstUseException("firstUse.operation_in_progress");
		try
		{
			// The pending review is consumed on every call, so each installed key works at most
			// once.
			var issued = _installedReview;
			_installedReview = null;
			if (!HasInstalledOnlineAccount || _accepted?.Revision != revision)
				return new("contextChanged");
			var commit = _onlineCommit;
			var installedMode = _accepted;
			var owner = commit?.Graph.Installation.Owner ?? _account;
			var local = CaptureLocalIdentity();
			if (local is null) return new("needsLocalIdentity");
			if (key is not null
				&& (issued is null || issued.Key != key || !BindingCurrent(issued)
					|| _identityTime.GetUtcNow() >= issued.ExpiresAt))
				return new("contextChanged");
			var read = await owner.ReadInstalledFirstUseIdentityAsync(token).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			// After the remote read, the same installed row, commit and local identity must still
			// hold.
			if (!HasInstalledOnlineAccount || _accepted != installedMode
				|| !ReferenceEquals(_onlineCommit, commit) || CaptureLocalIdentity() != local)
				return new("contextChanged");
			if (read is null || read.State != "observed" || read.Facts is null)
				return new(read?.State ?? "unavailable");
			var assessment = Assess(read.Facts, local.Profile.Handle);
			var candidate = new InstalledReview(Guid.NewGuid().ToString("N"), commit, owner,
				installedMode, local, read.Facts,
				_identityTime.GetUtcNow().AddMinutes(2));
			// A mismatch drops any existing binding and reports the assessment.
			if (assessment != "match")
			{
				_installedBinding = null;
				return InstalledView(assessment, candidate);
			}
			if (!BindingCurrent(candidate)) return new("contextChanged");
			// A plain read while already bound refreshes the binding with the new facts.
			if (key is null && InstalledIdentityBound)
			{
				_installedBinding = candidate;
				return InstalledView("boundOnlineIdentity", candidate);
			}
			// A key confirms only the same context, generation, game identity and display name
			// within its window.
			if (key is not null && issued.Facts.Context == candidate.Facts.Context
				&& issued.Facts.Generation == candidate.Facts.Generation
				&& issued.Facts.Session.AuthoritativeGameIdentity
					== candidate.Facts.Session.AuthoritativeGameIdentity
				&& issued.Facts.Session.DisplayName == candidate.Facts.Session.DisplayName
				&& _identityTime.GetUtcNow() < issued.ExpiresAt)
			{
				// Cold installs record completion history first. If that fails, the review is kept
				// so the same key can be retried.
				if (commit is null && !RecordConfirmedCompletion(candidate))
				{
					_installedReview = candidate;
					throw new LocalFirstUseException("firstUse.completion_write_failed");
				}
				_installedBinding = candidate;
				return InstalledView("boundOnlineIdentity", candidate);
			}
			_installedReview = candidate;
			return InstalledView("installedReviewRequired", candidate) with
			{ ConfirmationKey = candidate.Key };
		}
		finally { _identityGate.Release(); }
	}

	private static FirstUseOnlineIdentityObservation InstalledView(string state, InstalledReview value) =>
		new(state, value.Local.Profile.Handle,
			value.Facts.Session.AuthoritativeGameIdentity.Handle
				?? value.Facts.Session.AuthoritativeGameIdentity.NormalizedHandle,
			value.Facts.Session.DisplayName);

	/// <summary>
	/// Allowed only in online state on the runtime's own root, either with a live committed commit
	/// at the native generation or with live root callbacks.
	/// </summary>
	internal bool CanEnterManualOffline(NativeAccountRuntimeBinding native)
	{
		if (_closed || _changing || Current.State != "online"
			|| !native.OwnsRoot(_account)) return false;
		if (_onlineCommit is { } commit)
			return commit.Committed == _accepted && commit.Graph.IsLive
				&& native.Generation == commit.Graph.Installation.Owner.Generation;
		return native.CaptureRootOnlineCallbacks(_account, native.Generation) is not null;
	}

	internal Task<FirstUseModeObservation> ApplyManualOfflineAsync(long revision, string operationId,
		NativeAccountRuntimeBinding native, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		if (!CanEnterManualOffline(native))
			throw new LocalFirstUseException("firstUse.context_changed");
		// No commit routes to the root transition, and a commit routes to the installed offline
		// transition.
		return _onlineCommit is null
			? ApplyRootOfflineAsync(revision, operationId, native.Generation, native, token)
			: ApplyOfflineAsync(revision, operationId, native.Generation, token);
	}

	// Final replace-to-offline operation for an existing entitled account. It is deliberately
	// disjoint from account creation: no boxed remote acceptance or new identity is involved.
	internal Task<FirstUseModeObservation> ApplyOfflineAsync(long revision, string operationId,
		long accountGeneration, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		if (revision < 0 || !LocalFirstUseValidation.Id(operationId))
			throw new LocalFirstUseException("firstUse.invalid_request");
		// A retry with the same revision, operation id and generation observes the running
		// transition.
		if (_offline is { } existing)
		{
			if (existing.Online.Revision != revision || existing.OperationId != operationId
				|| existing.AccountGeneration != accountGeneration)
				throw new LocalFirstUseException("firstUse.context_changed");
			return Observe(existing.Completion.Task, token);
		}
		if (!_writer.Wait(0)) throw new LocalFirstUseException("firstUse.operation_in_progress");
		OfflineTransition transition;
		try
		{
			var pending = _accepted;
			var commit = _onlineCommit;
			// Requires a finished, live, committed commit for this online row at the named
			// generation.
			if (_closed || _changing || pending is null || pending.Phase != "online"
				|| pending.Revision != revision || pending.OperationId == operationId
				|| _modeStore.Read() != pending
				|| commit?.Committed != pending || !commit.Completion.Task.IsCompletedSuccessfully
				|| commit.Graph.Installation.Owner.Generation != accountGeneration
				|| !commit.Graph.IsLive)
				throw new LocalFirstUseException("firstUse.context_changed");
			lock (_onlineCommitGate)
			{
				if (_closed || _offline is not null || !ReferenceEquals(_onlineCommit, commit))
					throw new LocalFirstUseException("firstUse.context_changed");
				// The epoch bump at registration invalidates earlier fences, and the writer stays
				// held until CompleteOfflineAsync releases it.
				transition = new(this, commit, pending, operationId, accountGeneration,
					Interlocked.Increment(ref _epoch));
				_offline = transition;
				_changing = true;
			}
		}
		catch
		{
			_writer.Release(); throw;
		}
		_ = CompleteOfflineAsync(transition);
		return Observe(transition.Completion.Task, token);
	}

	/// <summary>
	/// Installed offline steps: write the pending row, pause the network, drop review state and
	/// shut the owner down keeping its session, write the completed row, pin the retained account,
	/// then restore sources and native state.
	/// </summary>
	private async Task CompleteOfflineAsync(OfflineTransition transition)
	{
		await Task.Yield();
		var result = new FirstUseModeObservation("recoveryRequired",
			transition.Online.Revision);
		bool retryUnwrittenIntent = false;
		try
		{
			_modeStore.BeginOffline(transition);
			// A rejected pre-promise SignOut is only a stop/drain signal. The server retained
			// the lease in the sealed snapshot, so stale reconciliation must not erase it.
			var retainedAccount = transition.Original.Graph.Installation.Owner
				.NativeNotificationOwner.Item1;
			// The credential version is read only when a retained notification account exists, and
			// it is passed to PinOfflineAccount after the completed write.
			var retainedCredential = retainedAccount is null ? null
				: transition.Original.Graph.Installation.Owner.ReadRetainedCredentialVersion(
					retainedAccount, transition.AccountGeneration);
			result = new("recoveryRequired", transition.Pending.Revision);
			var network = DeviceNetwork.PauseAsync();
			_issuedIdentity = null; _confirmedIdentity = null;
			_preparedOnline = null;
			CancelCandidateLifetime();
			var accountExit = transition.Original.Graph.Installation.Owner
				.ShutdownFirstUseOnlineCandidateAsync();
			await Task.WhenAll(network, accountExit).ConfigureAwait(false);
			// A false shutdown result, or lost ownership or exit proof, leaves the pending row and
			// reports recovery.
			if (!await accountExit.ConfigureAwait(false) || !transition.CompleteCurrent())
				return;
			_modeStore.CompleteOffline(transition);
			// The complete-then-replace receipt is now durable. Restore the exact remote
			// credential ACLs from the offline target before any device source is proven.
			if (retainedAccount is not null)
				_account.PinOfflineAccount(retainedAccount, transition.Completed.Revision,
					() => transition.OwnsTransition && transition.HasPhysicalExit
						&& _modeStore.Read() == transition.Completed, retainedCredential);
			bool sourcesOwned = await _account.RestoreFirstUseLocalSourcesAsync(
					transition.Original.Graph.Sources, transition.Epoch).ConfigureAwait(false)
				&& await transition.Original.Graph.RestoreNativeAsync(transition.Epoch)
					.ConfigureAwait(false);
			if (!sourcesOwned || !transition.OwnsTransition
				|| _modeStore.Read() != transition.Completed) return;
			transition.LocalRestored = true;
			result = new("offline", transition.Completed.Revision, "local", true);
		}
		catch
		{
			// When the pending row was never written and nothing moved, the transition is released
			// for a retry. Otherwise the owner is shut down anyway.
			if (transition.Pending is null)
			{
				FirstUseModeChoice observed = null;
				try { observed = _modeStore.Read(); }
				catch { }
				retryUnwrittenIntent = observed == transition.Online && _accepted == transition.Online
					&& transition.Original.Graph.IsLive;
				if (!retryUnwrittenIntent)
				{
					_issuedIdentity = null;
					_confirmedIdentity = null;
					_preparedOnline = null;
					CancelCandidateLifetime();
					try
					{
						await transition.Original.Graph.Installation.Owner
							.ShutdownFirstUseOnlineCandidateAsync().ConfigureAwait(false);
					}
					catch { }
				}
			}
			result = new("recoveryRequired", _accepted?.Revision ?? transition.Online.Revision);
		}
		finally
		{
			// The release happens under the lock and only if the transition still holds an
			// unwritten intent for an unchanged, live graph.
			if (retryUnwrittenIntent)
				lock (_onlineCommitGate)
				{
					if (!_closed && ReferenceEquals(_offline, transition)
						&& transition.Pending is null && _accepted == transition.Online
						&& transition.Original.Graph.IsLive) _offline = null;
				}
			_changing = false;
			_writer.Release();
			transition.Completion.TrySetResult(result);
		}
	}

	/// <summary>
	/// True only for a completed offline transition of this installation and epoch with a proven
	/// exit, and only while local source reconstruction is allowed.
	/// </summary>
	internal bool OwnsPreservedOfflineInstallation(
		AccountBridgeRuntime.FirstUseBusinessInstallation installation, long epoch)
	{
		var offline = _offline;
		return offline is { Completed: not null } && ReferenceEquals(offline.Original.Graph.Installation,
			installation) && offline.Epoch == epoch && offline.HasPhysicalExit
			&& AllowsLocalSourceReconstruction(epoch);
	}
}
