/*
 * Sends a usage heartbeat to the relay every 30 seconds, reporting overlay-open seconds taken from
 * the meter and whether the player counts as online. Each tick runs on the thread pool and passes
 * device network admission. It then tries the v2 endpoint unless a recent 404 started a ten-minute
 * back-off, in which case it uses the legacy endpoint. Unsent seconds carry over in _pending,
 * capped at 300, and only what the server accepts is subtracted. The shared RelayCapability
 * records the heartbeat protocol the relay reports.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Overlay;
namespace GarreRa.HostRuntime.Support;
public sealed class AppStatsHeartbeatRuntime:IDisposable{
    public sealed class RelayCapability{
        private int _protocol;
        /// <summary>
        /// Zero is the unset state, so Protocol stays null until a successful response has been
        /// observed.
        /// </summary>
        internal int? Protocol=>Volatile.Read(ref _protocol) is var r and not 0?r:null;
        internal void ObserveLegacy()=>Volatile.Write(ref _protocol,1);
        /// <summary>
        /// A missing, non-numeric or non-Int32 heartbeatProtocol counts as 1, and any value below 1
        /// is raised to 1.
        /// </summary>
        internal void Observe(JsonElement body)=>Volatile.Write(ref _protocol,Math.Max(1,body.TryGetProperty("heartbeatProtocol",out var p)&&p.ValueKind==JsonValueKind.Number&&p.TryGetInt32(out var n)?n:1));
    }
    static readonly TimeSpan Interval=TimeSpan.FromSeconds(30);
    private readonly Uri _origin;
    private readonly IInformationOverlayUsageMeter _meter;
    private readonly DeviceNetworkAdmission _network;
    private readonly Func<PlayerPresenceVisibilityMode> _visibility;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly string _dataRoot;
    private readonly HttpClient _client;
    private readonly Action<string> _diagnostic;
    private readonly CancellationTokenSource _stop=new();
    private readonly CancellationToken _stopToken;
    private readonly ITimer _timer;
    private string? _clientId;
    /// <summary>
    /// Overlay seconds measured but not yet accepted by the server, kept between ticks.
    /// </summary>
    private long _pending;
    /// <summary>
    /// A tick's meter reading is counted only when the previous tick also passed network admission
    /// under the same epoch. Seconds spanning a skipped tick or an epoch change are dropped.
    /// </summary>
    private bool _sampleAllowed=true;
    private object? _sampleEpoch;
    private readonly RelayCapability _capability;
    /// <summary>
    /// v2 is skipped until this moment after a 404; the default value lets v2 be tried on the first
    /// tick.
    /// </summary>
    private DateTimeOffset _v2RetryAtUtc;
    private int _busy,_disposed;
    public AppStatsHeartbeatRuntime(Uri origin,IInformationOverlayUsageMeter meter,DeviceNetworkAdmission network,string version,TimeProvider timeProvider,string dataRoot,HttpMessageHandler? handler=null,Action<string>? diagnostic=null,Func<PlayerPresenceVisibilityMode>? visibility=null,RelayCapability? capability=null){
        _origin=origin;_capability=capability??new();_meter=meter;_network=network;
        _visibility=visibility??(()=>PlayerPresenceVisibilityMode.Public);
        _version=version;_time=timeProvider;_dataRoot=dataRoot;
        _diagnostic=diagnostic??(message=>System.Diagnostics.Trace.WriteLine(message));
        handler??=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        _client=new(handler){Timeout=TimeSpan.FromSeconds(10)};RelayClientVersion.Apply(_client);
        _stopToken=_stop.Token;
        // The first tick fires 30 seconds after construction, and each runs detached; _busy makes
        // overlapping ticks return at once.
        _timer=_time.CreateTimer(_=>_=Task.Run(HeartbeatAsync),null,Interval,Interval);
    }
    private bool CountOnline()=>PlayerPresence.DecideSharing(PlayerPresenceKind.CityFlowParticipation,_visibility()).CanPublishRealtime;
    internal Task HeartbeatAsync()=>HeartbeatAsyncCore();
    private async Task HeartbeatAsyncCore(){
        if(Volatile.Read(ref _disposed)!=0||Interlocked.CompareExchange(ref _busy,1,0)!=0)return;
        long previous=_pending;bool sending=false;
        try{
            _stopToken.ThrowIfCancellationRequested();
            // The meter is drained even if the tick returns early, so those seconds are lost
            // unless they are added to _pending below.
            long meter=Math.Clamp(_meter?.TakeOpenSeconds()??0,0,300),current=0<meter?meter:0;
            // Cleared before the early returns, so a tick that fails admission leaves the next
            // tick's sample uncounted.
            bool sample=_sampleAllowed;_sampleAllowed=false;
            if(_origin==null)return;
            using var work=_network.Enter(_stopToken);if(work==null)return;
            sample&=_sampleEpoch!=null&&_sampleEpoch==work.Epoch;_sampleEpoch=work.Epoch;_sampleAllowed=true;
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10),_time);
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(_stopToken,work.Token,timeout.Token);
            bool countOnline=CountOnline();var now=_time.GetUtcNow();bool useV2=now>=_v2RetryAtUtc;
            // With v2 in back-off and sharing not allowed, nothing is sent, and the drained sample
            // is discarded.
            if(!useV2&&!countOnline)return;
            // Example: a backlog of 120 plus a counted sample of 45 gives 165, while 290 plus 45
            // is capped at 300.
            _pending=Math.Min(300,previous+(sample?current:0));
            _clientId??=AppStatsClientId.LoadOrCreate(_dataRoot);
            long delta=Math.Min(_pending,300);
            deadline.Token.ThrowIfCancellationRequested();work.RequireCurrent();
            HttpResponseMessage? first=null,response;
            sending=true;
            first=useV2?await SendHeartbeatAsync(2,delta,countOnline,deadline.Token).ConfigureAwait(false):null;
            using(first){
                deadline.Token.ThrowIfCancellationRequested();work.RequireCurrent();
                if(first?.StatusCode==HttpStatusCode.NotFound){
                    _v2RetryAtUtc=now.AddMinutes(10);useV2=false;
                }
                // Sharing is checked again after the v2 round trip. If it no longer allows
                // publishing, the backlog is restored and this tick's sample is discarded.
                if(!useV2&&(!countOnline||!CountOnline())){_pending=previous;return;}
                // Legacy requests always send countOnline as true, because they are only made when
                // the player counts as online.
                using var legacy=!useV2?await SendHeartbeatAsync(1,delta,true,deadline.Token).ConfigureAwait(false):null;
                response=legacy??first!;deadline.Token.ThrowIfCancellationRequested();work.RequireCurrent();
                if(!response.IsSuccessStatusCode){Diagnose("HttpStatus");return;}
                _capability.ObserveLegacy();
                long accepted=delta;
                string text=await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                if(!string.IsNullOrWhiteSpace(text))
                    using(var body=JsonDocument.Parse(text)){
                        _capability.Observe(body.RootElement);
                        // v2 may accept less than delta. For example, delta 165 with 100 accepted
                        // leaves 65 pending, while a legacy response accepts all of delta.
                        if(useV2&&body.RootElement.TryGetProperty("overlayUsageSecondsAccepted",out var value)&&value.ValueKind!=JsonValueKind.Null)accepted=Math.Clamp(value.GetInt64(),0,delta);
                    }
                deadline.Token.ThrowIfCancellationRequested();work.RequireCurrent();
                _pending-=accepted;
            }
        }catch(Exception exception){
            // Transport failures and cancellations undo this tick's addition and stop the next
            // sample from counting; other exceptions keep the updated backlog.
            if(exception is HttpRequestException or OperationCanceledException||sending&&exception is IOException){_pending=previous;_sampleAllowed=false;}
            Diagnose(exception.GetType().Name);
        }
        finally{Volatile.Write(ref _busy,0);}
    }
    private async Task<HttpResponseMessage> SendHeartbeatAsync(int protocol,long delta,bool countOnline,CancellationToken token){
        using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(_origin,protocol==2?"api/app-stats/v2/heartbeat":"api/app-stats/heartbeat"));
        request.Content=JsonContent.Create(new{clientId=_clientId,version=_version,overlayOpen=_meter?.IsOverlayOpen??false,overlayUsageSeconds=delta,countOnline,heartbeatProtocol=protocol});
        return await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
    }
    /// <summary>
    /// Messages are dropped after disposal, and exceptions from the callback are swallowed.
    /// </summary>
    private void Diagnose(string type){if(Volatile.Read(ref _disposed)==0)try{_diagnostic("app-stats heartbeat failed: "+type);}catch{}}
    /// <summary>
    /// Only the first call acts; the timer stops before cancellation, and a running tick observes
    /// the stop token.
    /// </summary>
    public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)!=0)return;_timer.Dispose();try{_stop.Cancel();}catch{}_client.Dispose();_stop.Dispose();}
}
