/*
 * Tests the signed installer-update path: a manifest is built, its payload signed with an RSA key,
 * read back from JSON and verified against a table of trusted public keys. The install sequence
 * and its rollback are also tested. Manifest returns a mutable JsonObject so a test can alter a
 * field after signing. Read then round-trips that object through text into
 * FlutterInstallerManifestV2.Read. One test drives a full host against a web API stub. The others
 * call the update types directly, some with a recording fake of IInstalledUpdateOperations.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Updates;

namespace GarreRa.HostRuntime.Tests;

public sealed class UpdatesTests
{
    /// <summary>
    /// The manifests name the runtime identifier of the test process, the same value each Verify
    /// call is given, so a platform mismatch never causes a refusal in these tests.
    /// </summary>
    private static readonly string Platform = System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// A manifest of a newer version, signed with <paramref name="key"/> under <paramref name="keyId"/>.
    /// </summary>
    private static JsonObject Manifest(RSA key, string keyId = "test-key", string notes = "Fixes.")
    {
        // The trailing signature argument is empty here, so BuildPayload is computed over the
        // unsigned fields; the signature is set afterwards with a `with` copy.
        var fields = new FlutterInstallerManifestV2("flutter", Platform, "inno-setup", "9.1.0",
            [new FlutterUpdateMirror("jp", "https://mirror.example/garrera-9.1.0.exe")], 1024, new string('a', 64), notes, keyId, "");
        // RSA with PKCS#1 v1.5 padding over a SHA-256 hash of the UTF-8 payload, stored as base64.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(fields.BuildPayload()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Serializing with the manifest's own JSON options gives the wire field names, which the
        // tests index into, such as "notes" and "downloadUrls".
        return JsonSerializer.SerializeToNode(fields with { Signature = signature }, FlutterInstallerManifestV2.Json)!.AsObject();
    }

    private static FlutterInstallerManifestV2 Read(JsonNode manifest)
    {
        // FlutterInstallerManifestV2.Read takes a JsonElement, so the node is written to text and
        // parsed again; the document is disposed once Read returns.
        using var document = JsonDocument.Parse(manifest.ToJsonString());
        return FlutterInstallerManifestV2.Read(document.RootElement);
    }

    [Fact]
    public async Task TheUpdateCheckRefusesAManifestSignedByAnUnknownKeyAndLeavesNothingToInstall()
    {
        // The stub serves a manifest signed by a key created here; the expected error below is
        // manifest-invalid, the code Verify gives for an unknown key id, not
        // manifest-signature-invalid.
        await using var stub = await WebApiStub.StartAsync();
        using var key = RSA.Create(2048);
        using (var http = new HttpClient())
            (await http.PostAsync(new Uri(stub.Address, "updates/manifest"), new StringContent(Manifest(key).ToJsonString()))).EnsureSuccessStatusCode();
        await using var host = await HostConnection.StartAsync(configure: settings => stub.Settings(settings) with
        {
            UpdateManifest = new Uri(stub.Address, "updates/manifest"),
        });

        var check = await host.RequestAsync("applicationUpdates.check");

        Assert.Equal("refused", check["payload"]!["state"]!.GetValue<string>());
        Assert.Equal("manifest-invalid", check["payload"]!["error"]!.GetValue<string>());
        // The refusal still comes after a progress event in the "checking" state.
        Assert.Contains(host.Events, e => e["name"]!.GetValue<string>() == "applicationUpdates.progress"
            && e["payload"]!["state"]!.GetValue<string>() == "checking");
        // A refused check leaves no download ready, so install is rejected as not_ready.
        Assert.Equal("applicationUpdates.not_ready", AccountTests.Code(await host.RequestAsync("applicationUpdates.install")));
    }

    [Fact]
    public void AReadyInstallerIsInstalledOnlyOnWindowsWithTheFrontEndKnown()
    {
        // GetTempFileName creates an empty file; the using on ready ends with the try block, ahead
        // of File.Delete in the finally.
        var path = Path.GetTempFileName();
        try
        {
            using var ready = new VerifiedInstallerDownload(path, new FlutterInstallerUpdateSource.Manifest("flutter", Platform, "inno-setup",
                "9.1.0", "https://mirror.example/garrera-9.1.0.exe", new string('a', 64), "", "test-key", ""), File.OpenRead(path));

            // Refusal is tested case by case: no ready download gives not_ready even with a front
            // end, a missing front end gives unavailable, and with both present the result is null
            // only on Windows.
            Assert.Equal("applicationUpdates.not_ready", FlutterUpdateInstall.Refusal(null, "client.exe"));
            Assert.Equal("applicationUpdates.unavailable", FlutterUpdateInstall.Refusal(ready, null));
            Assert.Equal(OperatingSystem.IsWindows() ? null : "applicationUpdates.unavailable", FlutterUpdateInstall.Refusal(ready, "client.exe"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task AFailedProbeRollsBackInOrderAndAnAnsweredOneKeepsTheCandidate()
    {
        // The two fakes differ only in what ProbeAsync answers.
        var failed = new RecordingOperations(answers: false);
        var answered = new RecordingOperations(answers: true);

        Assert.False(await FlutterUpdateInstall.RunAsync(failed, "9.1.0", "backup.json", CancellationToken.None));
        Assert.True(await FlutterUpdateInstall.RunAsync(answered, "9.1.0", "backup.json", CancellationToken.None));

        // A failed probe goes on to stop the candidate, restore the registration from the same
        // backup path given to capture, and restart; an answered probe ends the sequence at the
        // probe.
        Assert.Equal(["validate", "capture backup.json", "wait", "install", "probe 9.1.0", "stop", "restore backup.json", "restart"], failed.Calls);
        Assert.Equal(["validate", "capture backup.json", "wait", "install", "probe 9.1.0"], answered.Calls);
        // The nonce passed to the probe is 64 characters long and differs between the two runs.
        Assert.Equal(64, failed.Nonce!.Length);
        Assert.NotEqual(failed.Nonce, answered.Nonce);
    }

    /// <summary>
    /// Records each operation as a string in call order; the probe also keeps the nonce it was
    /// given and returns the fixed answer.
    /// </summary>
    private sealed class RecordingOperations(bool answers) : IInstalledUpdateOperations
    {
        internal List<string> Calls { get; } = [];
        internal string? Nonce { get; private set; }

        public void ValidateOriginal() => Calls.Add("validate");
        public void CaptureRegistration(string path) => Calls.Add($"capture {path}");
        public void RestoreRegistration(string path) => Calls.Add($"restore {path}");
        public Task WaitForOwnersAsync(CancellationToken cancellation) { Calls.Add("wait"); return Task.CompletedTask; }
        public Task InstallAsync(CancellationToken cancellation) { Calls.Add("install"); return Task.CompletedTask; }
        public Task<bool> ProbeAsync(string version, string nonce, CancellationToken cancellation)
        {
            Calls.Add($"probe {version}");
            Nonce = nonce;
            return Task.FromResult(answers);
        }
        public Task StopCandidateAsync(CancellationToken cancellation) { Calls.Add("stop"); return Task.CompletedTask; }
        public Task RestartRestoredAsync(CancellationToken cancellation) { Calls.Add("restart"); return Task.CompletedTask; }
    }

    [Fact]
    public void OnlyAManifestAsSignedByATrustedKeyPasses()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        // Trusted keys map a key id to the public key as XML; ToXmlString(false) exports only the
        // public parameters.
        var keys = new Dictionary<string, string> { ["test-key"] = key.ToXmlString(false) };
        var changed = Manifest(key);
        // Changed after signing, so the stored signature no longer matches the payload.
        changed["notes"] = "Fixes and more.";

        // A valid manifest yields its version; a changed field or another key's signature gives
        // manifest-signature-invalid, while a key id missing from the table gives
        // manifest-invalid.
        Assert.Equal(new Version(9, 1, 0), Read(Manifest(key)).Verify(Platform, keys));
        Assert.Equal("manifest-signature-invalid", Assert.Throws<InvalidDataException>(() => Read(changed).Verify(Platform, keys)).Message);
        Assert.Equal("manifest-signature-invalid", Assert.Throws<InvalidDataException>(() => Read(Manifest(other)).Verify(Platform, keys)).Message);
        Assert.Equal("manifest-invalid", Assert.Throws<InvalidDataException>(() => Read(Manifest(key, "unknown")).Verify(Platform, keys)).Message);
    }

    [Fact]
    public void AManifestWithAnExtraFieldOrALoopbackMirrorIsRefused()
    {
        using var key = RSA.Create(2048);
        var keys = new Dictionary<string, string> { ["test-key"] = key.ToXmlString(false) };
        var extra = Manifest(key);
        extra["channel"] = "beta";
        var loopback = Manifest(key);
        loopback["downloadUrls"]![0]!["url"] = "https://127.0.0.1/garrera.exe";

        // An unexpected property fails in Read already, while the loopback mirror passes Read and
        // is refused only by Verify.
        Assert.Throws<InvalidDataException>(() => Read(extra));
        Assert.Equal("mirror-list-invalid", Assert.Throws<InvalidDataException>(() => Read(loopback).Verify(Platform, keys)).Message);
    }
}
