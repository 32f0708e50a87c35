/*
 * Finds local game log files and, for a confirmed profile, turns live reads of the selected log
 * into published views. LocalGameLogSearch walks previously chosen paths, then the running game's
 * log, then the locator's results, and keeps at most eight valid candidates within two seconds.
 * LocalGameLogRuntime makes its changes under one gate. Sample works out which source and profile
 * own the detector, reads the log only while the running process matches that source, and
 * publishes an observation that Current reuses for up to ten seconds. Each step re-reads the mode
 * and store, and Suspend runs whenever either has moved.
 */
using System.Collections.Concurrent;
using System.Linq;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Onboarding;

#pragma warning disable CA2000

/// <summary>
/// Path is the checked selection path, and Version holds the channel that ChannelOf reported for
/// it.
/// </summary>
internal sealed record LocalGameLogCandidate(string Path, string Version);

/// <summary>
/// Complete is false only when the time limit cut the search short; stopping at the eight-candidate
/// cap still counts as complete.
/// </summary>
internal sealed record LocalGameLogSearchResult(
    IReadOnlyList<LocalGameLogCandidate> Candidates,
    bool Complete);

/// <summary>
/// Bounded, cancellable search for local game log candidates.
/// </summary>
internal sealed class LocalGameLogSearch(
    GameLogLocator? locator = null,
    Func<GameProcessSession>? process = null,
    TimeProvider? time = null)
{
	/// <summary>
	/// Null collaborators fall back to defaults when used; the locator is created on the first Find
	/// and kept after that.
	/// </summary>
	private GameLogLocator? _locator = locator;
	private Func<GameProcessSession>? _process = process;
	private TimeProvider? _time = time;
	internal const int MaximumCandidates = 8;
    internal static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Defaults to five seconds: the two-second search limit plus three.
	/// </summary>
	internal TimeSpan HardStop { get; set; } = MaximumDuration + TimeSpan.FromSeconds(3);
	/// <summary>
	/// Offers the previously chosen logs first, then the running game's, then those the locator
	/// finds, each once and only if the selection would accept it. Every candidate is added to
	/// collected under its lock as soon as it is found. Past MaximumDuration the search stops and
	/// reports itself incomplete; live throws when the caller's context has changed.
	/// </summary>
	internal LocalGameLogSearchResult Find(IEnumerable<string> previous, Action live,
		CancellationToken token, List<LocalGameLogCandidate> collected)
	{
		var clock = _time ?? TimeProvider.System;
		var started = clock.GetTimestamp();
		// The process is probed once per search, so the running log reflects the state at the
		// start.
		var process = (_process ?? GameLogIdentityReader.Probe)();
		// Only a running process with a known log path adds one extra path.
		string[] running = process.State == "running" && process.LogPath is { } log ? [log] : [];
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var found = new List<LocalGameLogCandidate>();
		// The order sets priority: a path seen again later is skipped by the case-insensitive set
		// and keeps its first position.
		foreach (var path in previous.Concat(running).Concat((_locator ??= new GameLogLocator()).Logs()))
		{
			token.ThrowIfCancellationRequested();
			live();
			// The limit is checked only between paths, so a slow Candidate check can run past it;
			// whatever was found so far comes back as incomplete.
			if (clock.GetElapsedTime(started) >= MaximumDuration) return new(found, false);
			if (!seen.Add(path) || Candidate(path) is not { } candidate) continue;
			found.Add(candidate);
			// Adding to the caller's list under its lock lets another thread read partial results
			// while the search is still running.
			lock (collected) collected.Add(candidate);
			if (found.Count == MaximumCandidates) break;
		}
		// Checked once more so that a context change during the last iteration throws instead of
		// returning a complete result.
		live();
		return new(found, true);
	}
	/// <summary>
	/// Returns null for a path with no channel, a path the validator rejects, or a checked path
	/// that does not exist.
	/// </summary>
	private static LocalGameLogCandidate? Candidate(string path)
	{
		if (GameLogLocator.ChannelOf(path) is not { } channel) return null;
		try
		{
			var checkedPath = LocalGameEvidenceValidation.SelectionPath(path, channel);
			return File.Exists(checkedPath) ? new(checkedPath, channel) : null;
		}
		catch (LocalFirstUseException) { return null; }
	}
}
/// <summary>
/// Owns the confirmed profile's log reader and publishes nothing after its work is retired.
/// </summary>
internal sealed class LocalGameLogRuntime
{
	private readonly LocalFirstUseStore _store;
	private readonly Func<(bool Active, long Generation)> _localMode;
	private readonly object _gate = new();
	/// <summary>
	/// ApplyListening and Sample stop when Enter returns null; once this is closed, ReadMode
	/// reports (false, -1).
	/// </summary>
	private readonly AsyncWorkRetirement _work = new();
	private readonly Func<GameProcessSession> _probe;
	private readonly TimeProvider _clock;
	private readonly GameLogIdentityReader _reader;
	/// <summary>
	/// Written with Volatile.Write so that Current can read it without taking the gate.
	/// </summary>
	private Observation? _published;
	/// <summary>
	/// The owner that the reader's accumulated state belongs to; when it changes, the reader is
	/// reset.
	/// </summary>
	private Owner? _readerOwner;
	private LocalGameplayTimeRuntime? _statistics;
	public LocalGameLogRuntime(
		LocalFirstUseStore store,
		Func<(bool Active, long Generation)> localMode,
		Func<GameProcessSession>? probe = null,
		TimeProvider? time = null)
	{
		_store = store;
		_localMode = localMode;
		_probe = probe ?? GameLogIdentityReader.Probe;
		_clock = time ?? TimeProvider.System;
		_reader = new GameLogIdentityReader(new GameLogSessionTracker(), live: true);
	}
	internal void AttachStatistics(LocalGameplayTimeRuntime value)
	{
		lock (_gate)
		{
			// Attaching the same instance again is accepted; a different instance, a retired
			// runtime or statistics built for another runtime throws.
			if (_work.IsClosed || !value.IsFor(this) || _statistics is not null &&
				!ReferenceEquals(_statistics, value))
				throw new InvalidOperationException(
					"The local statistics slot is already owned.");
			_statistics = value;
		}
	}
	internal bool BlocksAccountSlot
	{
		get
		{
			try
			{
				var (active, generation) = ReadMode();
				// A negative generation means unavailable or retired, which also blocks the slot,
				// as does a mode read that fails.
				return active || generation < 0;
			}
			catch (LocalFirstUseException) { return true; }
		}
	}
	internal LocalGameLogView Current
	{
		get
		{
			try
			{
				var (active, generation) = ReadMode();
				if (generation < 0) return View("unavailable");
				if (!active) return View("inactive");
				var snapshot = _store.Read();
				var selected = Selected(snapshot);
				var owner = Resolve(snapshot, generation);
				var published = Volatile.Read(ref _published);
				var at = _clock.GetUtcNow();
				// Example: published at 12:00:00 and read at 12:00:08 with the same owner returns
				// the cached view; at 12:00:11, or if the clock went backwards, the state is
				// derived instead.
				if (owner is not null && published?.Owner == owner &&
					at >= published.At && at - published.At <= TimeSpan.FromSeconds(10))
				{
					// The mode is read again so that a change since the first read cannot return a
					// view from the old generation.
					var observed = ReadMode();
					if (observed == (active, generation)) return published.View;
				}
				// Checks run in order, so a source with listening switched off reports stopped
				// even when it has no confirmed owner.
				string state = selected is null ? "unselected" :
					selected.ListeningEnabled == false ? "stopped" :
					owner is null ? "needsIdentity" :
					selected.ListeningEnabled is null ? "choiceRequired" : "waiting";
				return View(state, selected);
			}
			catch (LocalFirstUseException) { return View("unavailable"); }
		}
	}
	internal LocalGameLogView ApplyListening(string sourceKey, bool enabled)
	{
		using var operation = _work.Enter(CancellationToken.None);
		if (operation is null)
			throw new LocalFirstUseException("firstUse.context_changed");
		lock (_gate)
		{
			var mode = ReadMode();
			if (mode.Active is false || mode.Generation < 0)
				throw new LocalFirstUseException("firstUse.context_changed");
			var snapshot = _store.Read();
			var selected = Selected(snapshot);
			if (selected is null || selected.SourceKey != sourceKey)
				throw new LocalFirstUseException("firstUse.source_changed");
			// The store gets the revision read above, a fresh operation id, and a predicate that
			// re-checks that the mode and selection are unchanged.
			_store.SetListening(snapshot.Revision, Op(), sourceKey, enabled,
				() => ReadMode() == mode && Selected(_store.Read()) == selected);
			// Suspend followed by Sample restarts the detector for the new setting; Sample's
			// TryEnter succeeds because Monitor lets the same thread enter again.
			Suspend();
			Sample();
			var fresh = _store.Read();
			// Confirms that the write took effect and nothing moved before returning the current
			// view.
			if (fresh.SelectedSourceKey != sourceKey ||
				Selected(fresh) is not { } freshSelected ||
				freshSelected.ListeningEnabled != enabled ||
				ReadMode() != mode)
				throw new LocalFirstUseException("firstUse.context_changed");
			return Current;
		}
	}
	internal void Suspend()
	{
		lock (_gate)
		{
			Volatile.Write(ref _published, null);
			// Clearing the owner makes the next Sample see an owner change and start from a reset
			// reader.
			_readerOwner = null;
			_reader.Reset();
			_statistics?.Suspend();
		}
	}
	internal void Sample()
	{
		using var operation = _work.Enter(CancellationToken.None);
		if (operation is null) return;
		// If another call holds the gate, this one skips instead of waiting.
		if (!Monitor.TryEnter(_gate)) return;
		try
		{
			var mode = ReadMode();
			if (mode.Active is false || mode.Generation < 0) { Suspend(); return; }
			var snapshot = _store.Read();
			var selected = Selected(snapshot);
			var owner = Resolve(snapshot, mode.Generation);
			if (owner != _readerOwner)
			{
				_reader.Reset();
				_readerOwner = owner;
				Volatile.Write(ref _published, null);
			}
			// A non-null owner implies a selected source, because Resolve uses the same selection.
			if (owner is null || selected.ListeningEnabled != true) { Suspend(); return; }
			var process = _probe();
			var sampled = _clock.GetUtcNow();
			// When the process does not match the selected log, the published state names why:
			// notRunning, processUnknown for an unknown state, otherwise otherSource.
			if (!FreshGameEvidenceReader.Matches(process, selected.LogPath, sampled))
			{
				_reader.Reset();
				Publish(process.State is "notRunning" ? "notRunning" :
					process.State is "unknown" ? "processUnknown" : "otherSource",
					owner, mode, sampled);
				return;
			}
			var observation = _reader.ReadCurrent(selected.LogPath, process, sampled);
			// A second probe that differs from the first means the process changed during the
			// read, so the observation is dropped.
			if (_probe() != process)
			{
				Suspend();
				return;
			}
			var observedMode = ReadMode();
			var fresh = _store.Read();
			// A clock reading earlier than the sample time also discards the result.
			if (observedMode != mode || Resolve(fresh, mode.Generation) != owner ||
				_clock.GetUtcNow() < sampled)
			{
				Suspend();
				return;
			}
			if (observation.State == "ambiguous" ||
				(observation.State == "identified" &&
					!owner.Profile.Handle.Equals(
						observation.Handle, StringComparison.OrdinalIgnoreCase)))
			{
				// Never promote or weaken a confirmed profile from ambiguous evidence;
				// only the opaque source-scoped detector revision is invalidated.
				_store.InvalidateSourceIdentity(snapshot.Revision, Op(), selected.SourceKey,
					() => ReadMode() == mode && Resolve(_store.Read(), mode.Generation) == owner &&
					_probe() == process);
				Suspend();
				return;
			}
			// Only identified becomes ready, and only then are the handle and session snapshot
			// included; other states are published under their own names.
			Publish(observation.State is "identified" ? "ready" : observation.State,
				owner, mode, sampled,
				observation.State is "identified" ? _reader.SessionSnapshot(sampled) : null);
		}
		catch (Exception ex) when (ex is LocalFirstUseException or IOException or
			UnauthorizedAccessException or InvalidOperationException or ArgumentException or
			NotSupportedException or System.Security.SecurityException) { Suspend(); }
		finally
		{
			Monitor.Exit(_gate);
			// Runs after the gate is released, including after a suspend or a caught failure, but
			// not when the gate was busy.
			if (!_work.IsClosed) _statistics?.Sample();
		}
	}
	internal async Task RetireAsync()
	{
		// After closing, ReadMode reports (false, -1), so Suspend clears whatever a last operation
		// published.
		await _work.Close().ConfigureAwait(false);
		Suspend();
	}
	private void Publish(
		string state,
		Owner owner,
		(bool Active, long Generation) mode,
		DateTimeOffset at,
		GameLogSessionSnapshot? session = null)
	{
		// Re-checked just before writing, so that a mode or owner change since sampling publishes
		// nothing.
		var observedMode = ReadMode();
		if (observedMode != mode ||
			Resolve(_store.Read(), mode.Generation) != owner)
		{
			Suspend();
			return;
		}
		Volatile.Write(ref _published, new Observation(
			owner,
			View(
				state,
				owner.Source,
				at,
				state is "ready" ? owner.Profile.Handle : null,
				session),
			at));
	}
	private static LocalGameLogView View(
		string state,
		LocalFirstUseSource? source = null,
		DateTimeOffset? at = null,
		string? handle = null,
		GameLogSessionSnapshot? session = null) =>
		new(state, source?.SourceKey, source?.Version, source?.ListeningEnabled,
			at, handle, session);
	/// <summary>Only a fully confirmed, fresh read profile owns the log detector.</summary>
	private static Owner? Resolve(LocalFirstUseSnapshot snapshot, long generation)
	{
		var source = Selected(snapshot);
		// The profile must match the source's confirmed id and must also be the active profile.
		var profile = snapshot.Profiles.SingleOrDefault(p => p.Id == source?.ConfirmedProfileId);
		if (source is null || profile is null || source.NeedsFreshGameEvidence ||
			snapshot.ActiveProfileId != profile.Id) return null;
		return new Owner(generation, source, profile);
	}
	private static LocalFirstUseSource? Selected(LocalFirstUseSnapshot snapshot) =>
		snapshot.Sources.SingleOrDefault(
			s => s.SourceKey == snapshot.SelectedSourceKey);
	/// <summary>
	/// Each store write gets a new 32-character hexadecimal id.
	/// </summary>
	private static string Op() => Guid.NewGuid().ToString("N");
	/// <summary>
	/// Record value equality drives the owner comparisons in Sample, Current and Publish.
	/// </summary>
	private sealed record Owner(
		long Generation,
		LocalFirstUseSource Source,
		LocalDeviceProfile Profile);
	private sealed record Observation(
		Owner? Owner, LocalGameLogView View, DateTimeOffset At);
	private (bool Active, long Generation) ReadMode()
	{
		// Closure is checked before and after the callback, so a retirement during the call still
		// reads as retired.
		if (_work.IsClosed) return (false, -1);
		try
		{
			var mode = _localMode();
			return _work.IsClosed ? (false, -1) : mode;
		}
		catch { throw new LocalFirstUseException("firstUse.context_changed"); }
	}
}
#pragma warning restore CA2000
