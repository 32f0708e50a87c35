/*
 * Resolves a ship model name to a specification record by matching it against a remote vehicle
 * catalogue read over HTTP. ReadAsync turns the model into a query through HangarShipNames, the
 * name index and FenlariaShipSpecificationMappings, then runs one fetch at a time under a
 * semaphore. FetchAsync loads the catalogue through ReadCatalogueAsync, keeps a single matching
 * row, re-reads that item and checks it still matches before projecting it. Each request goes
 * through GetAsync and Data. Both the catalogue and per-query results are cached in fields shared
 * across calls, and Dispose cancels any fetch in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.Core.Ships;
using GarreRa.HostRuntime.Hangar;
namespace GarreRa.HostRuntime.Ships;
internal sealed class FenlariaShipSpecificationReader : IDisposable
{
    /// <summary>
    /// Default index, parsed once from two resources on first use, and only when the constructor is
    /// given no index.
    /// </summary>
    private static readonly Lazy<ShipNameIndex> ClientNames=new(()=>ShipNameIndex.Parse(HangarShipNames.Resource("GarreRa.ShipNamePack.json"),HangarShipNames.Resource("GarreRa.ShipDisplayCatalog.tsv")));
    /// <summary>
    /// Case-insensitive keyword-to-runtime-id aliases, consulted only by RuntimeMatches after a
    /// direct comparison and the name index both fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,string> RuntimeAliases=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
        ["CRUS_Spirit_A1"]="CRUS_A1_Spirit",["CRUS_Spirit_C1"]="CRUS_C1_Spirit",["ANVL_C8R_Pisces"]="ANVL_C8R_Pisces_Rescue",
        ["ARGO_MPUV_1T"]="ARGO_MPUV_Tractor",["ORIG_600i_BIS2951"]="ORIG_600i_2951_BIS",["ARGO_ATLS_IKTI_ARGOS"]="ARGO_ATLS_IKTI_Rad"};
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serialises ReadAsync, so the cache and _catalogue are never touched by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate=new(1,1);
    /// <summary>
    /// Per-query results keyed by the composite string built in ReadAsync, capped at 128 entries.
    /// </summary>
    private readonly Dictionary<string,ShipSpecifications> _cache=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by Dispose and linked into every fetch's token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new();
    private Catalogue? _catalogue;
    private readonly ShipNameIndex _names;
    internal FenlariaShipSpecificationReader(Uri apiBase,HttpMessageHandler? handler=null,TimeProvider? time=null,ShipNameIndex? names=null)
    {if(apiBase.Scheme!=Uri.UriSchemeHttps&&!apiBase.IsLoopback)throw new ArgumentException("An HTTPS FENLARIA API is required.",nameof(apiBase));_base=apiBase;_time=time??TimeProvider.System;_names=names??ClientNames.Value;
     // The client timeout is infinite because ReadAsync applies its own 18-second limit; redirect
     // and cookie settings apply only when no handler is passed.
     _http=new(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=Timeout.InfiniteTimeSpan};}
    internal async Task<ShipSpecifications> ReadAsync(string model,bool refresh,CancellationToken token)
    {
        var localized=HangarShipNames.Lookup(model);
        var exact=_names.Find(model)??_names.Find(localized.EnglishName);
        var requestedEnglish=exact?.EnglishName??localized.EnglishName??model;
        var mapping=FenlariaShipSpecificationMappings.Find(model,exact?.RuntimeId,requestedEnglish);
        var query=new ModelQuery(mapping?.ParameterModel??requestedEnglish,exact?.RuntimeId,mapping);
        // Null mapping fields leave empty segments, e.g. "name:X|source:|paint:|bundle:", so
        // queries differing only in mapping are cached separately.
        var runtimeId=(query.RuntimeId??"name:"+query.EnglishName.Trim())+"|source:"+query.Mapping?.SourceRuntime+"|paint:"+query.Mapping?.PaintBaseModel+"|bundle:"+query.Mapping?.BundleBaseModel;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var now=_time.GetUtcNow();_cache.TryGetValue(runtimeId,out var cached);
            // Ready results stay fresh for six hours, while notFound or ambiguous ones are retried
            // after five minutes; an entry without FetchedAt never counts as fresh.
            if(!refresh&&cached?.FetchedAt is {} at&&now-at<(cached.State=="ready"?TimeSpan.FromHours(6):TimeSpan.FromMinutes(5)))return cached;
            // The 18 seconds cover the whole fetch, including every catalogue page the call may
            // need.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(18));
            try
            {
                var fresh=await FetchAsync(query,now,refresh,timeout.Token).ConfigureAwait(false);
                // At the cap, the entry with the oldest FetchedAt is removed before the new result
                // is stored.
                if(_cache.Count>=128)_cache.Remove(_cache.MinBy(p=>p.Value.FetchedAt)!.Key);_cache[runtimeId]=fresh;return fresh;
            }
            catch(Exception error)when(error is HttpRequestException or System.Text.Json.JsonException or OperationCanceledException or InvalidOperationException or FormatException or KeyNotFoundException or OverflowException)
            {
                // Caller or Dispose cancellation propagates, so only the internal timeout and
                // fetch failures reach the fallback below.
                token.ThrowIfCancellationRequested();_lifetime.Token.ThrowIfCancellationRequested();
                // A ready result under a day old is served marked Stale; for example, one fetched
                // eight hours ago survives a failed refresh.
                if(cached is{State:"ready",FetchedAt:{} stale}&&now-stale<TimeSpan.FromDays(1))return cached with{Stale=true};
                throw new HttpRequestException("Ship specifications are temporarily unavailable.",error);
            }
        }
        finally{_gate.Release();}
    }
    /// <summary>
    /// Keeps only letters and digits, uppercased, so "Ab-12 x" becomes "AB12X".
    /// </summary>
    private static string NameKey(string value)=>string.Concat(value.Where(char.IsLetterOrDigit)).ToUpperInvariant();
    /// <summary>
    /// True on a case-insensitive match, when the name index maps the keyword to this runtime id,
    /// or through RuntimeAliases.
    /// </summary>
    private bool RuntimeMatches(string? keyword,string runtime)=>string.Equals(keyword,runtime,StringComparison.OrdinalIgnoreCase)||_names.Find(keyword!)?.RuntimeId==runtime||(keyword is not null&&RuntimeAliases.TryGetValue(keyword,out var alias)&&alias==runtime);
    private sealed record ModelQuery(string EnglishName,string? RuntimeId,FenlariaShipSpecificationMapping? Mapping);
    private async Task<ShipSpecifications> FetchAsync(ModelQuery model,DateTimeOffset now,bool refresh,CancellationToken token)
    {
        var catalogue=await ReadCatalogueAsync(now,refresh,token).ConfigureAwait(false);
        // A mapping requires its exact source runtime, a known runtime id matches by keyword or by
        // an indexed row name, and otherwise rows compare by NameKey.
        var matches=catalogue.Entries.Where(row=>
            model.Mapping is {} mapping
                ? string.Equals(row.RuntimeId,mapping.SourceRuntime,StringComparison.OrdinalIgnoreCase)
            : model.RuntimeId is {} runtime
                ? RuntimeMatches(row.RuntimeId,runtime)||(row.RuntimeId is null&&_names.Find(row.Name)?.RuntimeId==runtime)
                : NameKey(row.Name)==NameKey(model.EnglishName)||_names.Find(row.Name) is {RuntimeId:null} named&&NameKey(named.EnglishName)==NameKey(model.EnglishName)).ToArray();
        // Non-match results carry no specifications and a current FetchedAt, so they fall under
        // the five-minute cache.
        if(matches.Length is 0 or>8)return new(matches.Length==0?"notFound":"ambiguous",model.EnglishName,null,now,false,null,null);
        // Only a single match goes on to the item request.
        if(matches.Length!=1)return new("ambiguous",model.EnglishName,null,now,false,null,null);
        var found=matches[0];
        using var document=await GetAsync($"product/items/get?language=EN&id={found.Id}",token).ConfigureAwait(false);
        var item=Data(document);
        var keyWord=ShipSpecificationProjection.Text(item,"keyWord");
        // The detail must repeat the catalogue id and keyword and pass the same mode test; a
        // runtime query without a keyword falls back to comparing names. A mismatch throws and
        // becomes a failure in ReadAsync.
        if(ShipSpecificationProjection.At(item,"id").GetInt64()!=found.Id||!string.Equals(keyWord,found.RuntimeId,StringComparison.OrdinalIgnoreCase)||(model.Mapping is {} exact
            ?!string.Equals(keyWord,exact.SourceRuntime,StringComparison.OrdinalIgnoreCase):(model.RuntimeId is {} required&&keyWord is not null
            ?!RuntimeMatches(keyWord,required):NameKey(ShipSpecificationProjection.Text(item,"itemNameEn")??"")!=NameKey(found.Name))))throw new JsonException("Catalogue model changed.");
        // Mappings may also pin extendedAttrs role and originalName.
        if(model.Mapping?.RequiredRole is {} role&&!string.Equals(ShipSpecificationProjection.Text(
            ShipSpecificationProjection.At(item,"extendedAttrs"),"role"),role,StringComparison.OrdinalIgnoreCase))throw new JsonException("Catalogue module changed.");
        if(model.Mapping?.RequiredOriginalName is {} originalName&&!string.Equals(ShipSpecificationProjection.Text(
            ShipSpecificationProjection.At(item,"extendedAttrs"),"originalName"),originalName,StringComparison.OrdinalIgnoreCase))throw new JsonException("Catalogue reproduction identity changed.");
        // The thumbnail is taken from the item only when no paint or bundle base model is set,
        // including when there is no mapping.
        return ShipSpecificationProjection.Project(item,model.EnglishName,now) with
        {PaintBaseModel=model.Mapping?.PaintBaseModel,BundleBaseModel=model.Mapping?.BundleBaseModel,ThumbnailUrl=model.Mapping?.PaintBaseModel is null&&model.Mapping?.BundleBaseModel is null?FenlariaShipThumbnail.From(item):null};
    }
    private async Task<Catalogue> ReadCatalogueAsync(DateTimeOffset now,bool refresh,CancellationToken token)
    {
        // The catalogue is reused for six hours unless a refresh is requested.
        if(!refresh&&_catalogue is {} c&&now-c.FetchedAt<TimeSpan.FromHours(6))return c;
        var ids=new HashSet<long>();int? expected=null;
        // At most ten pages of 100, matching the 1000-item cap on total.
        for(var page=1;page<=10;page++)
        {
            using var document=await GetAsync($"product/items/search-list?pageNo={page}&pageSize=100&itemType=1&language=EN",token).ConfigureAwait(false);
            var data=Data(document);var rows=ShipSpecificationProjection.At(data,"list");var total=ShipSpecificationProjection.At(data,"total");
            // Every page must report the same total, and its row count must fit it; a total of 250
            // expects 100, 100 and then 50 rows.
            if(!total.TryGetInt32(out var count)||count<0||count>1000||expected is not null&&expected!=count||rows.ValueKind!=JsonValueKind.Array||rows.GetArrayLength()!=Math.Min(100,count-(page-1)*100))
                throw new JsonException("Incomplete vehicle catalogue.");
            expected=count;
            foreach(var item in rows.EnumerateArray())
            {var id=ShipSpecificationProjection.At(item,"id");if(!id.TryGetInt64(out var k)||k<=0||!ids.Add(k))throw new JsonException("Invalid catalogue identity.");}
            // A total of zero ends after page one, which has no rows.
            if(ids.Count==count)break;
        }
        var entries=new List<CatalogueEntry>();
        foreach(var batch in ids.Chunk(100))
        {
            using var document=await GetAsync($"product/items/warehouse-profiles?language=EN&ids={string.Join(',',batch)}",token).ConfigureAwait(false);
            var data=Data(document,JsonValueKind.Array);
            // Each batch must return exactly its own ids; removing from expect rejects both
            // duplicates and ids that were not requested.
            if(data.GetArrayLength()!=batch.Length)throw new JsonException("Incomplete catalogue identities.");
            var expect=batch.ToHashSet();
            foreach(var item in data.EnumerateArray())
            {
                var name=ShipSpecificationProjection.Text(item,"itemNameEn");var runtime=ShipSpecificationProjection.Text(item,"keyWord");
                var id=ShipSpecificationProjection.At(item,"id");if(!id.TryGetInt64(out var k)||!expect.Remove(k)||string.IsNullOrWhiteSpace(name)||name.Length>240||runtime?.Length>240)throw new JsonException("Invalid catalogue identity.");
                entries.Add(new(k,name,runtime));
            }
        }
        // Assigned only after every batch succeeds, so a failed reload keeps the previous
        // catalogue.
        return _catalogue=new(now,entries);
    }
    private async Task<JsonDocument> GetAsync(string route,CancellationToken token)
    {
        // Under standard URI resolution the last base path segment is replaced unless the base
        // ends with a slash.
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(_base,"app-api/"+route));
        using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);response.EnsureSuccessStatusCode();
        // Declared lengths over 2 MiB fail early, and the loop below enforces the same limit when
        // the length is missing or wrong.
        if(response.Content.Headers.ContentLength>2*1024*1024)throw new System.Text.Json.JsonException("Catalogue response too large.");
        await using var stream=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);using var buffer=new MemoryStream();var chunk=new byte[16*1024];int read;
        while((read=await stream.ReadAsync(chunk,token).ConfigureAwait(false))>0){if(buffer.Length+read>2*1024*1024)throw new System.Text.Json.JsonException("Catalogue response too large.");buffer.Write(chunk,0,read);}
        // The caller owns and must dispose the returned document.
        return JsonDocument.Parse(buffer.ToArray(),new JsonDocumentOptions{MaxDepth=32});
    }
    /// <summary>
    /// The envelope must have code 0 and a data value of the expected kind, which is an array only
    /// for warehouse profiles.
    /// </summary>
    private static JsonElement Data(JsonDocument document,JsonValueKind kind=JsonValueKind.Object)
    {var root=document.RootElement;if(ShipSpecificationProjection.At(root,"code").GetInt32()!=0||ShipSpecificationProjection.At(root,"data").ValueKind!=kind)throw new System.Text.Json.JsonException("Catalogue request failed.");return root.GetProperty("data");}
    private sealed record CatalogueEntry(long Id,string Name,string? RuntimeId);
    private sealed record Catalogue(DateTimeOffset FetchedAt,IReadOnlyList<CatalogueEntry> Entries);
    /// <summary>
    /// Cancelling first stops any fetch waiting on the linked token before the client is disposed.
    /// </summary>
    public void Dispose(){_lifetime.Cancel();_http.Dispose();}
}
