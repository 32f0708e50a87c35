using System.Diagnostics;

namespace GarreRa.HostRuntime.Browser;

/// <summary>
/// Opens a web page outside the host: the sign-in page of the platform, or a profile page the
/// player edits. With a command (GARRERA_BROWSER) that program is started with the address as its
/// only argument; without one the system's default handler for the address opens it.
/// </summary>
internal static class ExternalBrowser
{
    internal static Action<Uri> Opener(string? command) => uri => Open(uri, command);

    internal static void Open(Uri uri, string? command)
    {
        if (uri.Scheme is not ("https" or "http")) throw new ArgumentException("Only web pages are opened.", nameof(uri));
        var start = command is { Length: > 0 }
            ? new ProcessStartInfo(command) { ArgumentList = { uri.AbsoluteUri }, UseShellExecute = false }
            : new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
        using var process = Process.Start(start);
    }
}
