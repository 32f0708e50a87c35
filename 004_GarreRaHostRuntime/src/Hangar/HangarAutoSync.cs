/*
 * Debounces hangar publication: each queued owner, generation and revision waits one second, then
 * calls the publish delegate and reports the returned cloud revision through the change callback.
 * A newer queued request cancels the pending one. Every run holds a lease from the shared
 * retirement tracker, so disposal can cancel outstanding work and RetireAsync can wait for it to
 * finish.
 */
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

internal sealed class HangarAutoSync:IDisposable{
 private readonly Func<BridgeAccountContext,long,long,CancellationToken,Task<(HangarPublicationOutcome Outcome,long CloudRevision)>> _publish;
 private readonly Action<long> _changed;
 private readonly Func<TimeSpan,CancellationToken,Task> _delay;
 private readonly object _gate=new();
 private readonly AsyncWorkRetirement _retirement=new();
 private Task _running=Task.CompletedTask;
 private AsyncWorkRetirement.Lease? _pending;
 private Work? _last;
 private bool _disposed;
 internal HangarAutoSync(Func<BridgeAccountContext,long,long,CancellationToken,Task<(HangarPublicationOutcome Outcome,long CloudRevision)>> publish,Action<long> changed,Func<TimeSpan,CancellationToken,Task>? delay=null){_publish=publish;_changed=changed;_delay=delay??Task.Delay;}
 /// <summary>
 /// Work is a record, so a request with the same owner, generation and revision as the one in
 /// flight gets the existing task instead of a second publish.
 /// </summary>
 internal Task Queue(BridgeAccountContext owner,long generation,long revision){AsyncWorkRetirement.Lease cancellation;var work=new Work(owner,generation,revision);lock(_gate){if(_disposed)return Task.CompletedTask;if(work==_last)return _running;_pending?.Cancel();_last=work;cancellation=_pending=_retirement.Enter();return _running=Task.Run(()=>Run(work,cancellation));}}
 /// <summary>
 /// Publish failures other than cancellation are swallowed. _last is cleared only after an
 /// uncancelled run, so queueing the same work again afterwards publishes again.
 /// </summary>
 private async Task Run(Work work,AsyncWorkRetirement.Lease cancellation){using var _=cancellation;try{await _delay(TimeSpan.FromSeconds(1),cancellation.Token).ConfigureAwait(false);var outcome=await _publish(work.Owner,work.Generation,work.Revision,cancellation.Token).ConfigureAwait(false);cancellation.Token.ThrowIfCancellationRequested();_changed(outcome.CloudRevision);}catch(OperationCanceledException){throw;}catch{}finally{lock(_gate){if(_pending==cancellation)_pending=null;if(work==_last&&!cancellation.Token.IsCancellationRequested)_last=null;}}}
 internal void Invalidate(long generation=0){lock(_gate){_last=null;_pending?.Cancel();_pending=null;}}
 internal Task RetireAsync(){Dispose();return _retirement.Close();}
 public void Dispose(){lock(_gate){_disposed=true;Invalidate();}_retirement.Close();}
 private sealed record Work(BridgeAccountContext Owner,long Generation,long Revision);
}
