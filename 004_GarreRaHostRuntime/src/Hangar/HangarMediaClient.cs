/*
 * Lists, uploads and deletes ship images for one account over HTTP. Each public call runs through
 * Execute, which calls the caller's current callback, checks the token, adds a 12-second deadline
 * and turns transport, IO, JSON and deadline failures into AccountBridgeHostException codes. Send
 * attaches the bearer token and maps error statuses to codes. Bodies are read with a size cap, and
 * each returned row must pass Valid for the expected owner. Failed writes report outcome_unknown
 * rather than unavailable.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.Core.ShipMedia;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Support;
namespace GarreRa.HostRuntime.Hangar;
internal sealed class HangarMediaClient : IDisposable
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 readonly HttpClient _http;
 /// <summary>
 /// The origin must be absolute, with no user info, query or fragment, and must use HTTPS, or plain
 /// HTTP only on a loopback host. The built-in handler does not follow redirects, but a supplied
 /// handler is used as it is.
 /// </summary>
 internal HangarMediaClient(Uri origin,HttpMessageHandler? handler=null){if(!origin.IsAbsoluteUri||origin.UserInfo.Length!=0||origin.Query.Length!=0||origin.Fragment.Length!=0||(origin.Scheme!=Uri.UriSchemeHttps&&(origin.Scheme!=Uri.UriSchemeHttp||!origin.IsLoopback)))throw new ArgumentException("Trusted origin required.");_http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=origin,Timeout=TimeSpan.FromSeconds(12)};RelayClientVersion.Apply(_http);}
 internal Task<ShipMediaSummaryContract[]> ReadAsync(string bearer,string owner,Action current,CancellationToken token)=>Execute(false,current,token,async deadline=>await ReadCoreAsync(bearer,owner,current,deadline));
 /// <summary>
 /// The body may be at most 4 MiB and must be a JSON object. The whole list is rejected if items is
 /// null, holds more than 20000 rows, has any invalid row, or repeats a MediaId under ordinal
 /// comparison.
 /// </summary>
 async Task<ShipMediaSummaryContract[]> ReadCoreAsync(string bearer,string owner,Action current,CancellationToken token){using var response=await Send(HttpMethod.Get,"/api/ship-media/mine",bearer,null,current,token);using var document=await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content,token,4*1024*1024,JsonValueKind.Object);var items=JsonSerializer.Deserialize<ShipMediaCatalogContract>(document.RootElement,Json)?.Items;if(items is null||items.Length>20000||items.Any(row=>!Valid(row,owner))|| items.Select(row=>row.MediaId).Distinct(StringComparer.Ordinal).Count()!=items.Length)throw new AccountBridgeHostException("hangar.image_invalid_response",false);current();token.ThrowIfCancellationRequested();return items;}
 internal Task<ShipMediaSummaryContract> UploadAsync(string bearer,string owner,ShipMediaUploadRequestContract image,Action current,CancellationToken token)=>Execute(true,current,token,async deadline=>await UploadCoreAsync(bearer,owner,image,current,deadline));
 /// <summary>
 /// ClientRequestId must parse as a GUID in 32-digit "N" form. The reply is capped at 32 KiB and
 /// its status must be uploaded or unchanged. The returned media must match the requested
 /// ShipInstanceId exactly and its ShipCode ignoring case.
 /// </summary>
 async Task<ShipMediaSummaryContract> UploadCoreAsync(string bearer,string owner,ShipMediaUploadRequestContract image,Action current,CancellationToken token){if(!Guid.TryParseExact(image.ClientRequestId,"N",out _)||string.IsNullOrWhiteSpace(image.ShipInstanceId)||image.ShipInstanceId.Length>128||string.IsNullOrWhiteSpace(image.ShipCode)||image.ShipCode.Length>160||image.ImageBase64.Length>2796204) throw new AccountBridgeHostException("hangar.invalid_request",false);using var response=await Send(HttpMethod.Post,"/api/ship-media",bearer,image,current,token);using var document=await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content,token,32*1024,JsonValueKind.Object);var parsed=JsonSerializer.Deserialize<ShipMediaUploadResponseContract>(document.RootElement,Json); if(parsed is null||parsed.Status is not("uploaded" or "unchanged")||!Valid(parsed.Media,owner)||parsed.Media.ShipInstanceId!=image.ShipInstanceId||!string.Equals(parsed.Media.ShipCode,image.ShipCode,StringComparison.OrdinalIgnoreCase))throw new AccountBridgeHostException("hangar.image_outcome_unknown",false);current();token.ThrowIfCancellationRequested();return parsed.Media;}
 internal Task DeleteAsync(string bearer,string mediaId,Action current,CancellationToken token)=>Execute<bool>(true,current,token,async deadline=>{await DeleteCoreAsync(bearer,mediaId,current,deadline);return true;});
 /// <summary>
 /// Only 204 No Content counts as success. Any other success status, such as 200, still throws
 /// outcome_unknown.
 /// </summary>
 async Task DeleteCoreAsync(string bearer,string mediaId,Action current,CancellationToken token){if(!Guid.TryParseExact(mediaId,"N",out _))throw new AccountBridgeHostException("hangar.invalid_request",false);using var response=await Send(HttpMethod.Delete,"/api/ship-media/"+mediaId,bearer,null,current,token);if(response.StatusCode!=System.Net.HttpStatusCode.NoContent)throw new AccountBridgeHostException("hangar.image_outcome_unknown",false);current();token.ThrowIfCancellationRequested();}
 /// <summary>
 /// The first filter rethrows only when the caller's own token was cancelled. A cancel from the
 /// 12-second deadline falls to the second filter and becomes a code: outcome_unknown for writes,
 /// invalid_response for a read's JSON error, and unavailable otherwise.
 /// </summary>
 static async Task<T> Execute<T>(bool write,Action current,CancellationToken token,Func<CancellationToken,Task<T>> operation){current();token.ThrowIfCancellationRequested();using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(12));try{return await operation(deadline.Token);}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}catch(Exception exception) when(exception is HttpRequestException or IOException or JsonException or OperationCanceledException){current();token.ThrowIfCancellationRequested();throw new AccountBridgeHostException(write?"hangar.image_outcome_unknown":exception is JsonException?"hangar.image_invalid_response":"hangar.image_unavailable",false);}}
 /// <summary>
 /// ResponseHeadersRead leaves the body unread for the capped reader, and the caller disposes the
 /// returned response. On an error status the response is disposed before throwing. For example,
 /// 429 gives image_rate_limited, while a 500 gives image_unavailable on GET and outcome_unknown on
 /// POST or DELETE.
 /// </summary>
 async Task<HttpResponseMessage> Send(HttpMethod method,string path,string bearer,object? body,Action current,CancellationToken token){current();token.ThrowIfCancellationRequested();using var request=new HttpRequestMessage(method,path);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);if(body is not null)request.Content=JsonContent.Create(body);var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);if(response.IsSuccessStatusCode)return response;var status=response.StatusCode;response.Dispose();throw new AccountBridgeHostException(status switch{System.Net.HttpStatusCode.Unauthorized=>"hangar.identity_unavailable",System.Net.HttpStatusCode.Forbidden=>"hangar.image_not_allowed",System.Net.HttpStatusCode.BadRequest=>"hangar.image_invalid",System.Net.HttpStatusCode.TooManyRequests=>"hangar.image_rate_limited",_=>method==HttpMethod.Get?"hangar.image_unavailable":"hangar.image_outcome_unknown"},false);}
 /// <summary>
 /// Null or empty ShipInstanceId and ShipCode fail, because a property pattern does not match null.
 /// SizeBytes must be between 1 and 2097152, and Width and Height between 1 and 4096. The owner is
 /// compared by ordinal string equality.
 /// </summary>
 static bool Valid(ShipMediaSummaryContract? row,string owner)=>row is not null&&row.OwnerAccountId==owner&&Guid.TryParseExact(row.MediaId,"N",out _)&&row.ShipInstanceId is not ""and {Length:<=160}&&row.ShipCode is not ""and {Length:<=160}&&row.SizeBytes is > 0 and <=2097152&&row.Width is > 0 and <=4096&&row.Height is > 0 and <=4096;
 public void Dispose()=>_http.Dispose();
}
