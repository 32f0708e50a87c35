/*
 * Routes onboarding bridge requests about local statistics consent, history import, statistics
 * reset and game-log recognition to either an active installed choice or the local gameplay-time
 * runtime. DispatchAsync checks the envelope's wire shape, protocol version, session generation,
 * message type, account context and name, then hands off to one of four helpers. Each helper
 * requires exactly the expected payload property names, calls the runtime, checks cancellation and
 * the generation again, and returns a schemaVersion 1 response with an empty event list.
 * Exceptions become error codes chosen by their type.
 */
using System.Text.Json;
using GarreRa.NativeBridge;
namespace GarreRa.HostRuntime.Onboarding;
public sealed class LocalStatisticsChoiceBridgeDispatcher:IBridgeRequestDispatcher,IDisposable{
/// <summary>
/// Handles matches only the request names; the capability strings are never compared with an
/// incoming name.
/// </summary>
public const string Capability="onboarding.localStatistics.v1";
public const string ReadRequest="onboarding.localStatistics.read";
public const string ConfirmRequest="onboarding.localStatistics.confirm";
public const string HistoryCapability="onboarding.localStatistics.history.v1";
public const string HistoryReadRequest="onboarding.localStatistics.historyRead";
public const string HistoryScanStartRequest="onboarding.localStatistics.historyScanStart";
public const string HistoryScanReadRequest="onboarding.localStatistics.historyScanRead";
public const string HistoryScanCancelRequest="onboarding.localStatistics.historyScanCancel";
public const string HistoryConfirmRequest="onboarding.localStatistics.historyConfirm";
public const string ResetCapability="onboarding.localStatistics.reset.v1";
public const string ResetPreviewRequest="onboarding.localStatistics.resetPreview";
public const string ResetConfirmRequest="onboarding.localStatistics.resetConfirm";
public const string RecognitionCapability="onboarding.recognition.v1";
public const string RecognitionReadRequest="onboarding.recognition.read";
/// <summary>
/// Called once per request, and it may return null; a null runtime yields "inactive" outcomes
/// rather than an error.
/// </summary>
private readonly Func<LocalGameplayTimeRuntime?>_runtime;
/// <summary>
/// Read on every Current() call, so a generation change during a runtime call is seen by the
/// helper's second check.
/// </summary>
private readonly Func<long>_generation;
private readonly InstalledSetupStatisticsChoice? _installed;
/// <summary>
/// Volatile so that Dispose on another thread is seen by the next Current() check.
/// </summary>
private volatile bool _disposed;
/// <summary>
/// Exact, case-sensitive match against the ten request names; any other name gets
/// firstUse.invalid_request.
/// </summary>
public static bool Handles(string name)=>name is ReadRequest or ConfirmRequest
or HistoryReadRequest or HistoryScanStartRequest or HistoryScanReadRequest or HistoryScanCancelRequest
or HistoryConfirmRequest or ResetPreviewRequest or ResetConfirmRequest or RecognitionReadRequest;
/// <summary>
/// Wraps a fixed runtime in a lambda that never returns null.
/// </summary>
internal LocalStatisticsChoiceBridgeDispatcher(LocalGameplayTimeRuntime runtime,Func<long> generation)
:this(()=>runtime,generation){}
internal LocalStatisticsChoiceBridgeDispatcher(Func<LocalGameplayTimeRuntime?> runtime,Func<long> generation,
InstalledSetupStatisticsChoice? installed=null){
_runtime=runtime;_generation=generation;_installed=installed;
}
/// <summary>
/// The accessors drop every handler, and every batch built here carries an empty event array.
/// </summary>
public event Action<BridgeEnvelope>? EventReady{add{}remove{}}
public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request,CancellationToken token=default){
try{
token.ThrowIfCancellationRequested();
BridgeEnvelopeValidator.ValidateWireShape(request);BridgeEnvelopeValidator.RequireCurrentVersion(request);
// A request counts only while it carries the current, non-negative generation and the dispatcher
// is not disposed; the check is repeated after the runtime call by each helper.
bool Current()=>!_disposed&&request.SessionGeneration>=0&&request.SessionGeneration==_generation();
// This runs before the type and name checks, so a stale request reports context_changed even if it
// is otherwise malformed. For example, a generation of 5 and a request carrying 4 gives
// context_changed; -1 is always rejected, even when _generation() returns -1.
if(!Current())return ValueTask.FromResult(Error(request,"firstUse.context_changed"));
if(request.MessageType!="request"||request.AccountContext is not null||!Handles(request.Name))
return ValueTask.FromResult(Error(request,"firstUse.invalid_request"));
var runtime=_runtime();
// An installed online account owns the choice; the local runtime is then left untouched.
var installed=_installed?.Active==true;
// Handles has already filtered the names, so the default arm receives only the five history
// requests.
return ValueTask.FromResult(request.Name switch{
ReadRequest or ConfirmRequest=>DispatchChoice(request,runtime,installed?_installed:null,Current,token),
ResetPreviewRequest or ResetConfirmRequest=>DispatchReset(request,runtime,installed,Current,token),
RecognitionReadRequest=>DispatchRecognition(request,runtime,installed,Current,token),
_=>DispatchHistory(request,runtime,installed,Current,token)});
}catch(LocalFirstUseException error){return ValueTask.FromResult(Error(request,error.Code));}
catch(OperationCanceledException){return ValueTask.FromResult(new BridgeDispatchBatch(
BridgeEnvelope.CancelledResponse(request with{AccountContext=null}),Array.Empty<BridgeEnvelope>()));}
catch(Exception error)when(error is BridgeProtocolException or JsonException or InvalidOperationException
or KeyNotFoundException or ArgumentException or FormatException)
{return ValueTask.FromResult(Error(request,"firstUse.invalid_request"));}
catch{return ValueTask.FromResult(Error(request,"firstUse.statistics_unavailable"));}
}
/// <summary>
/// installed is non-null only when the installed choice is active, and then it takes priority over
/// the runtime.
/// </summary>
private static BridgeDispatchBatch DispatchChoice(BridgeEnvelope request,LocalGameplayTimeRuntime? runtime,
InstalledSetupStatisticsChoice? installed,Func<bool> current,CancellationToken token){
var confirm=request.Name==ConfirmRequest;
// EnumerateObject throws InvalidOperationException on a non-object payload, and DispatchAsync maps
// that to invalid_request.
var names=request.Payload.EnumerateObject().Select(p=>p.Name).ToArray();
var expected=confirm?new[]{"schemaVersion","choiceKey","allowed"}:new[]{"schemaVersion"};
// The same exact-names check as the history and reset requests; confirm adds a string choiceKey
// and a boolean allowed.
if(names.Length!=expected.Length||names.Distinct(StringComparer.Ordinal).Count()!=names.Length
||names.Except(expected,StringComparer.Ordinal).Any()
||!request.Payload.GetProperty("schemaVersion").TryGetInt32(out var version)||version!=1
||(confirm&&(request.Payload.GetProperty("choiceKey").ValueKind!=JsonValueKind.String
||request.Payload.GetProperty("allowed").ValueKind is not(JsonValueKind.True or JsonValueKind.False))))
return Error(request,"firstUse.invalid_request");
// The null-forgiving operator relies on the String kind check above.
var key=confirm?request.Payload.GetProperty("choiceKey").GetString()!:null;
var allowed=confirm&&request.Payload.GetProperty("allowed").GetBoolean();
// The installed choice is used first, then a missing runtime gives "inactive" with the other
// fields unset, and otherwise the runtime is called.
var outcome=installed is not null
?confirm?installed.Confirm(key!,allowed,current,token):installed.Read(current,token)
:runtime is null?new LocalStatisticsChoice("inactive")
:confirm?runtime.ConfirmConsent(key!,allowed,current,token):runtime.ReadConsent(current,token);
token.ThrowIfCancellationRequested();
// The generation may have moved while the runtime worked; the result is then dropped and the
// request reports context_changed.
if(!current())return Error(request,"firstUse.context_changed");
return new(BridgeEnvelope.Response(request,new{schemaVersion=1,outcome.State,outcome.ChoiceKey,
outcome.Consent,outcome.SavedSeconds,outcome.Recording},null,false),Array.Empty<BridgeEnvelope>());
}
private static BridgeDispatchBatch DispatchHistory(BridgeEnvelope request,LocalGameplayTimeRuntime?runtime,
bool installed,Func<bool>current,CancellationToken token){
// Names the single id property a request must carry; read and scan-start requests carry none.
var binding=request.Name switch{
HistoryScanReadRequest or HistoryScanCancelRequest=>"scanId",
HistoryConfirmRequest=>"previewId",
_=>null};
var names=request.Payload.EnumerateObject().Select(p=>p.Name).ToArray();
var expected=binding==null?new[]{"schemaVersion"}:new[]{"schemaVersion",binding};
if(names.Length!=expected.Length||names.Distinct(StringComparer.Ordinal).Count()!=names.Length
||names.Except(expected,StringComparer.Ordinal).Any()
||!request.Payload.GetProperty("schemaVersion").TryGetInt32(out var version)||version!=1
||(binding!=null&&request.Payload.GetProperty(binding).ValueKind!=JsonValueKind.String))
return Error(request,"firstUse.invalid_request");
string?id=binding==null?null:request.Payload.GetProperty(binding).GetString();
// The placeholder used when the installed choice is active or no runtime exists has state
// "inactive", null ids and timestamps, and every count at zero.
var outcome=installed||runtime==null?new LocalHistoryImport("inactive",null,null,0,0,0,0,null,null,0,0,0,null,null)
:(request.Name switch{HistoryReadRequest=>runtime.ReadHistory(current,token),
HistoryScanStartRequest=>runtime.StartHistoryScan(current,token),
HistoryScanReadRequest=>runtime.ReadHistoryScan(id,false,current,token),
HistoryScanCancelRequest=>runtime.ReadHistoryScan(id,true,current,token),
_=>runtime.ConfirmHistory(id,current,token)});
token.ThrowIfCancellationRequested();
if(!current())return Error(request,"firstUse.context_changed");
return new(BridgeEnvelope.Response(request,new{schemaVersion=1,outcome.State,
outcome.ScanId,outcome.Phase,outcome.ProcessedFiles,outcome.TotalFiles,outcome.ReadBytes,
outcome.TotalBytes,outcome.PreviewId,outcome.Seconds,outcome.Sessions,outcome.IncompleteSessions,
outcome.SkippedFiles,outcome.ImportedSeconds,outcome.ImportedAt},null,false),Array.Empty<BridgeEnvelope>());
}
private static BridgeDispatchBatch DispatchReset(BridgeEnvelope request,LocalGameplayTimeRuntime? runtime,
bool installed,Func<bool> current,CancellationToken token){
var confirm=request.Name==ResetConfirmRequest;
var names=request.Payload.EnumerateObject().Select(p=>p.Name).ToArray();
var expected=confirm?new[]{"schemaVersion","resetId"}:new[]{"schemaVersion"};
if(names.Length!=expected.Length||names.Distinct(StringComparer.Ordinal).Count()!=names.Length
||names.Except(expected,StringComparer.Ordinal).Any()
||!request.Payload.GetProperty("schemaVersion").TryGetInt32(out var version)||version!=1
||(confirm&&request.Payload.GetProperty("resetId").ValueKind!=JsonValueKind.String))
return Error(request,"firstUse.invalid_request");
// The resetId returned by a preview must be sent back to confirm; a preview takes no id.
var outcome=installed||runtime==null?new LocalResetView("inactive",null,null,null):
confirm?runtime.ConfirmReset(request.Payload.GetProperty("resetId").GetString(),current,token):
runtime.PreviewReset(current,token);
token.ThrowIfCancellationRequested();
if(!current())return Error(request,"firstUse.context_changed");
return new(BridgeEnvelope.Response(request,new{schemaVersion=1,outcome.State,outcome.ResetId,
outcome.Seconds,outcome.HistoricalSeconds},null,false),Array.Empty<BridgeEnvelope>());
}
private static BridgeDispatchBatch DispatchRecognition(BridgeEnvelope request,
LocalGameplayTimeRuntime? runtime,bool installed,Func<bool> current,CancellationToken token){
var names=request.Payload.EnumerateObject().Select(p=>p.Name).ToArray();
// Recognition reads accept only a payload that is exactly {"schemaVersion":1}.
if(names.Length!=1||names[0]!="schemaVersion"
||!request.Payload.GetProperty("schemaVersion").TryGetInt32(out var version)||version!=1)
return Error(request,"firstUse.invalid_request");
var read=installed||runtime==null?new LocalGameLogView("inactive",null,null,null,null,null,null):
runtime.Recognition;
// Unless the state is "ready", Handle and ObservedAt are sent as null and the server, location and
// ship fields come from the empty snapshot.
var ready=read.State=="ready";
var local=ready?read.LocalSession:Presence.GameLogSessionSnapshot.Empty;
token.ThrowIfCancellationRequested();
if(!current())return Error(request,"firstUse.context_changed");
return new(BridgeEnvelope.Response(request,new{schemaVersion=1,read.State,read.Version,
Handle=ready?read.Handle:null,ObservedAt=ready?read.ObservedAt:null,
Server=new{local.Server.State,local.Server.Region},
Location=new{local.Location.State,English=local.Location.EnglishName,Chinese=local.Location.ChineseName},
Ship=new{local.Ship.State,local.Ship.Key,English=local.Ship.EnglishName,Chinese=local.Ship.ChineseName,
TraditionalChinese=local.Ship.TraditionalChineseName}},null,false),Array.Empty<BridgeEnvelope>());
}
/// <summary>
/// The code varies but the message text is the same for every error, and the batch never carries
/// events.
/// </summary>
private static BridgeDispatchBatch Error(BridgeEnvelope request,string code)=>new(
BridgeEnvelope.ErrorResponse(request,new(code,"Local recording choice could not be confirmed.",true)),
Array.Empty<BridgeEnvelope>());
/// <summary>
/// Only sets the flag; a request already inside a runtime call fails its post-call Current() check.
/// </summary>
public void Dispose()=>_disposed=true;
}
