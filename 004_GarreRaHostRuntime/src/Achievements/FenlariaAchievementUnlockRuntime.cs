/*
 * Tracks achievement unlocks for the current account and turns newly confirmed unlocks into cards
 * and an optional summary. Wake starts one probe per account generation: it delivers any stored
 * unshown unlocks, checks whether today (at UTC+8) already has a trigger date and whether a
 * baseline exists, reads the catalog if needed, records today's date, calls the trigger, and then
 * rereads at fixed offsets until a new confirmation appears. Every store access and every `_reads`
 * update goes through Queue, which runs them one after another. Stale work is dropped by comparing
 * a captured epoch and the owner's (context, generation) pair; Invalidate and RetireAsync both
 * increment the epoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

internal sealed class FenlariaAchievementUnlockRuntime : IDisposable
{
    /// <summary>
    /// Caps how many entries of RereadOffsets are used; with three offsets and a cap of three, all
    /// of them are used.
    /// </summary>
    internal const int MaximumRereads = 3;
    /// <summary>
    /// Applies only when a summary callback exists and more than four unlocks are pending; see
    /// Deliver.
    /// </summary>
    internal const int MaximumIndividualCards = 3;
    /// <summary>
    /// Each offset is measured from the trigger time, not from the previous reread, because
    /// StartRereadsAsync subtracts the elapsed time.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> RereadOffsets = Array.AsReadOnly(new[]
        { TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) });
    /// <summary>
    /// An unlock counts as recent if it falls within this span before the trusted start time, or
    /// after that time up to now.
    /// </summary>
    internal static readonly TimeSpan RecentUnlockWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// After a successful online read, ReserveRead blocks another read of the same context for this
    /// long.
    /// </summary>
    internal static readonly TimeSpan OnlineRereadInterval = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Trigger dates roll over at midnight UTC+8, not at midnight UTC.
    /// </summary>
    private static readonly TimeSpan FenlariaDateOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// After a failed read, or a reserved read that never finished, ReserveRead blocks retries for
    /// this shorter span.
    /// </summary>
    internal static readonly TimeSpan FailedReadRetry = TimeSpan.FromMinutes(15);
    private readonly FenlariaAchievementUnlockStore _store;
    private readonly object _gate = new();
    private readonly Func<(BridgeAccountContext? Context, long Generation)> _owner;
    private readonly Func<BridgeAccountContext, CancellationToken, Task> _trigger;
    private readonly Func<BridgeAccountContext, CancellationToken, Task<FenlariaAchievementCatalog>> _read;
    private readonly Action<long, FenlariaAchievementItem, string> _earned;
    private readonly Action<long, IReadOnlyList<FenlariaAchievementUnlockStore.PendingUnlock>>? _summary;
    private readonly TimeProvider _time;
    private readonly DateTimeOffset? _trustedStartedAt;
    /// <summary>
    /// The wall and monotonic anchors are taken together at construction so Recent can detect later
    /// wall-clock jumps.
    /// </summary>
    private readonly DateTimeOffset _wallAnchor;
    private readonly long _monotonicAnchor;
    /// <summary>
    /// Once cleared it is never set again, so one detected clock jump turns off recent-unlock
    /// detection for the rest of this instance's life.
    /// </summary>
    private bool _clockConsistent = true;
    private CancellationTokenSource? _run;
    /// <summary>
    /// The reread batch in progress; ObserveAsync cancels it when an observation yields a new
    /// confirmation.
    /// </summary>
    private CancellationTokenSource? _rereads;
    private Task _work = Task.CompletedTask;
    private Task _ioWork = Task.CompletedTask;
    private Task? _retirement;
    /// <summary>
    /// Holds the last read per context and whether it succeeded online. It is touched only inside
    /// queued operations, which run one at a time.
    /// </summary>
    private readonly Dictionary<BridgeAccountContext, (long Read, bool Online)> _reads = new();
    private long _epoch;
    private volatile bool _disposed;

    internal FenlariaAchievementUnlockRuntime(string root, Func<(BridgeAccountContext? Context, long Generation)> owner,
        Func<BridgeAccountContext, CancellationToken, Task> trigger,
        Func<BridgeAccountContext, CancellationToken, Task<FenlariaAchievementCatalog>> read,
        Action<long, FenlariaAchievementItem, string> earned, TimeProvider? time = null,
        DateTimeOffset? trustedStartedAt = null,
        Action<long, IReadOnlyList<FenlariaAchievementUnlockStore.PendingUnlock>>? summary = null)
    {
        _store = new FenlariaAchievementUnlockStore(root);
        _owner = owner;
        _trigger = trigger;
        _read = read;
        _earned = earned;
        _summary = summary;
        _time = time ?? TimeProvider.System;
        _trustedStartedAt = trustedStartedAt;
        _wallAnchor = _time.GetUtcNow();
        _monotonicAnchor = _time.GetTimestamp();
    }

    /// <summary>
    /// All three checks must pass: the instance is not retired, no Invalidate or RetireAsync has
    /// run since the epoch was captured, and the owner still reports the same context and
    /// generation.
    /// </summary>
    private bool Current(BridgeAccountContext context, long generation, long epoch)
    {
        return !_disposed && Volatile.Read(ref _epoch) == epoch
               && _owner() == (context, generation);
    }

    /// <summary>
    /// Each queued operation waits for the previous one and ignores its failure, so one faulted
    /// operation does not block the chain. Its own exception still reaches its caller. After
    /// retirement it returns an already cancelled task.
    /// </summary>
    private Task<T> Queue<T>(Func<T> operation)
    {
        Task previous;
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.FromCanceled<T>(new CancellationToken(true));
            }

            previous = _ioWork;
            Task<T> queued = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); } catch { }
                return operation();
            });
            _ioWork = queued;
            return queued;
        }
    }

    /// <summary>
    /// Ignores incomplete contexts and never starts a second probe while one is running. Invalidate
    /// depends on this and calls Wake again once the old probe has finished. The replaced token
    /// source is disposed outside the lock.
    /// </summary>
    internal void Wake()
    {
        (BridgeAccountContext? context, long generation) = _owner();
        if (context is null || !context.IsComplete)
        {
            return;
        }

        long epoch;
        CancellationTokenSource run;
        CancellationTokenSource? previous;
        lock (_gate)
        {
            if (_disposed || !_work.IsCompleted)
            {
                return;
            }

            previous = _run;
            _run = run = new CancellationTokenSource();
            epoch = _epoch;
            _work = Task.Run(() => ProbeAsync(context, generation, epoch, run.Token));
        }

        previous?.Dispose();
    }

    /// <summary>
    /// The catalog is validated and copied before queuing. The reread batch is captured before the
    /// queued work runs, so only the batch active at call time can be cancelled. It is cancelled
    /// only when a new confirmation resulted.
    /// </summary>
    internal async Task<bool> ObserveAsync(BridgeAccountContext context, long generation,
        FenlariaAchievementCatalog catalog, bool offline = false)
    {
        catalog.Validate();
        FenlariaAchievementCatalog copy = catalog.Copy();
        long epoch = Volatile.Read(ref _epoch);
        CancellationTokenSource? batch;
        lock (_gate)
        {
            batch = _epoch == epoch ? _rereads : null;
        }

        bool newConfirmation = await Queue(() => ObserveCore(context, generation, epoch, copy, offline)).ConfigureAwait(false);
        if (newConfirmation && batch is not null)
        {
            CancelRereads(batch);
        }

        return newConfirmation;
    }

    /// <summary>
    /// Example: with the start at 12:00 and five minutes elapsed, an unlock at 11:51 counts, but
    /// one at 11:49 or 12:06 does not. A gap of more than two seconds between the wall clock and
    /// anchor plus monotonic time marks the clock as inconsistent. A trusted start more than two
    /// seconds from the anchor disables the check.
    /// </summary>
    private bool Recent(FenlariaAchievementItem item)
    {
        TimeSpan elapsed = _time.GetElapsedTime(_monotonicAnchor);
        if (elapsed < TimeSpan.Zero
            || (_time.GetUtcNow() - (_wallAnchor + elapsed)).Duration() > TimeSpan.FromSeconds(2))
        {
            _clockConsistent = false;
        }

        if (!_clockConsistent || _trustedStartedAt is not DateTimeOffset started
            || (_wallAnchor - started).Duration() > TimeSpan.FromSeconds(2)
            || item.UnlockedAtUtc is not DateTimeOffset unlocked)
        {
            return false;
        }

        return unlocked > started - RecentUnlockWindow && unlocked <= started + elapsed;
    }

    /// <summary>
    /// Merges unlocked ids into the confirmed set in display order. Before a baseline exists, only
    /// recent unlocks from online reads become pending; after that, every newly confirmed id does.
    /// Offline observation still saves the confirmations and sets the baseline, but it does not
    /// deliver or record a read.
    /// </summary>
    private bool ObserveCore(BridgeAccountContext context, long generation, long epoch,
        FenlariaAchievementCatalog catalog, bool offline)
    {
        if (!Current(context, generation, epoch))
        {
            return false;
        }

        FenlariaAchievementUnlockStore.State state;
        List<FenlariaAchievementUnlockStore.PendingUnlock> pending;
        bool newConfirmation = false;
        using (FenlariaAchievementUnlockStore.Lease lease = _store.Open(context, 40))
        {
            state = lease.Read();
            HashSet<string> confirmed = state.Confirmed.ToHashSet(StringComparer.Ordinal);
            bool baseline = FenlariaAchievementUnlockStore.HasBaseline(state);
            pending = FenlariaAchievementUnlockStore.Unshown(state).ToList();
            foreach (FenlariaAchievementItem item in catalog.Items.Where(static item => item.Unlocked)
                         .OrderBy(static item => item.DisplayOrder))
            {
                // Ids that are already confirmed, or repeated within this catalog, are skipped.
                if (!confirmed.Add(item.Id))
                {
                    continue;
                }

                if (baseline || !offline && Recent(item))
                {
                    pending.Add(new FenlariaAchievementUnlockStore.PendingUnlock(
                        state.OwnerHash + ":" + item.Id,
                        FenlariaAchievementUnlockStore.ForCard(item, _time.GetUtcNow())));
                    // Only online observations count as new confirmations, so offline ones never
                    // cancel rereads.
                    newConfirmation |= !offline;
                }
            }

            // Confirmed ids are stored in ordinal order. Setting Baseline makes every later newly
            // confirmed unlock pending, whether or not it is recent.
            state = state with { Confirmed = confirmed.Order(StringComparer.Ordinal).ToArray(), Pending = pending.ToArray(),
                Baseline = true };
            lease.Save(state, () => Current(context, generation, epoch));
        }

        // A successful online read is stamped Online, which spaces the next optional read by sixty
        // minutes instead of fifteen.
        if (!offline)
        {
            _reads[context] = (_time.GetTimestamp(), true);
        }

        if (offline)
        {
            return false;
        }

        // Delivers every unshown pending unlock, including those left in the store earlier, not
        // only the ones added here.
        Deliver(generation, pending, () => Current(context, generation, epoch));
        return newConfirmation;
    }

    /// <summary>
    /// Example with a summary callback: five pending give three cards plus a summary of two; four
    /// pending give four cards and no summary. Staleness is checked before each card. Callback
    /// exceptions are swallowed so one failing card does not stop the rest.
    /// </summary>
    private void Deliver(long generation, IReadOnlyList<FenlariaAchievementUnlockStore.PendingUnlock> pending,
        Func<bool> isCurrent)
    {
        int delivered = _summary is not null && pending.Count > MaximumIndividualCards + 1
            ? MaximumIndividualCards
            : pending.Count;
        for (int index = 0; index < delivered; index++)
        {
            if (!isCurrent())
            {
                return;
            }

            try
            {
                _earned(generation, pending[index].Item, pending[index].Receipt);
            }
            catch (Exception)
            {
            }
        }

        if (delivered < pending.Count && isCurrent())
        {
            try { _summary!(generation, pending.Skip(delivered).ToArray()); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Only reads unshown unlocks and delivers them; the store is not changed here. Returns true
    /// even when nothing was pending.
    /// </summary>
    private bool DrainCore(BridgeAccountContext context, long generation, long epoch)
    {
        if (!Current(context, generation, epoch))
        {
            return false;
        }

        FenlariaAchievementUnlockStore.PendingUnlock[] pending;
        using (FenlariaAchievementUnlockStore.Lease lease = _store.Open(context, 40))
        {
            pending = FenlariaAchievementUnlockStore.Unshown(lease.Read());

        }

        if (pending.Length != 0)
        {
            Deliver(generation, pending, () => Current(context, generation, epoch));
        }

        return true;
    }

    /// <summary>
    /// Reserves the slot by stamping (now, false). A read that then fails or never returns still
    /// blocks retries for fifteen minutes, and a successful ObserveCore replaces the stamp with an
    /// Online one.
    /// </summary>
    private bool ReserveRead(BridgeAccountContext context, long generation, long epoch)
    {
        if (!Current(context, generation, epoch))
        {
            return false;
        }

        long now = _time.GetTimestamp();
        if (_reads.TryGetValue(context, out (long Read, bool Online) previous)
            && _time.GetElapsedTime(previous.Read, now) < (previous.Online ? OnlineRereadInterval : FailedReadRetry))
        {
            return false;
        }

        _reads[context] = (now, false);
        return true;
    }

    /// <summary>
    /// Register is true when today's UTC+8 date is not yet stored. Both flags are false for stale
    /// callers.
    /// </summary>
    private (bool Register, bool Baseline) DateState(BridgeAccountContext context, long generation, long epoch)
    {
        if (!Current(context, generation, epoch))
        {
            return (false, false);
        }

        using FenlariaAchievementUnlockStore.Lease lease = _store.Open(context, 40);
        var state = lease.Read();
        DateOnly today = DateOnly.FromDateTime(_time.GetUtcNow().ToOffset(FenlariaDateOffset).DateTime);
        return (!state.TriggerDates.Contains(today), FenlariaAchievementUnlockStore.HasBaseline(state));
    }

    /// <summary>
    /// Staleness and cancellation are checked again after every await, because the owner or epoch
    /// may change in between. Recoverable failures end the probe quietly; any other exception
    /// faults `_work`.
    /// </summary>
    private async Task ProbeAsync(BridgeAccountContext context, long generation, long epoch, CancellationToken token)
    {
        try
        {
            await Queue(() => DrainCore(context, generation, epoch)).ConfigureAwait(false);
            if (token.IsCancellationRequested || !Current(context, generation, epoch))
            {
                return;
            }

            var date = await Queue(() => DateState(context, generation, epoch)).ConfigureAwait(false);
            if (token.IsCancellationRequested || !Current(context, generation, epoch))
            {
                return;
            }

            // Today is already registered, so only an optional catalog read is done, subject to
            // ReserveRead spacing, and no trigger is sent.
            if (!date.Register)
            {
                if (await Queue(() => ReserveRead(context, generation, epoch)).ConfigureAwait(false))
                {
                    await ReadOptionalAsync().ConfigureAwait(false);
                }

                return;
            }

            if (!date.Baseline)
            {
                if (!await Queue(() => ReserveRead(context, generation, epoch)).ConfigureAwait(false))
                {
                    return;
                }

                await ReadOptionalAsync().ConfigureAwait(false);
                if (token.IsCancellationRequested || !Current(context, generation, epoch))
                {
                    return;
                }

                // 基线不受日期占位妨碍；基线读取不得替今日触发占位。
                date = await Queue(() => DateState(context, generation, epoch)).ConfigureAwait(false);
                if (!date.Baseline)
                {
                    return;
                }
            }

            // Registration checks the date and the baseline again inside the lease, so two probes
            // cannot both register today.
            if (!await Queue(() => RegisterTriggerDateCore(context, generation, epoch)).ConfigureAwait(false)
                || token.IsCancellationRequested || !Current(context, generation, epoch))
            {
                return;
            }

            // The date is saved before the trigger runs. If the trigger fails recoverably, today
            // stays registered and no rereads run until the next UTC+8 day.
            await _trigger(context, token).ConfigureAwait(false);
            await StartRereadsAsync().ConfigureAwait(false);
        }
        catch (Exception failure) when (Recoverable(failure))
        {
        }

        // Read or observe failures are recorded only while the probe is still current and not
        // cancelled. The Online=false stamp lets ReserveRead retry after fifteen minutes.
        async Task ReadOptionalAsync()
        {
            bool failed = false;
            try
            {
                FenlariaAchievementCatalog observed = await _read(context, token).ConfigureAwait(false);
                if (token.IsCancellationRequested || !Current(context, generation, epoch))
                {
                    return;
                }

                await ObserveAsync(context, generation, observed).ConfigureAwait(false);
            }
            catch (Exception failure) when (Recoverable(failure) && Current(context, generation, epoch) && !token.IsCancellationRequested)
            {
                failed = true;
            }

            if (failed)
            {
                try
                {
                    await Queue(() =>
                    {
                        if (Current(context, generation, epoch))
                        {
                            _reads[context] = (_time.GetTimestamp(), false);
                        }

                        return true;
                    }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        // The batch token is linked to the probe token, so cancelling either one stops the
        // rereads. The loop stops at the first new confirmation. A failed reread falls through to
        // the next offset.
        async Task StartRereadsAsync()
        {
            long triggeredAt = _time.GetTimestamp();
            CancellationTokenSource rereads;
            lock (_gate)
            {
                if (_disposed || _epoch != epoch)
                {
                    return;
                }

                rereads = _rereads = CancellationTokenSource.CreateLinkedTokenSource(token);
            }

            try
            {
                CancellationToken rereadToken = rereads.Token;
                foreach (TimeSpan offset in RereadOffsets.Take(MaximumRereads))
                {
                    // Example: if the first reread finishes eight seconds after the trigger, the
                    // wait before the ten-second reread is two seconds; a negative delay skips
                    // waiting.
                    TimeSpan delay = offset - _time.GetElapsedTime(triggeredAt);
                    if (delay > TimeSpan.Zero)
                    {
                        // The injected TimeProvider drives the delay, so it follows the same clock
                        // as the timestamps.
                        await Task.Delay(delay, _time, rereadToken).ConfigureAwait(false);
                    }

                    if (token.IsCancellationRequested || !Current(context, generation, epoch) || rereadToken.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        FenlariaAchievementCatalog observed = await _read(context, rereadToken).ConfigureAwait(false);
                        if (token.IsCancellationRequested || !Current(context, generation, epoch))
                        {
                            return;
                        }

                        if (await ObserveAsync(context, generation, observed).ConfigureAwait(false))
                        {
                            return;
                        }
                    }
                    catch (Exception failure) when (Recoverable(failure) && Current(context, generation, epoch) && !rereadToken.IsCancellationRequested)
                    {
                    }
                }
            }
            finally
            {
                lock (_gate)
                {
                    // Clears the field only if it still refers to this batch, so a newer batch is
                    // left in place.
                    if (ReferenceEquals(_rereads, rereads))
                    {
                        _rereads = null;
                    }
                }

                rereads.Dispose();
            }
        }

        bool RegisterTriggerDateCore(BridgeAccountContext context, long generation, long epoch)
        {
            if (token.IsCancellationRequested || !Current(context, generation, epoch))
            {
                return false;
            }

            using FenlariaAchievementUnlockStore.Lease lease = _store.Open(context, 40);
            var state = lease.Read();
            DateOnly today = DateOnly.FromDateTime(_time.GetUtcNow().ToOffset(FenlariaDateOffset).DateTime);
            if (state.TriggerDates.Contains(today) || !FenlariaAchievementUnlockStore.HasBaseline(state))
            {
                return false;
            }

            lease.Save(state with { TriggerDates = [.. state.TriggerDates, today] },
                () => !token.IsCancellationRequested && Current(context, generation, epoch));
            return true;
        }
    }

    /// <summary>
    /// Exceptions not listed here escape ProbeAsync and fault `_work`, where RetireAsync and
    /// WaitForIdleAsync report them.
    /// </summary>
    private static bool Recoverable(Exception failure) => failure is IOException or UnauthorizedAccessException
        or InvalidOperationException or System.Net.Http.HttpRequestException or OperationCanceledException
        or JsonException or AccountBridgeHostException;

    /// <summary>
    /// Tolerates sources that are already disposed and exceptions thrown by cancellation callbacks.
    /// </summary>
    private static void Cancel(CancellationTokenSource? run)
    {
        try { run?.Cancel(); }
        catch (ObjectDisposedException) { }
        catch (AggregateException) { }
    }

    /// <summary>
    /// Cancels only while the batch is still the active one; the identity check runs under the
    /// lock.
    /// </summary>
    private void CancelRereads(CancellationTokenSource batch)
    {
        bool current;
        lock (_gate)
        {
            current = ReferenceEquals(_rereads, batch);
        }

        if (current)
        {
            Cancel(batch);
        }
    }

    /// <summary>
    /// Incrementing the epoch makes all captured work stale. Because Wake refuses while `_work` is
    /// running, the restart is chained after the old probe instead.
    /// </summary>
    internal void Invalidate(long generation)
    {
        CancellationTokenSource? run;
        Task work;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _epoch++;
            run = _run;
            work = _work;
        }

        Cancel(run);
        // Not awaited; the restart runs in the background.
        RestartAfterDrainAsync(work);
    }

    /// <summary>
    /// The finally block calls Wake even when the old probe faulted or was cancelled.
    /// </summary>
    private async Task RestartAfterDrainAsync(Task work)
    {
        try { await work.ConfigureAwait(false); }
        finally { Wake(); }
    }

    /// <summary>
    /// Repeated calls return the same task. The token source of the running probe is disposed only
    /// after both the probe and the queued operations have settled. Cancellation counts as a clean
    /// finish, while other failures fault the returned task.
    /// </summary>
    internal Task RetireAsync()
    {
        CancellationTokenSource? run;
        Task work, io;
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_retirement is not null)
            {
                return _retirement;
            }

            _disposed = true;
            _epoch++;
            run = _run;
            work = _work;
            io = _ioWork;
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _retirement = completion.Task;
        }

        Cancel(run);
        _= Settle();
        return completion.Task;

        async Task Settle()
        {
            try
            {
                await Task.WhenAll(work, io).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                run?.Dispose();
                completion.TrySetResult();
                return;
            }
            catch (Exception failure)
            {
                run?.Dispose();
                completion.TrySetException(failure);
                return;
            }

            run?.Dispose();
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Takes a snapshot of both chains under the lock; work queued later is not awaited.
    /// </summary>
    internal Task WaitForIdleAsync()
    {
        lock (_gate)
        {
            return Task.WhenAll(_work, _ioWork);
        }
    }

    /// <summary>
    /// Starts retirement without waiting for running work to finish.
    /// </summary>
    public void Dispose()
    {
        _ = RetireAsync();
    }
}
