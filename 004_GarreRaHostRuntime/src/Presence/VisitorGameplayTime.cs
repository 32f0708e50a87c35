/*
 * Publishes the player's own gameplay time to visitors through a remote writer, keeping at most
 * one waiting value and one running write for each owner and host generation. Submit validates a
 * value, swaps the session when the owner or generation changes, and debounces, and a single timer
 * calls Wake, which moves the waiting value into a background SendAsync. SendAsync skips values
 * already accepted, rejected or known stale, writes with a ten-second budget, and on success saves
 * a receipt through the store so the skip survives restarts. Temporary failures are rescheduled
 * using server hints and growing backoff, and session state is changed only under one lock.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// The own play time published to visitors: whole seconds and the revision of the local source
/// it was read from, when known. Negative values are never sent.
/// </summary>
public sealed record VisitorGameplayTime(long Seconds,long? SourceRevision)
{
    /// <summary>
    /// Submit drops a value failing this check, and Read treats a stored one that fails it as
    /// absent.
    /// </summary>
    internal bool IsValid=>Seconds>=0&&SourceRevision is null or >=0;
}

/// <summary>Redacted result retaining only whichever first-class authority fields are safe and present. Only success persists data.</summary>
public sealed record VisitorGameplayTimeResult(VisitorGameplayTimeOutcome Outcome,string? Field=null,long? StoredRevision=null,
TimeSpan? RetryAfter=null,DateTimeOffset? RetryAt=null)
{
    /// <summary>
    /// Allow-list, so only these three names from a remote result reach the journal; any other
    /// text, including null, becomes null and the log entry leaves out the field.
    /// </summary>
    internal static string? SafeField(string? @field)=>@field is "schemaVersion" or "playTimeSeconds" or "sourceRevision"?@field:null;
}

/// <summary>Submit-latest publisher with one pending value and at most one in-flight value per account scope and host generation. A failed or timed-out remote write backs off without a response body.</summary>
internal sealed class VisitorGameplayTimePublisher:IDisposable
{
    /// <summary>
    /// Applies to the first value of a burst: a value submitted at 0s and replaced at 20s is sent
    /// once, at 30s.
    /// </summary>
    private static readonly TimeSpan Debounce=TimeSpan.FromSeconds(30);
    /// <summary>
    /// Indexed by the failed item's Retries count: the first temporary failure waits at least 1
    /// minute, the second 5 and the third 30, and a fourth drops the waiting item.
    /// </summary>
    private static readonly TimeSpan[] Backoff=[TimeSpan.FromMinutes(1),TimeSpan.FromMinutes(5),TimeSpan.FromMinutes(30)];
    private readonly IVisitorGameplayTimeRemote remote;
    private readonly VisitorGameplayTimeReceiptStore receipts;
    /// <summary>
    /// Reports the live owner and host generation; values and writes for any other pair are
    /// discarded.
    /// </summary>
    private readonly Func<(BridgeAccountContext Owner,long Generation)>current;
    private readonly TimeProvider time;
    private readonly object _gate=new();
    private Session?_session;
    private ITimer?_timer;
    private bool _disposed;

    public VisitorGameplayTimePublisher(IVisitorGameplayTimeRemote remote,VisitorGameplayTimeReceiptStore receipts,
        Func<(BridgeAccountContext Owner,long Generation)>current,TimeProvider time)
    {
        this.remote=remote;this.receipts=receipts;this.current=current;this.time=time;
    }

    internal void Submit(BridgeAccountContext owner,long generation,VisitorGameplayTime value)
    {
        if(!value.IsValid)return;
        var now=current();
        // Cheap rejection outside the lock; the pair is read again under the lock because it may
        // change meanwhile.
        if(now.Owner!=owner||now.Generation!=generation||!remote.Supports(owner,generation))return;
        lock(_gate)
        {
            if(_disposed)return;
            now=current();
            if(now.Owner!=owner||now.Generation!=generation)return;
            var session=_session;
            // A different owner or generation discards the old session, cancelling its write and
            // forgetting its receipt, rejections and stale marker.
            if(session is null||session.Owner!=owner||session.Generation!=generation)
            {
                InvalidateLocked();
                _session=session=new Session(owner,generation);
            }
            var date=time.GetUtcNow();
            var pending=session.Pending;
            // Resubmitting the waiting value changes nothing once it is being retried or is
            // already due, so its retry count and schedule are kept.
            if(pending?.Value==value&&(pending.Retries>0||pending.Due<=date))return;
            // A replacement keeps the earlier due time and retry count, so repeated submissions
            // cannot push the send past the first debounce.
            session.Pending=pending is null?new Pending(value,date+Debounce):pending with{Value=value};
            ScheduleLocked();
        }
    }

    /// <summary>Precondition: lock. Arms the single timer for the pending item, never earlier than the notBefore fence.</summary>
    private void ScheduleLocked()
    {
        var delay=Timeout.InfiniteTimeSpan;
        var session=_session;
        // Armed only while no write runs; SendAsync reschedules from its finally block when the
        // write ends.
        if(session?.Flight is null&&session?.Pending is{}pending)
        {
            // Waits for the later of the due time and the retry fence: due in 30s with NotBefore 5
            // minutes ahead waits 5 minutes.
            var scheduled=(pending.Due>session.NotBefore?pending.Due:session.NotBefore)-time.GetUtcNow();
            delay=scheduled<=TimeSpan.Zero?TimeSpan.Zero:scheduled;
            // Capped at one day; Wake re-arms the timer if it fires before the item is due.
            if(delay>TimeSpan.FromDays(1))delay=TimeSpan.FromDays(1);
            _timer??=time.CreateTimer(_=>Wake(),null,Timeout.InfiniteTimeSpan,Timeout.InfiniteTimeSpan);
        }
        _timer?.Change(delay,Timeout.InfiniteTimeSpan);
    }

    private void Wake()
    {
        Session session;Pending pending;
        lock(_gate)
        {
            if(_disposed||_session is null||_session.Flight is not null||_session.Pending is not{}due)return;
            var date=time.GetUtcNow();
            if(due.Due>date||_session.NotBefore>date){ScheduleLocked();return;}
            // Cleared before the write starts, so a Submit during the write creates a new waiting
            // value instead of altering the one being sent.
            session=_session;pending=due;session.Pending=null;
            session.Flight=Task.Run(()=>SendAsync(session,pending));
        }
    }

    private bool IsCurrent(Session session)
    {
        // Checked before and after each await, so a cancelled, superseded or no longer supported
        // session records nothing.
        if(session.Lifetime.IsCancellationRequested)return false;
        var now=current();
        return now.Owner==session.Owner&&now.Generation==session.Generation
            &&remote.Supports(session.Owner,session.Generation);
    }

    private async Task SendAsync(Session session,Pending pending)
    {
        VisitorGameplayTimeResult?result=null;
        try
        {
            if(!IsCurrent(session))return;
            // Read once per session, on its first write, so a value accepted before a restart is
            // not sent again.
            if(!session.ReceiptLoaded)
            {
                session.LastSuccess=receipts.Read(session.Owner);
                session.ReceiptLoaded=true;
            }
            var value=pending.Value;
            // Skipped without a remote call: the last accepted value, Seconds the remote already
            // rejected as invalid, and after a stale-revision answer any value with no revision or
            // the same revision as the stale one.
            if(value==session.LastSuccess
                ||session.InvalidSeconds.Contains(value.Seconds)
                ||(session.Stale is{}stale&&(value.SourceRevision is null||value.SourceRevision==stale.SourceRevision))
                ||!IsCurrent(session))return;
            // Linked to the session lifetime so invalidation aborts the write; the ten-second cut
            // surfaces as OperationCanceledException and counts as temporary.
            using var budget=CancellationTokenSource.CreateLinkedTokenSource(session.Lifetime.Token);
            budget.CancelAfter(TimeSpan.FromSeconds(10));
            result=await remote.WriteAsync(session.Owner,session.Generation,value,budget.Token).ConfigureAwait(false);
            if(!IsCurrent(session))return;
            if(result.Outcome==VisitorGameplayTimeOutcome.Ok)
            {
                session.LastSuccess=value;session.Stale=null;
                receipts.Save(session.Owner,value);
            }
            // Add returns false for Seconds already rejected, so each invalid value is journaled
            // once per session.
            if(result.Outcome==VisitorGameplayTimeOutcome.Invalid&&session.InvalidSeconds.Add(value.Seconds))
            {
                var fieldCode=VisitorGameplayTimeResult.SafeField(result.Field);
                IdentityGateJournal.Event("gameplay-time-hk",fieldCode is null
                    ?"code=gameplay_time.invalid":$"code=gameplay_time.invalid field={fieldCode}");
            }
            if(result.Outcome==VisitorGameplayTimeOutcome.StaleRevision)session.Stale=value;
        }
        catch(Exception exception)when(exception is HttpRequestException or IOException or OperationCanceledException or TimeoutException)
        {
            // A result that already arrived is kept, so an IOException from saving the receipt
            // after Ok does not cause a retry.
            result??=new(VisitorGameplayTimeOutcome.TemporaryFailure);
        }
        catch(Exception exception)when(exception is not OutOfMemoryException){return;}
        finally
        {
            // Runs on every exit, including early returns, clearing Flight so a value submitted
            // during the write gets scheduled; a superseded session is left alone.
            lock(_gate)
            {
                session.Flight=null;
                if(ReferenceEquals(_session,session)&&result?.Outcome==VisitorGameplayTimeOutcome.TemporaryFailure)
                    RetryLocked(session,pending,result);
                if(ReferenceEquals(_session,session))ScheduleLocked();
            }
        }
    }

    /// <summary>
    /// The fence is the latest of now, now plus a positive RetryAfter (clamped so the sum cannot
    /// pass DateTimeOffset.MaxValue), RetryAt and the backoff step: a 2-minute RetryAfter on a
    /// first failure beats the 1-minute backoff. A value submitted during the write replaces the
    /// failed one but inherits its raised retry count, and NotBefore is set even when the item is
    /// dropped.
    /// </summary>
    private void RetryLocked(Session session,Pending failed,VisitorGameplayTimeResult result)
    {
        var date=time.GetUtcNow();
        var notBefore=date;
        if(result.RetryAfter is{}relative&&relative>TimeSpan.Zero)
            notBefore=date+(relative>DateTimeOffset.MaxValue-date?DateTimeOffset.MaxValue-date:relative);
        if(result.RetryAt is{}absolute&&absolute>notBefore)notBefore=absolute;
        if(failed.Retries<Backoff.Length)
        {
            var retry=date+Backoff[failed.Retries];
            if(retry>notBefore)notBefore=retry;
            session.Pending=new(session.Pending?.Value??failed.Value,notBefore,failed.Retries+1);
        }
        else session.Pending=null;
        session.NotBefore=notBefore;
    }

    internal void Invalidate(){lock(_gate)InvalidateLocked();}

    private void InvalidateLocked()
    {
        var old=_session;
        // Cancellation and disposal run in the background, so the caller holding the lock never
        // waits on the write.
        if(old is not null){_session=null;_=CancelAndDisposeAsync(old.Lifetime,old.Flight);}
        _timer?.Change(Timeout.InfiniteTimeSpan,Timeout.InfiniteTimeSpan);
    }

    /// <summary>Disposal happens only after the single flight completes.</summary>
    private static async Task CancelAndDisposeAsync(CancellationTokenSource lifetime,Task? flight)
    {
        // CancelAsync can throw AggregateException when a registered callback throws; ignoring it
        // still lets the write be awaited and the source disposed.
        try{await lifetime.CancelAsync().ConfigureAwait(false);}
        catch(AggregateException){}
        // Disposing only after the write ends keeps the linked budget in SendAsync from using a
        // disposed source.
        try{if(flight!=null)await flight.ConfigureAwait(false);}
        finally{lifetime.Dispose();}
    }

    /// <summary>
    /// Repeat calls return at once; afterwards Submit and Wake return early.
    /// </summary>
    public void Dispose()
    {
        lock(_gate)
        {
            if(_disposed)return;
            _disposed=true;
            InvalidateLocked();
            _timer?.Dispose();
            _timer=null;
        }
    }

    /// <summary>
    /// Due is the earliest send time; Retries counts temporary failures of this slot.
    /// </summary>
    private sealed record Pending(VisitorGameplayTime Value,DateTimeOffset Due,int Retries=0);
    private sealed class Session(BridgeAccountContext owner,long generation)
    {
        internal readonly BridgeAccountContext Owner=owner;
        internal readonly long Generation=generation;
        internal readonly CancellationTokenSource Lifetime=new();
        internal readonly HashSet<long>InvalidSeconds=[];
        internal Pending?Pending;
        internal Task?Flight;
        internal bool ReceiptLoaded;
        /// <summary>
        /// Stale holds the value answered with StaleRevision until a later success clears it.
        /// </summary>
        internal VisitorGameplayTime?LastSuccess,Stale;
        internal DateTimeOffset NotBefore;
    }
}

/// <summary>Account-partitioned non-secret receipts. The explicit schema rejects unknown members; symlinked or wrong-type paths are rejected.</summary>
internal sealed class VisitorGameplayTimeReceiptStore
{
    /// <summary>
    /// Also the first element hashed into each account directory name, so changing it leaves
    /// earlier receipts unread.
    /// </summary>
    private const string Scope="gameplay-time-hk-v1";
    /// <summary>
    /// Web defaults give camelCase names; case-sensitive matching and disallowed unknown members
    /// turn any other shape into a JsonException, which Read treats as no receipt.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web)
    {PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    private readonly string _directory;
    public VisitorGameplayTimeReceiptStore(string root){_directory=Path.Combine(Path.GetFullPath(root),Scope);}

    internal VisitorGameplayTime? Read(BridgeAccountContext owner)
    {
        var account=AccountScope(owner);
        var directory=Path.Combine(_directory,account);
        var file=Path.Combine(directory,"last-success.json");
        try
        {
            // A missing level means no receipt; a reparse point or wrong type throws IOException,
            // also caught below as no receipt.
            if(!SafeExisting(_directory,true)||!SafeExisting(directory,true)
                ||!SafeExisting(file,false)){return null;}
            using var stream=File.OpenRead(file);
            if(stream.Length>1024)return null;
            var receipt=JsonSerializer.Deserialize<Receipt>(stream,Json);
            // The stored scope must match the requesting owner's hash, so a receipt copied into
            // another account's directory is ignored.
            if(receipt is null||receipt.AccountScope!=account)return null;
            var value=new VisitorGameplayTime(receipt.Seconds,receipt.SourceRevision);
            return value.IsValid?value:null;
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException or JsonException){return null;}
    }

    internal void Save(BridgeAccountContext owner,VisitorGameplayTime value)
    {
        var account=AccountScope(owner);
        var directory=Path.Combine(_directory,account);
        // Unlike in Read, path-type errors here reach the caller.
        if(!SafeExisting(_directory,true))Directory.CreateDirectory(_directory);
        if(!SafeExisting(directory,true))Directory.CreateDirectory(directory);
        var file=Path.Combine(directory,"last-success.json");
        // Called only for its check: throws if the target is a directory or reparse point before
        // anything is written.
        SafeExisting(file,false);
        // A random name in the same directory keeps a half-written receipt from ever sitting under
        // the final name; the finally deletes it if writing or the move throws.
        var temporary=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                JsonSerializer.Serialize(stream,new Receipt(value.Seconds,value.SourceRevision,account),Json);
                stream.Flush(true);
            }
            File.Move(temporary,file,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    private static string AccountScope(BridgeAccountContext owner)
    {
        // A JSON array keeps field boundaries distinct: environment "ab" with authority "c"
        // encodes differently from "a" with "bc". The hash becomes 64 uppercase hex characters,
        // used as the directory name and stored in the receipt.
        var encoded=JsonSerializer.SerializeToUtf8Bytes(new[]{Scope,owner.Environment,owner.Authority,owner.Subject});
        return Convert.ToHexString(SHA256.HashData(encoded));
    }

    /// <summary>
    /// Returns false only for a missing path; a reparse point, or a directory where a file is
    /// expected or the reverse, throws IOException.
    /// </summary>
    private static bool SafeExisting(string path,bool directory)
    {
        FileAttributes attributes;
        try{attributes=File.GetAttributes(path);}
        catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}
        if(attributes.HasFlag(FileAttributes.ReparsePoint)||attributes.HasFlag(FileAttributes.Directory)!=directory)
            throw new IOException("Unexpected gameplay receipt path type.");
        return true;
    }

    /// <summary>
    /// JsonRequired on the nullable SourceRevision means the member must be present, though it may
    /// be null.
    /// </summary>
    private sealed record Receipt([property:JsonRequired]long Seconds,[property:JsonRequired]long? SourceRevision,
        [property:JsonRequired]string AccountScope);
}
