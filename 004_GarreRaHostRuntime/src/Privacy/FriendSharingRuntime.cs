/*
 * Keeps a friend-sharing live presence published for whichever account the current input names,
 * using a timer that ticks every five seconds. Each tick passes through a one-permit gate. It
 * checks that owner and generation have not changed, re-reads the saved sharing settings at most
 * every five minutes, and then lets a FriendSharingPublication start, publish or stop through the
 * remote. Reads and saves requested from outside run inside the same work scopes, and saves hold
 * the gate while pausing publication. RetireAsync runs once: it marks the runtime disposed, closes
 * in-flight work, retires the timer and cancels the lifetime token.
 */
using System.Net;
using System.Net.Http;
using FriendSharedFields = GarreRa.Core.Presence.PlayerSharedStateFields;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class FriendSharingRuntime : IDisposable
{
    internal Action<string,string>? Diagnostic { get; set; }
    private readonly IFriendSharingRemote _remote;
    private readonly Func<PrivacyPublicationInput?> _current;
    private readonly Func<bool> _allowed;
    private readonly Func<GarreRa.Core.Presence.PlayerPresenceVisibilityMode> _visibility;
    private readonly TimeProvider _time;
    private readonly DeferredWorkTimer _timer;
    private readonly AsyncWorkRetirement _work=new();
    private readonly SemaphoreSlim _gate=new(1,1);
    private readonly CancellationTokenSource _lifetime=new();
    private readonly object _exitGate=new();
    /// <summary>
    /// Replaced with a fresh publisher whenever the input's owner or generation changes, so session
    /// state never carries across accounts.
    /// </summary>
    private FriendSharingPublication _publisher;
    /// <summary>
    /// A null value, together with a default _lastRead, forces the next tick to read settings
    /// before publishing again.
    /// </summary>
    private FriendSharingRemoteSnapshot? _saved;
    private PrivacyPublicationInput? _owner;
    private DateTimeOffset _lastRead;
    /// <summary>
    /// _paused is a nesting counter, and _tickPending is a 0/1 flag that merges ticks arriving
    /// while the gate is held.
    /// </summary>
    private int _paused,_tickPending;
    private bool _shutdown;
    private volatile bool _disposed;
    private Task? _exit;
    /// <summary>
    /// Holds "inactive", "active" or "unconfirmed", set after stops, ticks and saves.
    /// </summary>
    internal string State{get;private set;}="inactive";
    internal FriendSharingRuntime(IFriendSharingRemote remote,Func<PrivacyPublicationInput?> current,Func<bool> allowed,
        Func<GarreRa.Core.Presence.PlayerPresenceVisibilityMode> visibility,bool startTimer=true,TimeProvider? timeProvider=null)
    {
        _remote=remote;_current=current;_allowed=allowed;_visibility=visibility;_time=timeProvider??TimeProvider.System;
        _publisher=CreatePublisher();
        _timer=new(_time,TickAsync,TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(5));
        if(startTimer)_timer.Start();
    }
    /// <summary>
    /// Returns false once the runtime is retired or a shutdown stop has been requested.
    /// </summary>
    internal bool StartDeferredWork()=>!_disposed&&!_shutdown&&_timer.Start();
    /// <summary>
    /// The start call sends no session, sequence 0 and no source. The stop delegate sends "offline"
    /// instead of "stop" after a shutdown stop.
    /// </summary>
    private FriendSharingPublication CreatePublisher()=>new(
        Snapshot,
        (v,ct)=>Observe("start",()=>_remote.WriteFriendLiveAsync(v.Input,"start",v.Revision,null,0,null,ct)),
        async(v,session,sequence,source,ct)=>await Observe("publish",()=>_remote.WriteFriendLiveAsync(v.Input,"publish",v.Revision,session,sequence,source,ct)),
        async(v,session,ct)=>{var action=_shutdown?"offline":"stop";await Observe(action,()=>_remote.WriteFriendLiveAsync(v.Input,action,v.Revision,session,0,null,ct));});
    /// <summary>
    /// Reports "started" and then one outcome to Diagnostic. Exceptions from the diagnostic
    /// callback are swallowed, so reporting cannot change the result, and the operation's own
    /// exception is rethrown unchanged.
    /// </summary>
    private async Task<T> Observe<T>(string action,Func<Task<T>> operation)
    {
        void Report(string outcome)
        {
            try{Diagnostic?.Invoke(action,outcome);}catch{}
        }
        Report("started");
        try{var result=await operation();Report("succeeded");return result;}
        catch(Exception ex)
        {
            var outcome=ex is OperationCanceledException?"cancelled":
            ex is HttpRequestException?"transportFailed":
            ex is System.Text.Json.JsonException?"invalidResponse":
            ex is AccountBridgeHostException?"accountOrServiceRejected":"failed";
            Report(outcome);throw;
        }
    }
    private FriendSharingPublicationSnapshot? Snapshot()
    {
        var input=_current();
        // Null unless settings have been read and the current input still matches the owner and
        // generation recorded by the last tick.
        if(_disposed||input==null||_saved?.Fields==null||_owner==null||input.Owner!=_owner.Owner||input.Generation!=_owner.Generation)return null;
        // Enabled also needs at least one successful read, since _lastRead stays default until
        // then.
        return new(input,_saved.Revision,_saved.Fields.Value,!_shutdown&&_paused==0&&_allowed()&&_lastRead!=default,_visibility());
    }
    /// <summary>
    /// Calls nest, so two Pause calls need two Resume calls before ticks publish again.
    /// </summary>
    internal void Pause()=>Interlocked.Increment(ref _paused);
    internal void Resume()=>Interlocked.Decrement(ref _paused);
    internal async Task<bool> StopAsync(CancellationToken token,bool shutdown=false)
    {
        using var work=_work.Enter(token);
        // Once set, the shutdown flag is only cleared when a tick sees an owner change, so later
        // ticks keep publication stopped.
        if(work==null||_disposed)return false;token=work.Token;if(shutdown)_shutdown=true;
        await _gate.WaitAsync(token);
        // Any failure, cancellation included, leaves State as "unconfirmed" and returns false.
        try{await _publisher.StopAsync(token);State="inactive";return true;}catch{State="unconfirmed";return false;}
        finally{_gate.Release();}
    }
    internal async Task TickAsync()
    {
        using var work=_work.Enter(default);
        if(work==null||_disposed)return;
        // The flag is set before trying the gate. A tick that loses the race is therefore picked
        // up by the holder's loop or by its finally block.
        Interlocked.Exchange(ref _tickPending,1);
        if(!await _gate.WaitAsync(0))return;
        // At most two passes run per entry. If a third request arrives, the finally block starts a
        // new TickAsync without awaiting it, instead of looping here.
        try{if(_disposed)return;for(var passes=0;passes<2&&!_disposed&&Volatile.Read(ref _tickPending)!=0;passes++){Interlocked.Exchange(ref _tickPending,0);await TickCoreAsync();}}
        finally{_gate.Release();if(!_disposed&&Volatile.Read(ref _tickPending)!=0)_=TickAsync();}
    }
    private async Task TickCoreAsync()
    {
        if(_disposed)return;
        try
        {
            var input=_current();
            // Moving from one account, or generation, to another or to no input discards the
            // publisher, the cached settings and the shutdown flag.
            if(_owner!=null&&(input==null||input.Owner!=_owner.Owner||input.Generation!=_owner.Generation))
            {
                _publisher=CreatePublisher();_saved=null;_lastRead=default;_shutdown=false;
            }
            _owner=input;
            if(input==null){State="inactive";return;}
            // Any blocking condition stops publication, including visibility modes other than
            // Visible and FriendsOnly.
            if(_paused!=0||_shutdown||!_allowed()||!input.IdentityConfirmed||
               _visibility()is not (GarreRa.Core.Presence.PlayerPresenceVisibilityMode.Visible or GarreRa.Core.Presence.PlayerPresenceVisibilityMode.FriendsOnly))
            {
                await _publisher.StopAsync(_lifetime.Token);State="inactive";return;
            }
            // For example, after a read at 12:00:00, ticks reuse the cached settings until a tick
            // at or after 12:05:00 reads again.
            if(_saved==null||_time.GetUtcNow()-_lastRead>=TimeSpan.FromMinutes(5))
            {
                try
                {
                    var observed=await Observe("read",()=>_remote.ReadFriendSharingAsync(input.Owner,input.Generation,_lifetime.Token));
                    if(_disposed)return;
                    var current=_current();
                    // A result for an account that has since changed is dropped, and the tick ends
                    // without publishing.
                    if(current==null||current.Owner!=input.Owner||current.Generation!=input.Generation)return;
                    _saved=observed;_lastRead=_time.GetUtcNow();
                }catch(Exception ex)when(_saved!=null&&FriendSharingPublication.IsTransient(ex,_lifetime.Token)){}
            }
            if(_disposed)return;
            await _publisher.TickAsync(_lifetime.Token);
            State=Snapshot()?.Enabled==true?"active":"inactive";
        }
        catch(Exception error)
        {
            if(_disposed)return;
            State="unconfirmed";
            // A non-transient failure drops the cache and stops publication. A revision conflict
            // also triggers an immediate settings re-read.
            if(!FriendSharingPublication.IsTransient(error,_lifetime.Token))
            {
                var owner=_owner;
                _saved=null;_lastRead=default;
                try{await _publisher.StopAsync(_lifetime.Token);}catch{}
                if(owner!=null&&IsRevisionRejection(error))
                {
                    try{await RefreshSettingsAsync(owner);}catch{}
                }
            }
        }
    }
    /// <summary>
    /// Either a bridge error coded "events.conflict" or an HTTP 409 counts as a stale-revision
    /// rejection.
    /// </summary>
    private static bool IsRevisionRejection(Exception error)
        =>error is AccountBridgeHostException host&&host.Code=="events.conflict"
           ||error is HttpRequestException http&&http.StatusCode==HttpStatusCode.Conflict;
    private async Task RefreshSettingsAsync(PrivacyPublicationInput input)
    {
        // Owner and generation are checked both before and after the read, so settings are never
        // stored for an account that changed meanwhile.
        if(_disposed||_current() is not {} current||current.Owner!=input.Owner||current.Generation!=input.Generation)return;
        var saved=await Observe("read",()=>_remote.ReadFriendSharingAsync(input.Owner,input.Generation,_lifetime.Token));
        if(_disposed||_current() is not {} latest||latest.Owner!=input.Owner||latest.Generation!=input.Generation)return;
        _saved=saved;_lastRead=_time.GetUtcNow();
    }
    internal async Task<FriendSharingRemoteSnapshot> ReadAsync(BridgeAccountContext owner,long generation,CancellationToken token)
    {
        using var work=_work.Enter(token);
        // Throws account_changed if the work scope can't be entered, or if it is no longer current
        // once the read completes.
        if(work==null||_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
        var snapshot=await Observe("read",()=>_remote.ReadFriendSharingAsync(owner,generation,work.Token));
        if(!work.IsCurrent||_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
        return snapshot;
    }
    internal async Task<FriendSharingRemoteSnapshot> SaveAsync(BridgeAccountContext owner,long generation,long revision,string operation,FriendSharedFields fields,CancellationToken token)
    {
        using var work=_work.Enter(token);
        if(work==null||_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
        // Pausing before waiting for the gate means any tick that runs meanwhile stops publication
        // rather than publishing. The outer finally block always undoes the pause.
        token=work.Token;Pause();
        try
        {
            await _gate.WaitAsync(token);
            try
            {
                token.ThrowIfCancellationRequested();
                if(_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
                // Clearing the cache makes the next tick re-read, so it picks up what this save
                // stored.
                _saved=null;_lastRead=default;
                try{await _publisher.StopAsync(token);}
                catch(Exception ex)when(ex is not OperationCanceledException){}
                token.ThrowIfCancellationRequested();if(_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
                var snapshot=await Observe("save",()=>_remote.SaveFriendSharingAsync(owner,generation,revision,operation,fields,token));
                if(!work.IsCurrent||_disposed)throw new AccountBridgeHostException("friendsSharing.account_changed");
                State="inactive";return snapshot;
            }
            finally{_gate.Release();}
        }
        finally{Resume();}
    }
    internal Task RetireAsync()
    {
        TaskCompletionSource completion;
        lock(_exitGate)
        {
            // Later calls return the same task, so the drain runs once.
            if(_exit!=null)return _exit;
            // Continuations run asynchronously, so callers awaiting retirement don't resume inline
            // inside DrainAsync.
            completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
            _exit=completion.Task;_disposed=true;
        }
        _=DrainAsync(completion);
        return completion.Task;
    }
    private async Task DrainAsync(TaskCompletionSource completion)
    {
        try
        {
            var work=_work.Close();
            var timer=_timer.RetireAsync();
            Exception? cancellationFailure=null;
            // A cancellation exception is held until work and timer retirement finish, then
            // rethrown to fault the completion.
            try{_lifetime.Cancel();}
            catch(Exception ex){cancellationFailure=ex;}
            await Task.WhenAll(work,timer).ConfigureAwait(false);
            if(cancellationFailure!=null)throw cancellationFailure;
            completion.TrySetResult();
        }
        catch(Exception ex){completion.TrySetException(ex);}
    }
    /// <summary>
    /// Dispose does not wait. Reading t.Exception in the fault-only continuation marks a failed
    /// retirement as observed.
    /// </summary>
    public void Dispose()=>RetireAsync().ContinueWith(t=>t.Exception,CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.NotOnRanToCompletion,TaskScheduler.Default);
}
