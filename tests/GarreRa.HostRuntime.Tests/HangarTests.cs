using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class HangarTests
{
    /// <summary>
    /// One pledge with one ship and an English-style date; the date text is expected back unchanged
    /// as acquiredText.
    /// </summary>
    private static readonly object[] FirstPage =
        [new { pledgeKey = "P-1", acquired = "Sep. 1, 2014", ships = new[] { new { title = "Gladius", liner = "Aegis Dynamics" } } }];

    /// <summary>
    /// A second pledge with two ships and a date in another script, so the two pages hold three
    /// ships in all.
    /// </summary>
    private static readonly object[] SecondPage =
    [
        new { pledgeKey = "P-2", acquired = "2020年5月1日", ships = new[]
        {
            new { title = "Cutlass Black", liner = "Drake Interplanetary" },
            new { title = "Aurora MR", liner = "Roberts Space Industries" },
        } },
    ];

    /// <summary>
    /// Sends one observed page; pageCount defaults to two, and expectedRevision is the inventory
    /// revision the caller believes current.
    /// </summary>
    private static Task<JsonNode> ScanAsync(HostConnection host, long generation, long expected, int page, object[] pledges, int pageCount = 2) =>
        host.RequestAsync("hangar.scan", new { schemaVersion = 1, expectedRevision = expected, page, pageCount, pledges }, generation);

    /// <summary>
    /// Signs in on <paramref name="host"/> and returns the new generation.
    /// </summary>
    internal static async Task<long> SignInAsync(HostConnection host)
    {
        // Login must report signedIn before the generation is taken from the account.changed event
        // that follows it.
        Assert.Equal("signedIn", Text((await host.RequestAsync("account.login"))["payload"]!["state"]));
        return await EventAsync(host, "account.changed");
    }

    [Fact]
    public async Task AScannedHangarSurvivesARestartAndIsRestoredFromTheAccountCopy()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var generation = await SignInAsync(host);
            // The scan runs page 1, page 2 and then page 1 again; only the second look at page 1
            // completes it and moves the revision from 0 to 1.
            Assert.Equal("nextPage", Text((await ScanAsync(host, generation, 0, 1, FirstPage))["payload"]!["next"]));
            Assert.Equal("recheckFirstPage", Text((await ScanAsync(host, generation, 0, 2, SecondPage))["payload"]!["next"]));
            var complete = await ScanAsync(host, generation, 0, 1, FirstPage);
            Assert.Equal("complete", Text(complete["payload"]!["state"]));
            Assert.Equal(1, complete["payload"]!["inventoryRevision"]!.GetValue<long>());

            // Revision 0 is no longer current after the save, so the same observation is refused
            // as a conflict.
            var stale = await ScanAsync(host, generation, 0, 1, FirstPage);
            Assert.Equal("hangar.revision_conflict", Code(stale));

            // The account copy is published about a second after the change.
            JsonNode? cloud = null;
            // Polls hangar.cloud.read every 250 ms, at most 40 times (about ten seconds), until
            // the account copy reports that it exists.
            for (var i = 0; i < 40 && cloud?["exists"]?.GetValue<bool>() != true; i++)
            {
                await Task.Delay(250);
                cloud = (await host.RequestAsync("hangar.cloud.read", generation: generation))["payload"];
            }
            Assert.True(cloud!["exists"]!.GetValue<bool>());
        }
        // A restart on the same data root restores the account, and its new generation reads all
        // three ships from local storage.
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            await restarted.RequestAsync("account.getCurrent", new { schemaVersion = 1, restoreDisplayProgress = true });
            var read = await restarted.RequestAsync("hangar.read", generation: await EventAsync(restarted, "account.changed"));
            Assert.Equal(3, read["payload"]!["total"]!.GetValue<int>());
        }
        // A null root gives a new, empty data root, so the three ships can come only from the
        // account copy, in the order the pledges were scanned.
        await using (var fresh = await HostConnection.StartAsync(null, stub.Settings(browser)))
        {
            var generation = await SignInAsync(fresh);
            var restored = await fresh.RequestAsync("hangar.cloud.restore", new { schemaVersion = 1, expectedRevision = 0 }, generation);
            Assert.Equal(3, restored["payload"]!["total"]!.GetValue<int>());
            var read = await fresh.RequestAsync("hangar.read", generation: generation);
            Assert.Equal(["Gladius", "Cutlass Black", "Aurora MR"], read["payload"]!["ships"]!.AsArray().Select(ship => Text(ship!["title"])));
            Assert.Equal("Sep. 1, 2014", Text(read["payload"]!["ships"]![0]!["acquiredText"]));
        }
    }

    [Fact]
    public async Task APledgeSeenTwiceOrAChangedFirstPageEndsTheScanUnsaved()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var generation = await SignInAsync(host);

        await ScanAsync(host, generation, 0, 1, FirstPage);
        // Page 2 repeats pledge P-1 from page 1, which ends the scan with duplicatePledge and
        // sends it back to the start.
        var duplicate = await ScanAsync(host, generation, 0, 2, FirstPage);
        Assert.Equal("duplicatePledge", Text(duplicate["payload"]!["issue"]));
        Assert.Equal("start", Text(duplicate["payload"]!["next"]));

        await ScanAsync(host, generation, 0, 1, FirstPage);
        await ScanAsync(host, generation, 0, 2, SecondPage);
        // The recheck of page 1 returns other pledges than the first look did, so the scan needs
        // review instead of completing.
        var changed = await ScanAsync(host, generation, 0, 1, SecondPage);
        Assert.Equal("needsReview", Text(changed["payload"]!["state"]));
        Assert.Equal("pageChanged", Text(changed["payload"]!["issue"]));

        // A page 2 sent right after that end comes out of order and is refused as
        // invalidObservation.
        var outOfOrder = await ScanAsync(host, generation, 0, 2, SecondPage);
        Assert.Equal("invalidObservation", Text(outOfOrder["payload"]!["issue"]));
        var read = await host.RequestAsync("hangar.read", generation: generation);
        // None of the three scans saved anything, so the revision is still 0.
        Assert.Equal(0, read["payload"]!["inventoryRevision"]!.GetValue<long>());
    }

    [Fact]
    public async Task TheOlderAppsHangarFileAddsItsReadableShips()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var generation = await SignInAsync(host);
        var file = Path.Combine(host.DataRoot, "legacy-hangar.jsonl");
        // One legacy row as JSON with the fields the import reads; the middle line written below
        // is not JSON at all.
        static string Ship(string id, string code, string name) => System.Text.Json.JsonSerializer.Serialize(new
        {
            instanceId = id, code, displayName = name, source = "rsi", importedAt = "2024-03-01T00:00:00Z", syncedAt = "2024-03-02T00:00:00Z",
            imageMediaId = "", cropFocusX = 0.5, cropFocusY = 0.5, cropZoom = 1.0,
        });
        await File.WriteAllLinesAsync(file, [Ship("a1", "Gladius", "Blue Leader"), "not a ship", Ship("a2", "Cutlass Black", "Cutlass Black")]);

        var read = await host.RequestAsync("hangar.legacy.read", new { schemaVersion = 1, path = file }, generation);
        Assert.Equal("read", Text(read["payload"]!["state"]));
        // Rows keep their file order, and only the unparsable middle row carries an issue.
        Assert.Equal([null, "invalidRow", null], read["payload"]!["rows"]!.AsArray().Select(row => Text(row!["issue"])));
        var sha256 = Text(read["payload"]!["sha256"]);
        // The import must name the hash the read returned; a changed hash is refused as expired,
        // and the valid import adds the two readable ships.
        var wrong = await host.RequestAsync("hangar.legacy.import", new { schemaVersion = 1, expectedRevision = 0, sha256 = "0" + sha256 }, generation);
        Assert.Equal("hangar.legacy_expired", Code(wrong));
        var imported = await host.RequestAsync("hangar.legacy.import", new { schemaVersion = 1, expectedRevision = 0, sha256 }, generation);
        Assert.Equal(2, imported["payload"]!["added"]!.GetValue<int>());

        var hangar = await host.RequestAsync("hangar.read", generation: generation);
        Assert.Equal(["Gladius", "Cutlass Black"], hangar["payload"]!["ships"]!.AsArray().Select(ship => Text(ship!["title"])));
        // The legacy display name, which differs from the model, arrives as the ship's nickname.
        Assert.Equal("Blue Leader", Text(hangar["payload"]!["ships"]![0]!["nickname"]));
    }

    /// <summary>
    /// A grey PNG of <paramref name="size"/> by <paramref name="size"/> pixels.
    /// </summary>
    private static byte[] Png(int size)
    {
        // Frames one chunk: a four-byte big-endian data length, the type and data, then a CRC-32
        // over type and data, computed bit by bit with the reflected polynomial and inverted at
        // the end, so the chunk is eight bytes longer than type plus data.
        static byte[] Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xffffffffu;
            foreach (var value in body)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320u);
            }
            var chunk = new byte[body.Length + 8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            body.CopyTo(chunk, 4);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(body.Length + 4), ~crc);
            return chunk;
        }
        // The 13-byte header holds width and height big-endian and a bit depth of 8; its other
        // bytes stay zero.
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, size);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        header[8] = 8;
        using var pixels = new MemoryStream();
        // Each row is one filter byte and size one-byte samples, all zero, so a 64-pixel image
        // compresses (64 + 1) × 64 = 4160 bytes.
        using (var zlib = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Fastest))
            zlib.Write(new byte[(size + 1) * size]);
        return [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", header), .. Chunk("IDAT", pixels.ToArray()), .. Chunk("IEND", [])];
    }

    [Fact]
    public async Task AShipImageIsPublishedAtTheRelayAndClearedAndOneOverTheLimitsIsRefused()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var generation = await SignInAsync(host);
        object[] pledges = [.. FirstPage, .. SecondPage];
        // Both pledges sit on one page with pageCount 1, so the first call looks at the page and
        // the second, as its recheck, completes the scan at revision 1.
        await ScanAsync(host, generation, 0, 1, pledges, pageCount: 1);
        await ScanAsync(host, generation, 0, 1, pledges, pageCount: 1);
        var small = Path.Combine(host.DataRoot, "ship.png");
        var large = Path.Combine(host.DataRoot, "large.png");
        await File.WriteAllBytesAsync(small, Png(64));
        await File.WriteAllBytesAsync(large, Png(4096));

        // A pick names the inventory revision and a ship id made of pledge key and ship number; it
        // returns a reference that the crop and the save then use.
        var picked = await host.RequestAsync("hangarImage.pick", new { schemaVersion = 1, inventoryRevision = 1, shipId = "P-1/1", path = small }, generation);
        var reference = Text(picked["payload"]!["reference"]);
        var cropped = await host.RequestAsync("hangarImage.crop", new { schemaVersion = 1, reference, x = 0, y = 0, size = 64 }, generation);
        var image = Text(cropped["payload"]!["imageData"]);
        // Saving the cropped image is an inventory write, so the revision moves from 1 to 2 and
        // the ship gets a 32-digit lowercase hex media id.
        var saved = await host.RequestAsync("hangarImage.save", new { schemaVersion = 1, reference }, generation);
        Assert.Equal(2, saved["payload"]!["inventoryRevision"]!.GetValue<long>());
        var mediaId = Text(saved["payload"]!["ships"]![0]!["imageMediaId"]);
        Assert.Matches("^[0-9a-f]{32}$", mediaId);

        var read = await host.RequestAsync("hangarImage.read", new { schemaVersion = 1, shipId = "P-1/1" }, generation);
        Assert.Equal(image, Text(read["payload"]!["imageData"]));
        Assert.Equal(mediaId, Text(read["payload"]!["media"]![0]!["mediaId"]));

        // A 4096-pixel image can still be picked, but cropping it at full size is refused.
        var over = await host.RequestAsync("hangarImage.pick", new { schemaVersion = 1, inventoryRevision = 2, shipId = "P-2/1", path = large }, generation);
        var refused = await host.RequestAsync("hangarImage.crop",
            new { schemaVersion = 1, reference = Text(over["payload"]!["reference"]), x = 0, y = 0, size = 4096 }, generation);
        Assert.Equal("hangar.image_invalid", Code(refused));

        // Clearing names revision 2, the one the save produced, and deletes the one stored image.
        var cleared = await host.RequestAsync("hangarImage.clear", new { schemaVersion = 1, inventoryRevision = 2, shipId = "P-1/1" }, generation);
        Assert.Equal(1, cleared["payload"]!["deleted"]!.GetValue<int>());
        var after = await host.RequestAsync("hangarImage.read", new { schemaVersion = 1, shipId = "P-1/1" }, generation);
        Assert.Null(after["payload"]!["imageData"]);
        Assert.Empty(after["payload"]!["media"]!.AsArray());
    }

    [Fact]
    public async Task AShipIsShownWithItsNamesAndItsSpecificationsFromTheCatalogue()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // Two catalogue items: Gladius with crew, mass, top speed and one weapon hardpoint, and
        // Cutlass Black with crew only.
        await stub.PostAsync(browser, "market/items", new
        {
            id = 1, itemNameEn = "Gladius", keyWord = "AEGS_Gladius", itemType = 1, dataVersion = "4.1",
            extendedAttrs = new
            {
                crew = 1, mass = 47000, flight = new { speed = new { max = 1235.5 } },
                hardpoints = new { weapons = new[] { new { equipped = "CF-337 Panther", equipped_cn = "黑豹", size = 3, grade = "A", type = "WeaponGun.Gun", editable = true } } },
            },
        });
        await stub.PostAsync(browser, "market/items", new { id = 2, itemNameEn = "Cutlass Black", keyWord = "DRAK_Cutlass_Black", itemType = 1, extendedAttrs = new { crew = 2 } });
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var generation = await SignInAsync(host);

        // The runtime id comes from the item's keyWord, and the Chinese name is not among the
        // posted fields.
        var gladius = (await host.RequestAsync("hangar.ship.read", new { schemaVersion = 1, model = "Gladius" }, generation))["payload"]!;
        Assert.Equal("AEGS_Gladius", Text(gladius["runtimeId"]));
        Assert.Equal("短剑", Text(gladius["chineseName"]));
        var specifications = gladius["specifications"]!;
        Assert.Equal("ready", Text(specifications["state"]));
        Assert.Equal("4.1", Text(specifications["dataVersion"]));
        // The top speed appears in a flight group with the unit m/s, and the equipped weapon
        // becomes the first component.
        Assert.Contains(specifications["groups"]!.AsArray(), group => Text(group!["key"]) == "flight"
            && Text(group["fields"]![0]!["value"]) == "1235.5" && Text(group["fields"]![0]!["unit"]) == "m/s");
        Assert.Equal("CF-337 Panther", Text(specifications["components"]![0]!["name"]));

        // A ship the client knows by name that the catalogue does not hold.
        var aurora = (await host.RequestAsync("hangar.ship.read", new { schemaVersion = 1, model = "Aurora MR" }, generation))["payload"]!;
        // The Chinese name is still given while the specifications report notFound.
        Assert.Equal("极光 MR", Text(aurora["chineseName"]));
        Assert.Equal("notFound", Text(aurora["specifications"]!["state"]));
    }
}
