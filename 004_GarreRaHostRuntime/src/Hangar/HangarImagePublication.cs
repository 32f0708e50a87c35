/*
 * Turns a local hangar snapshot into published ship entries with uploaded images. It reads each
 * ship's PNG data URL, validates it and uploads it, then folds the upload receipts into the built
 * ship list. The community path uploads every ship that has an image and merges the receipts
 * through CommunityHangarPublication.WithImages. The official path handles only selected ships and
 * checks each receipt field by field before issuing grants. All reading and validation finish
 * before the first upload, and the current callback and token are checked around every step.
 */
using System.Security.Cryptography;
using GarreRa.Core;
using GarreRa.Core.ShipMedia;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;
internal static class HangarImagePublication
{
    internal static async Task<CommunityPublishedShip[]> PrepareAsync(
LocalHangarSnapshot snapshot,
string owner,
Func<string,string?> readImage,
Func<ShipMediaUploadRequestContract,CancellationToken,Task<ShipMediaSummaryContract>> upload,
Action current,
CancellationToken token)
    {
        var ships=CommunityHangarPublication.Build(snapshot);
        var requests=new List<ShipMediaUploadRequestContract>();
        foreach(var ship in ships)
        {
            current();token.ThrowIfCancellationRequested();
            var dataUrl=readImage(ship.Id);
            if(dataUrl==null)continue;
            // Rejects anything other than a base64 PNG data URL, and data URLs longer than 700000
            // characters.
            if(!dataUrl.StartsWith("data:image/png;base64,",StringComparison.Ordinal)||dataUrl.Length>700000)
                throw new LocalHangarStoreException("hangar.image_read_failed","Invalid local image.");
            // Counts only ships that have an image, so a 21st image fails the whole publication
            // rather than being skipped.
            if(requests.Count>=20)
                throw new LocalHangarStoreException("hangar.image_rate_limited","Too many images for one publication.");
            // Strips the data URL prefix, adds a fresh 32-character hex id, and uses a centred
            // crop (.5, .5) at zoom 1.
            requests.Add(new(ship.Id,ship.Code,ship.DisplayName,dataUrl["data:image/png;base64,".Length..],Guid.NewGuid().ToString("N"),.5,.5,1));
        }
        var receipts=new List<ShipMediaSummaryContract>();
        foreach(var request in requests)
        {
            current();token.ThrowIfCancellationRequested();
            var receipt=await upload(request,token);
            current();token.ThrowIfCancellationRequested();
            CommunityHangarPublication.WithImages(snapshot,owner,[receipt]);
            // A receipt for another ship aborts the run, and receipts gathered earlier are then
            // not returned.
            if(receipt.ShipInstanceId!=request.ShipInstanceId)
                throw new LocalHangarStoreException("hangar.image_not_allowed","Unexpected upload receipt.");
            receipts.Add(receipt);
        }
        current();token.ThrowIfCancellationRequested();
        return CommunityHangarPublication.WithImages(snapshot,owner,receipts);
    }

    internal static async Task<OfficialHangarImageGrant[]> PrepareSelectedAsync(
LocalHangarSnapshot snapshot,IReadOnlyCollection<string> selected,string owner,
Func<string,string?> readImage,
Func<ShipMediaUploadRequestContract,CancellationToken,Task<OfficialHangarImageReceipt>> upload,
Action prepared,Action current,CancellationToken token)
{
var ships=CommunityHangarPublication.Build(snapshot);
// Fails on more than 10000 selections, on a duplicate id, or on an id that is not among the built
// ships.
if(selected.Count>10000||selected.Distinct(StringComparer.Ordinal).Count()!=selected.Count||selected.Except(ships.Select(static ship=>ship.Id),StringComparer.Ordinal).Any())
throw InvalidImage();
var requests=new List<(ShipMediaUploadRequestContract Request,string Hash,int Length)>();
foreach(var ship in ships.Where(ship=>selected.Contains(ship.Id,StringComparer.Ordinal)))
{
current();token.ThrowIfCancellationRequested();
var dataUrl=readImage(ship.Id);
if(dataUrl==null)continue;
if(!dataUrl.StartsWith("data:image/png;base64,",StringComparison.Ordinal)||dataUrl.Length>700000||requests.Count>=20)
throw InvalidImage();
byte[] png;
try{png=Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);}
catch(FormatException){throw InvalidImage();}
// Caps the decoded PNG at 1 byte to 2 MiB, because the data URL limit alone bounds only the
// encoded text.
if(png.Length is<1 or>2097152)throw InvalidImage();
requests.Add((new(
ship.Id,ship.Code,ship.DisplayName,dataUrl["data:image/png;base64,".Length..],
Guid.NewGuid().ToString("N"),.5,.5,1),
Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(),png.Length));
}
current();token.ThrowIfCancellationRequested();
// Runs once, after every selected image has passed validation and before any upload begins.
prepared();
var grants=new List<OfficialHangarImageGrant>();
var mediaIds=new HashSet<string>(StringComparer.Ordinal);
foreach(var(image,hash,length)in requests)
{
current();token.ThrowIfCancellationRequested();
var receipt=await upload(image,token);
current();token.ThrowIfCancellationRequested();
var wire=receipt.Media;
// The receipt must echo the request exactly and carry an empty owner display name. Its media id
// must be 32 lowercase hex characters, unique within this batch. Each side may be 1 to 4096, with
// an area of at most 16000000, so 4096x4096 (16777216) fails. The size, hash and recomputed image
// version must match the local PNG.
if(wire is null||wire.OwnerAccountId!=owner||wire.OwnerDisplayName!=""||wire.ShipInstanceId!=image.ShipInstanceId||
wire.ShipCode!=image.ShipCode||wire.ShipDisplayName!=image.ShipDisplayName||wire.MediaId is not({Length:32}media)||
media.Any(static c=>!char.IsAsciiHexDigitLower(c))||!mediaIds.Add(wire.MediaId)||
wire.ContentType!="image/png"||wire.SizeBytes!=length||wire.Width is<1 or>4096||
wire.Height is<1 or>4096||(long)wire.Width*wire.Height>16000000L||
wire.CropFocusX!=image.CropFocusX||wire.CropFocusY!=image.CropFocusY||wire.CropZoom!=image.CropZoom||
receipt.ContentHash!=hash||
receipt.ImageVersion!=ShipImageVersion.Compute(wire.MediaId,hash,wire.CropFocusX,wire.CropFocusY,wire.CropZoom))
throw InvalidImage();
grants.Add(new(wire.ShipInstanceId,wire.ShipCode,wire.MediaId,hash,wire.CropFocusX,
wire.CropFocusY,wire.CropZoom,receipt.ImageVersion));
}
current();token.ThrowIfCancellationRequested();
return [.. grants];
}
    /// <summary>
    /// Every official rejection uses this one error code, so callers cannot tell which check
    /// failed.
    /// </summary>
    private static LocalHangarStoreException InvalidImage()=>new("hangar.image_not_allowed","Invalid official image preparation or receipt.");
}
internal sealed record OfficialHangarImageReceipt(ShipMediaSummaryContract Media,string ContentHash,string ImageVersion);
internal sealed record OfficialHangarImageGrant(
string InstanceRef,
string ShipCode,
string MediaId,
string ContentHash,
double CropFocusX,
double CropFocusY,
double CropZoom,
string ImageVersion);
