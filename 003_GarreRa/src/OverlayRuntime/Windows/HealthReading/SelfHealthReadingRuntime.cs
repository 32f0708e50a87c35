using GarreRa.Desktop;
using GarreRa.HostRuntime.HealthReading;
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Support;
using System.Security.Cryptography;

namespace GarreRa.OverlayRuntime.Windows.HealthReading;

public sealed class SelfHealthReadingRuntime : IDisposable
{
    /// <summary>
    /// Convert.ToHexString yields uppercase, so the comparison with this lowercase digest ignores
    /// case.
    /// </summary>
    internal const string ModelSha256 = "490973bb8b9c90c94781d82aa6fbd24ff7b90e8760a825f0afa625afedeed66c";

    private readonly SelfHealthReadingService _service;
    private readonly SelfHealthLifeContext _life;

    internal SelfHealthReadingHub Hub { get; } = new();

    /// Where the shipped model lives.
    internal static string ModelPath => Path.Combine(
        AppContext.BaseDirectory, "Assets", "HudHealth", "hud-health-v1.bin");

    /// Whether the shipped model file is present. Checked on every read,
    /// never cached.
    public static bool ModelAvailable => File.Exists(ModelPath);

    /// <summary>
    /// Returns null if the file is missing or its hash differs. The model is parsed from the same
    /// bytes that were hashed, so the file cannot change between check and load.
    /// </summary>
    internal static HudHealthModel? LoadPinnedModel(string path, string sha256)
    {
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        using var stream = new MemoryStream(bytes, writable: false);
        return HudHealthModel.Load(stream);
    }

    public SelfHealthReadingRuntime(Func<bool> enabled, object? overlay = null,
        Func<bool>? background = null, LocalGameEventJournal? journal = null,
        string? diagnosticsRoot = null,
        Func<bool>? menuOpen = null,
        int? clientProcessId = null,
        Func<bool>? gameLogLive = null)
    {
        _life = new SelfHealthLifeContext(journal);
        var backgroundSwitch = background ?? (() => false);
        // Our own process always counts. The client process is added only when its id is positive.
        var ours = new HashSet<uint> { (uint)Environment.ProcessId };
        if (clientProcessId is > 0) ours.Add((uint)clientProcessId.Value);
        // Reading is allowed by the background switch, or while the game menu
        // is open and one of our processes owns the foreground window.
        var inBackground = menuOpen is null ? backgroundSwitch
            : () => backgroundSwitch() || (menuOpen() && HudGameWindow.ForegroundBelongsTo(ours));
        // Readings reach the visor only for this overlay type. Any other object or null leaves Hub
        // without this handler.
        if (overlay is NativeInformationOverlayRuntime visor)
        {
            Hub.Changed += reading =>
            {
                var (kind, intensity) = reading.ToVisor();
                visor.ReportLocalVitals(kind, intensity);
            };
        }

        _service = new SelfHealthReadingService(
            enabled,
            SharedGameProcesses.IsRunning,
            () => HudGameWindow.CanRead(HudWindowCaptureFactory.Allowed(inBackground)),
            () => LoadPinnedModel(ModelPath, ModelSha256),
            // One frame grab per tick.
            new HudWindowCaptureFactory(inBackground),
            Hub.Publish,
            null,
            null,
            8)
        {
            Life = () => _life.Current,
            // Diagnostics are written only when a root is given.
            Diagnostics = diagnosticsRoot is null ? null
                : new SelfHealthDiagnostics(SelfHealthDiagnosticsFile.For(diagnosticsRoot)),
            ReadableSizes = new SelfHealthReadableSizes(diagnosticsRoot),
            // Whether the game log is still being appended to.
            LogLive = gameLogLive,
        };
        _service.Start();
    }

    public void Dispose()
    {
        _service.Dispose();
        // The service goes first because its Life callback reads _life.Current.
        _life.Dispose();
    }
}
