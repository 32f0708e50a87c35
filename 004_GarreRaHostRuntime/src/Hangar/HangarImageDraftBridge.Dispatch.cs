using System.Buffers.Binary;
using System.Text.Json;
using GarreRa.Core.ShipMedia;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Communities;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// The ship image requests of the signed-in account. Each carries schemaVersion 1, the current
/// generation and no account context. pick {inventoryRevision, shipId, path?} starts the draft
/// of a ship's image from a picked file; crop {reference, x, y, size} prepares it, within the
/// ship media limits (else hangar.image_invalid); save {reference} publishes the hangar's images
/// with it at the relay and keeps it on the ship; read {shipId} gives the ship's image and its
/// media at the relay; clear {inventoryRevision, shipId} removes both; restore gives the draft
/// back to a front end that reopens its editor.
/// </summary>
internal sealed partial class HangarImageDraftBridge : IBridgeRequestDispatcher
{
    internal const string Capability = "hangarImage.v1";

    /// <summary>
    /// The picker of the image file a pick request names; without it the picker given at
    /// construction (a desktop file dialog) picks.
    /// </summary>
    internal Func<string, ICommunityLogoPicker>? PickerFor { get; init; }

    /// <summary>The relay's ship media and the signed-in account's bearer there.</summary>
    internal HangarMediaClient? Media { get; init; }
    internal Func<string?> Bearer { get; init; } = static () => null;

