using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class MarketplaceTests
{
    private static JsonNode Payload(JsonNode reply) => reply["payload"]!;

    [Fact]
    public async Task TheCatalogueIsReadOverHttpsWithinItsCacheAndBudget()
    {
        await using var stub = await WebApiStub.StartAsync(https: true);
        using var editor = stub.Browser();
        var cheap = Guid.NewGuid();
        var rich = Guid.NewGuid();
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = cheap, title = "Box delivery", missionType = "Delivery",
            rewardUec = 1200, systems = new[] { "Stanton" } });
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = rich, title = "<b>Bounty</b> &amp; escort", missionType = "Bounty",
            rewardUec = 48000, systems = new[] { "Pyro" }, description = "Hunt<br>them", rewardBlueprints = new[] { new { id = 7, name = "Arclight" } } });
        await stub.PostAsync(editor, "catalog/blueprints", new { id = 7, blueprintName = "Arclight", categoryName = "Weapons", grade = "A" });
        await using var host = await HostConnection.StartAsync(null, settings => stub.Settings(settings) with { ApiBase = stub.SecureAddress! });

        var page = await host.RequestAsync("missions.page", new { schemaVersion = 1 });
        var unknownField = await host.RequestAsync("missions.detail", new { schemaVersion = 1, guid = rich, extra = 1 });
        var tooSoon = await host.RequestAsync("blueprints.page", new { schemaVersion = 1 });
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = Guid.NewGuid(), title = "Later", rewardUec = 1 });
        var cached = await host.RequestAsync("missions.page", new { schemaVersion = 1, pageNo = 1 });
        await Task.Delay(1100);
        var detail = await host.RequestAsync("missions.detail", new { schemaVersion = 1, guid = rich });

        Assert.Equal("ok", Status(page));
        var rows = Payload(page)["data"]!["list"]!.AsArray();
        Assert.Equal([rich.ToString(), cheap.ToString()], rows.Select(r => Text(r!["missionGuid"])));
        Assert.Equal("Bounty & escort", Text(rows[0]!["title"]));
        Assert.Equal("catalog.invalid_request", Code(unknownField));
        Assert.Equal("catalog.rate_limited", Code(tooSoon));
        Assert.True(JsonNode.DeepEquals(Payload(page), Payload(cached)));
        Assert.Equal("ok", Status(detail));
        Assert.Equal("Huntthem", Text(Payload(detail)["data"]!["description"]));
        Assert.Equal("Arclight", Text(Payload(detail)["data"]!["rewardBlueprints"]![0]!["name"]));
    }

    [Fact]
    public async Task TheMarketIsReadAnonymouslyAndItsOffersProjected()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/categories", new { id = 3, parentId = 0, name = "矿物", nameEn = "Minerals" });
        await stub.PostAsync(editor, "market/items", new { id = 11, categoryId = 3, uuid = Guid.NewGuid(), itemName = "石英", itemNameEn = "Quartz", thumbnailUrl = "https://img.example/q.png" });
        await stub.PostAsync(editor, "market/items", new { id = 12, categoryId = 3, uuid = Guid.NewGuid(), itemName = "金", itemNameEn = "Gold", thumbnailUrl = "https://img.example/g.png" });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 1, unitPrice = 900, remainingQuantity = 5, nickname = "Nova", creatorStatus = 2,
            itemDetails = new[] { new { itemId = 11, quantity = 5, unitPrice = 900 } } });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 1, unitPrice = 750, remainingQuantity = 2, nickname = "Orion",
            itemDetails = new[] { new { itemId = 11, quantity = 2, unitPrice = 750 } } });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 0, unitPrice = 40, remainingQuantity = 9, nickname = "Vega",
            itemDetails = new[] { new { itemId = 12, quantity = 9, unitPrice = 40 } } });
        await using var host = await HostConnection.StartAsync(null, stub.Settings);

        var items = await host.RequestAsync("marketplace.marketItems", new { schemaVersion = 1, options = new { minOrderCount = "1" } });
        var offers = await host.RequestAsync("marketplace.offers", new { schemaVersion = 1, id = 11, side = 1 });
        var barterOffers = await host.RequestAsync("marketplace.offers", new { schemaVersion = 1, id = 11, side = 1, options = new { displayType = "3" } });
        var unknown = await host.RequestAsync("marketplace.item", new { schemaVersion = 1, id = 99 });

        Assert.Equal("ok", Status(items));
        var data = Payload(items)["data"]!;
        Assert.Equal(2, data["total"]!.GetValue<long>());
        Assert.Equal(2, data["allListingsTotal"]!.GetValue<long>());
        Assert.Equal(["Quartz", "Gold"], data["items"]!.AsArray().Select(i => Text(i!["itemNameEn"])));
        Assert.Equal("ok", Status(offers));
        var quotes = Payload(offers)["data"]!["items"]!.AsArray();
        Assert.Equal(["750", "900"], quotes.Select(q => Text(q!["unitPrice"])));
        Assert.Equal(["O*****n", "N*****a"], quotes.Select(q => Text(q!["seller"])));
        Assert.Equal(["unknown", "game"], quotes.Select(q => Text(q!["presence"])));
        Assert.Equal("marketplace.invalid_request", Code(barterOffers));
        Assert.Equal("marketplace.unavailable", Code(unknown));
    }
}

/// <summary>
/// The certificate the HTTPS stand-in serves: made here for 127.0.0.1 and localhost, kept in the
/// temporary folder and trusted by this user's .NET root store, so the host (and any .NET client of
/// this user) accepts the stand-in's HTTPS origin. A run reuses it while it is valid and trusted.
/// </summary>
internal static class StandInCertificate
{
    private static readonly Lazy<string> Made = new(Make);

    internal static string Path => Made.Value;

    private static string Make()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garrera-stand-in-tls.pfx");
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (File.Exists(path))
        {
            using var existing = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            if (existing.NotAfter > DateTime.Now.AddDays(1) && store.Certificates.Contains(existing)) return path;
        }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=GarreRa web API stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var written = path + "." + Environment.ProcessId;
        File.WriteAllBytes(written, certificate.Export(X509ContentType.Pfx));
        File.Move(written, path, true);
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        store.Add(trusted);
        return path;
    }
}
