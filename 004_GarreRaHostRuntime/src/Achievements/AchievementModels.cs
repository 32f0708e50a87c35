/*
 * Holds the achievement receipt models, the remote achievement contract, a bridge handler that
 * stages a user-picked image for an achievement idea, and the retry delay after a failed
 * observation. The image handler reads the owner delegate before and after the picker and only
 * stages the image if both reads match. Invalidate replaces its cancellation scope so that a pick
 * in flight is abandoned.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Communities;
using System.Text.Json.Nodes;
using GarreRa.NativeBridge;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text.Encodings.Web;

namespace GarreRa.HostRuntime.Achievements;
public sealed record AchievementReceipt(
    int SchemaVersion,
    Dictionary<string, DateTimeOffset> EarnedAt,
    bool NewlyEarned,
    Dictionary<string, int>? Progress = null);

public sealed record HangarAchievementReceipt(
    int SchemaVersion,
    Dictionary<string, DateTimeOffset> EarnedAt,
    Dictionary<string, int> Progress,
    string[] NewlyEarned)
{
    public AchievementSnapshot Snapshot => new(SchemaVersion, EarnedAt, Progress);
    public void Validate()
    {
        Snapshot.Validate();
        // NewlyEarned must be non-null with at most 15 distinct ids. Each id must also be in
        // EarnedAt and shaped series-rank for a policy series and a rank from 1 to 5: for a series
        // S, S-5 passes and S-6 throws InvalidDataException.
        if (NewlyEarned is null || NewlyEarned.Length > 15 ||
            NewlyEarned.Distinct().Count() != NewlyEarned.Length ||
            NewlyEarned.Any(id => !EarnedAt.ContainsKey(id) ||
                !Core.Achievements.HangarAchievementPolicy.Ids.Any(series =>
                    Enumerable.Range(1, 5).Any(rank => id == $"{series}-{rank}")))) throw new InvalidDataException();
    }
}
/// <summary>
/// Only the snapshot read and the first-entry observation lack defaults. The other members throw
/// NotSupportedException unless implemented, and rarity defaults to null.
/// </summary>
interface IAchievementRemote
{
    Task<AchievementSnapshot> ReadAchievementsAsync(BridgeAccountContext owner,
        long generation, CancellationToken token);
    Task<AchievementReceipt> ObserveFirstEntryAsync(BridgeAccountContext owner,
        long generation, FirstEntryObservation observation, CancellationToken token);
    Task<TsgSwiftLeaderboard> ReadLeaderboardAsync(BridgeAccountContext owner,
        long generation, CancellationToken token) =>
        throw new NotSupportedException();
    Task<LeaderboardConsent> ReadLeaderboardConsentAsync(BridgeAccountContext owner,
        long generation, CancellationToken token) =>
        throw new NotSupportedException();
    Task<LeaderboardConsent> WriteLeaderboardConsentAsync(BridgeAccountContext owner,
        long generation, bool optIn, CancellationToken token) =>
        throw new NotSupportedException();
    Task<AchievementRarity?> ReadRarityAsync(BridgeAccountContext owner,
        long generation, CancellationToken token) => Task.FromResult<AchievementRarity?>(null);
    Task<ContractAchievementReceipt> ObserveContractAsync(BridgeAccountContext owner,
        long generation, ContractObservation observation, CancellationToken token) =>
        throw new NotSupportedException();
    Task<CityAchievementReceipt> ObserveCityAsync(BridgeAccountContext owner,
        long generation, CityObservation observation, CancellationToken token) =>
        throw new NotSupportedException();
    Task<HangarAchievementReceipt> ObserveHangarAsync(BridgeAccountContext owner,
        long generation, HangarAchievementObservation observation, CancellationToken token) =>
        throw new NotSupportedException();
}
sealed class AchievementIdeaImageBridge : IDisposable
{
    ICommunityLogoPicker _picker;
    Func<(BridgeAccountContext Account, long Generation)> _owner;
    readonly SemaphoreSlim _gate=new(1,1);CancellationTokenSource _scope=new();bool _disposed;
    public AchievementIdeaImageBridge(ICommunityLogoPicker picker,Func<(BridgeAccountContext,long)> owner)
    {_picker=picker;_owner=owner;
    }
    internal async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request,CancellationToken token)
    {
        if(request.Name=="ideaImage.clear")return new(BridgeEnvelope.Response(request,new{cleared=true}),[]);
        if(request.Name!="ideaImage.choose")return Error(request,"invalidArgument");
        // A zero timeout makes a concurrent choose fail at once with conflict instead of queuing
        // behind an open picker.
        if(!await _gate.WaitAsync(0,token).ConfigureAwait(false))return Error(request,"conflict");
        // Captured before awaiting so this request keeps the source that was current when it
        // began, even if Invalidate swaps it.
        CancellationTokenSource scope=_scope;
        try
        {
            (BridgeAccountContext account,long generation)=_owner();
            BridgeAccountContext selected=default;long selectedGeneration=0;
            using(var link=CancellationTokenSource.CreateLinkedTokenSource(token,scope.Token))
            {
                var result=await _picker.PickAsync(link.Token).ConfigureAwait(false);
                (selected,selectedGeneration)=_owner();
                if(link.IsCancellationRequested||selected!=account||selectedGeneration!=generation)
                    return Error(request,"identityChanged");
                if(result is not CommunityLogoSource source)
                    return new(BridgeEnvelope.Response(request,new{selected=false}),[]);
                {
                    INodeFileAccess nodes=NodeFileAccess.Create();
                    var handle=nodes.StageOptionalRootBinary(Role.AchievementIdeaImage,[source.Png]);
                    // Exactly one handle is expected for the single PNG; any other count answers
                    // transferUnavailable.
                    if(handle.Length!=1)return Error(request,"transferUnavailable");
                    return new(BridgeEnvelope.Response(request,new{selected=true,transferState="staged"}),
                        [BridgeEnvelope.Event("transfer.offer",request.SessionGeneration,0,
                            new{roots=NodeFileAccess.Roots,handle=handle[0]})]);
                }
            }
        }catch(OperationCanceledException)when(!token.IsCancellationRequested)
        {return new(BridgeEnvelope.Response(request,new{selected=false}),[]);}
        catch{return Error(request,"transferUnavailable");}finally{try{_gate.Release();}catch(ObjectDisposedException){}}
    }
    static BridgeDispatchBatch Error(BridgeEnvelope request,string code)
        =>new(BridgeEnvelope.ErrorResponse(request,
            new BridgeError(code,"Achievement image request failed.",false)),[]);
    internal void Invalidate()
    {
        if(_disposed)return;
        // Swapping before cancelling means requests that start afterwards link to the new source
        // and are unaffected by this call.
        CancellationTokenSource old=Interlocked.Exchange(ref _scope,new CancellationTokenSource());
        old.Cancel();
        _picker.Clear();
    }
    public void Dispose()
    {
        // Invalidate runs before _disposed is set because it returns early once disposed.
        if(_disposed)return;Invalidate();_disposed=true;_scope.Cancel();_picker.Dispose();
    }
}
static class AchievementObservationRetry
{
    /// <summary>
    /// Rate-limit, protocol and invalid-data errors, and HTTP 4xx responses other than 401, wait
    /// 300 seconds. Others back off exponentially: failures 0 gives 2, 2 gives 8, and 4 or more
    /// gives 32, capped to 30.
    /// </summary>
    internal static int DelaySeconds(Exception error,int failures)
    {
        if(error is FenlariaApiRateLimitException or FenlariaApiProtocolException or InvalidDataException||
            error is HttpRequestException{StatusCode: >= HttpStatusCode.BadRequest and <
                HttpStatusCode.InternalServerError and not HttpStatusCode.Unauthorized})
            return 300;
        return Math.Min(30,1<<Math.Min(failures+1,5));
    }
}