    public event Action<BridgeEnvelope>? EventReady
    {
        add { }
        remove { }
    }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        var (context, generation) = owner();
        try
        {
            var payload = request.Payload;
            if (request.MessageType != "request" || request.AccountContext is not null || payload.ValueKind != JsonValueKind.Object
                || payload.GetProperty("schemaVersion").GetInt32() != 1 || !Requests.Contains(request.Name))
                return Error(request, "hangar.invalid_request");
            if (context is null || request.SessionGeneration != generation) return Error(request, "hangar.account_changed");
            CancellationToken scope;
            lock (_sync) scope = _scope.Token;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, scope);
            var token = linked.Token;
            string Text(string name) => payload.GetProperty(name).GetString() ?? throw new InvalidOperationException();
            return Ok(request, request.Name switch
            {
                "hangarImage.pick" => await PickAsync(context, generation, payload.GetProperty("inventoryRevision").GetInt64(), Text("shipId"),
                    payload.TryGetProperty("path", out var path) ? path.GetString() : null, token).ConfigureAwait(false),
                "hangarImage.crop" => Crop(context, generation, Text("reference"), payload.GetProperty("x").GetDouble(),
                    payload.GetProperty("y").GetDouble(), payload.GetProperty("size").GetDouble()),
                "hangarImage.save" => await SaveAsync(context, generation, Text("reference"), token).ConfigureAwait(false),
                "hangarImage.read" => await ReadAsync(context, generation, Text("shipId"), token).ConfigureAwait(false),
                "hangarImage.clear" => await ClearAsync(context, generation, payload.GetProperty("inventoryRevision").GetInt64(), Text("shipId"),
                    token).ConfigureAwait(false),
                _ => Restore(context, generation),
            });
        }
        catch (LocalHangarStoreException exception) { return Error(request, exception.Code); }
        catch (AccountBridgeHostException exception) { return Error(request, exception.Code); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Error(request, "hangar.image_invalid");
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Error(request, "hangar.invalid_request");
        }
    }

    private async Task<object> PickAsync(BridgeAccountContext context, long generation, long revision, string shipId, string? path,
        CancellationToken token)
    {
        ICommunityLogoPicker chosen;
        lock (_sync)
        {
            RequireCurrent(context, generation, token);
            RequireShip(context, revision, shipId);
            _draft = null;
            if (path is not null && PickerFor is { } pickerFor)
            {
                picker.Dispose();
                picker = pickerFor(path);
            }
            chosen = picker;
        }
        var source = await chosen.PickAsync(token).ConfigureAwait(false);
        lock (_sync)
        {
            RequireCurrent(context, generation, token);
            var draft = new Draft(context, generation, revision, RequireShip(context, revision, shipId), source.SourceRef,
                Guid.NewGuid().ToString("N"), null);
            _draft = draft;
            return new { schemaVersion = 1, reference = draft.Reference, previewImageData = source.PreviewImageData, source.Width, source.Height };
        }
    }

    private object Crop(BridgeAccountContext context, long generation, string reference, double x, double y, double size)
    {
        lock (_sync)
        {
            RequireCurrent(context, generation);
            var draft = RequireDraft(context, generation, reference);
            var image = picker.Crop(draft.SourceRef, x, y, size);
            if (!ValidImage(image) || !WithinPolicy(image))
                throw new LocalHangarStoreException("hangar.image_invalid", "The image is over the ship media limits.");
            _draft = draft with { ImageData = image };
            return new { schemaVersion = 1, reference, imageData = image };
        }
    }

    /// <summary>
    /// A PNG of at most <see cref="ShipMediaPolicy.MaximumImageBytes"/>, each side at most
    /// <see cref="ShipMediaPolicy.MaximumDimension"/> and at most
    /// <see cref="ShipMediaPolicy.MaximumPixels"/> in all.
    /// </summary>
    private static bool WithinPolicy(string image)
    {
        var png = Convert.FromBase64String(image["data:image/png;base64,".Length..]);
        if (png.Length is < 24 or > ShipMediaPolicy.MaximumImageBytes || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
        long width = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20));
        return width is > 0 and <= ShipMediaPolicy.MaximumDimension && height is > 0 and <= ShipMediaPolicy.MaximumDimension
            && width * height <= ShipMediaPolicy.MaximumPixels;
    }

    /// <summary>
    /// The prepared image goes to its ship: the hangar's images, this one with them, are published
    /// at the relay first, and only then is the ship saved with it; a failed upload keeps nothing.
    /// </summary>
    private async Task<object> SaveAsync(BridgeAccountContext context, long generation, string reference, CancellationToken token)
    {
        var prepared = TakePrepared(context, generation, reference);
        var current = inventory(context);
        var ships = current.Ships.Select(ship => ship.Id == prepared.Ship.Id ? ship with { Image = prepared.ImageData, ImageCrop = null } : ship).ToArray();
        var next = current with { Ships = ships };
        var published = await HangarImagePublication.PrepareAsync(next, context.Subject,
            id => ships.First(ship => ship.Id == id).Image,
            (image, ct) => RequireMedia().UploadAsync(RequireBearer(), context.Subject, image, () => RequireCurrent(context, generation), ct),
            () => RequireCurrent(context, generation), token).ConfigureAwait(false);
        var saved = RequireStore().Save(context, prepared.Revision, current.Partial, ships, current.FormerShips, () => owner() == (context, generation));
        return new { schemaVersion = 1, inventoryRevision = saved.Revision, ships = published };
    }

    private async Task<object> ReadAsync(BridgeAccountContext context, long generation, string shipId, CancellationToken token)
    {
        RequireCurrent(context, generation, token);
        var ship = inventory(context).Ships.FirstOrDefault(ship => ship.Id == shipId)
            ?? throw new LocalHangarStoreException("hangar.image_ship_unavailable", "Ship unavailable.");
        var media = await RequireMedia().ReadAsync(RequireBearer(), context.Subject, () => RequireCurrent(context, generation), token).ConfigureAwait(false);
        return new { schemaVersion = 1, shipId, imageData = ship.Image, media = media.Where(item => item.ShipInstanceId == shipId).ToArray() };
    }

    /// <summary>
    /// The ship's media at the relay are deleted first, then its image leaves the local hangar.
    /// </summary>
    private async Task<object> ClearAsync(BridgeAccountContext context, long generation, long revision, string shipId, CancellationToken token)
    {
        lock (_sync)
        {
            RequireCurrent(context, generation, token);
            RequireShip(context, revision, shipId);
            if (_draft?.Ship.Id == shipId) _draft = null;
        }
        void Current() => RequireCurrent(context, generation);
        var media = await RequireMedia().ReadAsync(RequireBearer(), context.Subject, Current, token).ConfigureAwait(false);
        var deleted = 0;
        foreach (var item in media.Where(item => item.ShipInstanceId == shipId))
        {
            await RequireMedia().DeleteAsync(RequireBearer(), item.MediaId, Current, token).ConfigureAwait(false);
            deleted++;
        }
        var current = inventory(context);
        var saved = RequireStore().Save(context, revision, current.Partial,
            [.. current.Ships.Select(ship => ship.Id == shipId ? ship with { Image = null, ImageCrop = null } : ship)], current.FormerShips,
            () => owner() == (context, generation));
        return new { schemaVersion = 1, inventoryRevision = saved.Revision, deleted };
    }

    private object Restore(BridgeAccountContext context, long generation)
    {
        lock (_sync)
        {
            RequireCurrent(context, generation);
            return _draft is { } draft && draft.Owner == context && draft.Generation == generation
                ? new { schemaVersion = 1, state = draft.ImageData is null ? "picked" : "prepared", reference = (string?)draft.Reference,
                    shipId = (string?)draft.Ship.Id, imageData = draft.ImageData }
                : new { schemaVersion = 1, state = "none", reference = (string?)null, shipId = (string?)null, imageData = (string?)null };
        }
    }

    private HangarMediaClient RequireMedia() => Media ?? throw new LocalHangarStoreException("hangar.image_unavailable", "No ship media.");

    private LocalHangarStore RequireStore() => store ?? throw new LocalHangarStoreException("hangar.image_unavailable", "No local hangar.");

    private string RequireBearer() => Bearer() ?? throw new LocalHangarStoreException("hangar.account_changed", "Account changed.");
}
