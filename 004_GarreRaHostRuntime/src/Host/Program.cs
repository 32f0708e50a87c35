using System.IO.Pipes;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// Starts the host: reads the settings, builds the dispatchers, then serves one front-end
/// connection on the bridge pipe until it disconnects or Ctrl+C.
/// </summary>
public static class Program
{
    public static async Task<int> Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var settings = HostSettings.FromEnvironment();
        Console.Error.WriteLine($"GarreRa host: data root {settings.DataRoot}, pipe {settings.PipeName}");
        try { await RunAsync(settings, stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        return 0;
    }

    /// <summary>
    /// Serves one connection; the Windows desktop start passes its <paramref name="desktop"/> parts,
    /// this start none.
    /// </summary>
    public static Task RunAsync(HostSettings settings, CancellationToken cancellationToken, DesktopParts? desktop = null) =>
        RunAsync(settings, cancellationToken, desktop, null);

    /// <summary>
    /// As above; <paramref name="composed"/> sees the composition once it is built.
    /// </summary>
    internal static async Task RunAsync(HostSettings settings, CancellationToken cancellationToken, DesktopParts? desktop,
        Action<HostComposition>? composed)
    {
        Directory.CreateDirectory(settings.DataRoot);
        HostDataRoot.CurrentRoot = Path.GetFullPath(settings.DataRoot);
        await using var composition = HostComposition.Create(settings, desktop);
        composed?.Invoke(composition);
        await using var pipe = new NamedPipeServerStream(settings.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        var host = new BridgeHost(composition.Routes, composition.Generation, composition.Capabilities);
        await host.ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
    }
}
