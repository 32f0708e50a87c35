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

    public static Task RunAsync(HostSettings settings, CancellationToken cancellationToken) =>
        RunAsync(settings, cancellationToken, null, null);

    /// <summary>
    /// A start that embeds the host (the Windows desktop) passes its achievement card sink and
    /// sees the composition once it is built.
    /// </summary>
    internal static async Task RunAsync(HostSettings settings, CancellationToken cancellationToken,
        Achievements.IAchievementCelebrationSink? celebrations, Action<HostComposition>? composed)
    {
        Directory.CreateDirectory(settings.DataRoot);
        HostDataRoot.CurrentRoot = Path.GetFullPath(settings.DataRoot);
        await using var composition = HostComposition.Create(settings, celebrations);
        composed?.Invoke(composition);
        await using var pipe = new NamedPipeServerStream(settings.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        var host = new BridgeHost(composition.Routes, composition.Generation, composition.Capabilities);
        await host.ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
    }
}
