using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// Starts and stops the Flutter front end for an install on Windows. Quiesce asks the running
/// front end to close its window. A candidate is started with its launch nonce in
/// <c>GARRERA_UPDATE_NONCE</c> and the path for its startup receipt in <c>GARRERA_UPDATE_RECEIPT</c>;
/// the probe waits for that receipt (a <see cref="FlutterUpdateStartupReceipt"/> as JSON) until the
/// candidate exits or two minutes pass. Nothing else in the code says how the receipt travels, so
/// this file is the plainest channel.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsFlutterUpdateActivation(string client, string directory) : IFlutterUpdateActivation
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMinutes(2);

    public Task QuiesceAsync(CancellationToken cancellation)
    {
        foreach (var process in Running(client))
            using (process) process.CloseMainWindow();
        return Task.CompletedTask;
    }

    public async Task<FlutterUpdateReady> StartAndProbeAsync(string executable, string nonce, CancellationToken cancellation)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"receipt-{nonce}.json");
        var start = Start(executable);
        start.Environment["GARRERA_UPDATE_NONCE"] = nonce;
        start.Environment["GARRERA_UPDATE_RECEIPT"] = path;
        using var process = Process.Start(start) ?? throw new IOException("The candidate did not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(ProbeTimeout);
        try
        {
            while (true)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                        if (await JsonSerializer.DeserializeAsync<FlutterUpdateStartupReceipt>(stream, JsonSerializerOptions.Web,
                                timeout.Token).ConfigureAwait(false) is { } receipt)
                            return new FlutterUpdateReady(receipt);
                    }
                    // The candidate may still be writing it.
                    catch (Exception failure) when (failure is IOException or JsonException) { }
                }
                if (process.HasExited) throw new InvalidDataException("candidate-exited");
                await Task.Delay(TimeSpan.FromMilliseconds(500), timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new TimeoutException("The candidate sent no startup receipt.");
        }
        finally { File.Delete(path); }
    }

    public Task StartRestoredAsync(string executable, CancellationToken cancellation)
    {
        Process.Start(Start(executable))?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The running processes of <paramref name="executable"/>, matched by their full path.
    /// </summary>
    internal static IEnumerable<Process> Running(string executable)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            string? path;
            try { path = process.MainModule?.FileName; }
            catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or InvalidOperationException) { path = null; }
            if (string.Equals(path, Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) yield return process;
            else process.Dispose();
        }
    }

    private static ProcessStartInfo Start(string executable)
        => new(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) };
}
