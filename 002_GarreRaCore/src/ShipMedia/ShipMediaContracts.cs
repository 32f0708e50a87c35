namespace GarreRa.Core.ShipMedia;

/// <summary>
/// One ship image kept at the relay: its media id (32 lowercase hex digits), the account that
/// uploaded it, the hangar ship it shows, the PNG's size and dimensions and the crop the image is
/// shown with.
/// </summary>
public sealed record ShipMediaSummaryContract(
    string MediaId,
    string OwnerAccountId,
    string OwnerDisplayName,
    string ShipInstanceId,
    string ShipCode,
    string ShipDisplayName,
    string ContentType,
    int SizeBytes,
    int Width,
    int Height,
    double CropFocusX,
    double CropFocusY,
    double CropZoom);

/// <summary>
/// A ship image to upload: the PNG as Base64 without the data URL prefix, a client request id
/// (a GUID in "N" form) that makes a repeated upload answer unchanged, and the crop.
/// </summary>
public sealed record ShipMediaUploadRequestContract(
    string ShipInstanceId,
    string ShipCode,
    string ShipDisplayName,
    string ImageBase64,
    string ClientRequestId,
    double CropFocusX,
    double CropFocusY,
    double CropZoom);

/// <summary>
/// The relay's answer to an upload: status "uploaded" or "unchanged" and the image it keeps.
/// </summary>
public sealed record ShipMediaUploadResponseContract(string Status, ShipMediaSummaryContract Media);

/// <summary>
/// The images the signed-in account keeps at the relay.
/// </summary>
public sealed record ShipMediaCatalogContract(ShipMediaSummaryContract[] Items);
