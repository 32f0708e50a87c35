/*
 * Lets an account share ships with its current organization and browse what other members share,
 * passing checked requests to the fleet service's hangar-sharing, ships, ship-image and report
 * endpoints. Every request runs through FleetHangarAsync, which confirms that the payload's
 * sourceRef is the current fleet and turns unexpected failures into official-fleet read failures.
 * Saves are validated locally before anything is sent. Images fetched back are normalized under
 * the same 2 MiB limit before they are returned.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.OfficialFleet;
using GarreRa.HostRuntime.PartyRooms;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The official fleet's shared hangars: a member chooses to show its ships to the organization,
/// with at most 20 ship images (each a PNG of at most 2 MiB, as a data URL) in one save; members
/// browse who shares, the shared ships and their images, and report an image they object to.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// Limits the number of images in one save, not the number of ships; ships without ImageData do
    /// not count toward it.
    /// </summary>
    private const int MaximumSharedImages = 20;
    /// <summary>
    /// The same byte limit goes to RoomAvatarProjection.Normalize both when a save is checked and
    /// when an image is read back.
    /// </summary>
    private const int MaximumSharedImageBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Wire shape of one ship in a save request; ImageData is optional and is checked before the
    /// save is sent.
    /// </summary>
    private sealed record SharedShip(string Id, string Code, string DisplayName, DateTimeOffset AddedAt, string? ImageData = null);

    public Task<object> ReadOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var sharing = await FleetCallAsync(session, HttpMethod.Get, "hangar-sharing?sid=" + Uri.EscapeDataString(fleet.Sid), null, token)
                .ConfigureAwait(false);
            return new
            {
                schemaVersion = 1, sourceRef = fleet.SourceRef, enabled = sharing.GetProperty("enabled").GetBoolean(),
                revision = sharing.GetProperty("revision").GetInt64(),
                ships = sharing.GetProperty("ships").Deserialize<CommunityPublishedShip[]>(GovernanceJson),
            };
        }, token);

    /// <summary>
    /// Saves which ships the account shares with its fleet. Ships come as the front end lists them
    /// from the hangar; an image that is no PNG within the limit, or more than 20 images, refuse the
    /// save with official_fleet.invalid_request before anything is sent.
    /// </summary>
    public Task<object> SaveOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var ships = Read<SharedShip[]>(payload, "ships");
            var enabled = Read<bool>(payload, "enabled");
            // Besides the image rules, a save may list at most 10000 ships with no Id repeated
            // under ordinal comparison. An image is valid only when it has the PNG data URL prefix
            // and Normalize returns it unchanged, so any image that Normalize would rewrite or
            // reject fails the whole save.
            if (ships.Length > 10000 || ships.Select(ship => ship.Id).Distinct(StringComparer.Ordinal).Count() != ships.Length
                || ships.Count(ship => ship.ImageData is not null) > MaximumSharedImages
                || ships.Any(ship => ship.ImageData is { } image && (!image.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                    || RoomAvatarProjection.Normalize(image, MaximumSharedImageBytes) != image)))
                throw new AccountBridgeHostException("official_fleet.invalid_request");
            // The ships go to the service as read, image data included; only the new revision is
            // taken from its answer.
            var saved = await FleetCallAsync(session, HttpMethod.Post, "hangar-sharing", new { sid = fleet.Sid, enabled, ships }, token).ConfigureAwait(false);
            return new { schemaVersion = 1, sourceRef = fleet.SourceRef, enabled, revision = saved.GetProperty("revision").GetInt64() };
        }, token);

    public Task<object> ReadOfficialFleetHangarSharingPageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var page = Optional<int>(payload, "page") ?? 1;
            var pageSize = Optional<int>(payload, "pageSize") ?? 25;
            // Page defaults to 1 and pageSize to 25; page must lie between 1 and 4000, and
            // pageSize must be exactly 25, 50 or 100.
            if (page is < 1 or > 4000 || pageSize is not (25 or 50 or 100)) throw new AccountBridgeHostException("official_fleet.invalid_request");
            var data = await FleetCallAsync(session, HttpMethod.Get, $"hangar-sharing/page?sid={Uri.EscapeDataString(fleet.Sid)}&page={page}&pageSize={pageSize}",
                null, token).ConfigureAwait(false);
            var total = data.GetProperty("total").GetInt32();
            // pageCount rounds up and is never below 1: a total of 51 at pageSize 25 gives (51 +
            // 24) / 25 = 3, and a total of 0 gives 1.
            return new
            {
                schemaVersion = 1, sourceRef = fleet.SourceRef, page, pageSize, total,
                pageCount = Math.Max(1, (total + pageSize - 1) / pageSize),
                members = data.GetProperty("members").EnumerateArray().Select(row => new
                {
                    memberRef = MemberRef(fleet, OfficialFleetPublicId.Read(row.GetProperty("memberId"))),
                    handle = row.GetProperty("callsign").GetString(),
                    shipCount = row.GetProperty("shipCount").GetInt32(),
                }).ToArray(),
            };
        }, token);

    /// <summary>
    /// The ships the fleet's members share, or one member's when the payload names its memberRef.
    /// </summary>
    public Task<object> ReadOfficialFleetShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var member = payload.TryGetProperty("memberRef", out _) ? FleetText(payload, "memberRef") : null;
            // The prefix is the memberRef of member id 0 with its last character dropped; a
            // supplied memberRef must start with it, and the remainder must parse as a long, which
            // is then sent as memberId.
            var prefix = MemberRef(fleet, 0)[..^1];
            if (member is not null && !(member.StartsWith(prefix, StringComparison.Ordinal) && long.TryParse(member[prefix.Length..], out _)))
                throw new AccountBridgeHostException("official_fleet.invalid_request");
            var data = await FleetCallAsync(session, HttpMethod.Get, $"ships?sid={Uri.EscapeDataString(fleet.Sid)}"
                + (member is null ? "" : "&memberId=" + member[prefix.Length..]), null, token).ConfigureAwait(false);
            return new
            {
                schemaVersion = 1, sourceRef = fleet.SourceRef,
                ships = data.GetProperty("ships").EnumerateArray().Select(row => new
                {
                    memberRef = MemberRef(fleet, OfficialFleetPublicId.Read(row.GetProperty("memberId"))),
                    handle = row.GetProperty("callsign").GetString(),
                    ship = row.GetProperty("ship").Deserialize<CommunityPublishedShip>(GovernanceJson),
                }).ToArray(),
            };
        }, token);

    public Task<object> ReadOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var image = await FleetCallAsync(session, HttpMethod.Get, $"ship-image?sid={Uri.EscapeDataString(fleet.Sid)}"
                + $"&mediaId={Uri.EscapeDataString(FleetText(payload, "imageMediaId"))}", null, token).ConfigureAwait(false);
            // Any reply other than a JSON object is treated as not found.
            if (image.ValueKind != JsonValueKind.Object) throw new AccountBridgeHostException("official_fleet.not_found");
            // The stored image is normalized again under the 2 MiB limit; a null result marks the
            // service data as invalid instead of passing it on.
            var data = RoomAvatarProjection.Normalize(image.GetProperty("imageData").GetString(), MaximumSharedImageBytes)
                ?? throw OfficialFleetReadModel.Invalid();
            return new { schemaVersion = 1, sourceRef = fleet.SourceRef, imageMediaId = image.GetProperty("mediaId").GetString(), imageData = data };
        }, token);

    public Task<object> ReportOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) =>
        {
            var report = await FleetCallAsync(session, HttpMethod.Post, "ship-image/report", new
            {
                sid = fleet.Sid, mediaId = FleetText(payload, "imageMediaId"), reason = FleetText(payload, "reason"),
            }, token).ConfigureAwait(false);
            return ReportView(fleet, report);
        }, token);

    public Task<object> ReadOfficialFleetShipImageReportStatusAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetHangarAsync(context, payload, async (session, fleet) => ReportView(fleet, await FleetCallAsync(session, HttpMethod.Get,
            $"ship-image/report?sid={Uri.EscapeDataString(fleet.Sid)}&reportId={Uri.EscapeDataString(FleetText(payload, "reportId"))}", null, token)
            .ConfigureAwait(false)), token);

    /// <summary>
    /// A reply that is not an object means the report is unknown; otherwise only its id and state
    /// are passed on.
    /// </summary>
    private static object ReportView(FleetMembership fleet, JsonElement report) => report.ValueKind != JsonValueKind.Object
        ? throw new AccountBridgeHostException("official_fleet.not_found")
        : new { schemaVersion = 1, sourceRef = fleet.SourceRef, reportId = report.GetProperty("reportId").GetString(),
            state = report.GetProperty("state").GetString() };

    /// <summary>
    /// Runs a shared-hangar request for the account's current organization, which the payload's
    /// sourceRef must name.
    /// </summary>
    private async Task<object> FleetHangarAsync(BridgeAccountContext context, JsonElement payload,
        Func<FenlariaOAuthSession, FleetMembership, Task<object>> run, CancellationToken token)
    {
        // The session and current-fleet checks sit outside the try, so their errors, such as
        // context_changed, reach the caller unchanged.
        var session = RequireSession(context);
        var fleet = await RequireCurrentFleetAsync(session, payload, token).ConfigureAwait(false);
        try
        {
            return await run(session, fleet).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not AccountBridgeHostException && !token.IsCancellationRequested)
        {
            // Bridge errors from the callback pass through as they are; any other failure becomes
            // an official-fleet read failure, unless the token was cancelled, in which case the
            // original exception propagates.
            throw OfficialFleetReadFailures.FromException(error, token);
        }
    }
}
