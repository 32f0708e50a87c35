/*
 * Decides from an injected variable reader whether a sandbox root for hangar client data is in
 * use, and records why it was refused. Resolve returns null with no refusal when the switch is
 * off. It returns null with a refusal message when the root is unset, relative, contains %,
 * invalid, or lacks the client-data folder or the client.dpapi file. ReportRefusal timestamps that
 * message and writes it to standard error and to a diagnostics file, ignoring failures in either.
 */
using System;
using System.IO;

namespace GarreRa.HostRuntime.Hangar;

public sealed record HangarSandboxLocation
{
    public const string SwitchVariable = "GARRERA_HANGAR_SANDBOX";
    public const string RootVariable = "GARRERA_HANGAR_SANDBOX_ROOT";

    internal const string DiagnosticsFileName = "hangar-sandbox-diagnostics.log";

    private HangarSandboxLocation(string root) { Root = root; }

    public string Root { get; }
    public string DataRoot => Path.Combine(Root, "client-data");
    public string Manifest => Path.Combine(Root, "client.dpapi");

    public static HangarSandboxLocation? Resolve(
        Func<string, string?> read, out string? refusal)
    {
        refusal = null;
        // Only the exact value "1" turns the sandbox on; any other value, including null, returns
        // with refusal still null, so callers can tell "off" apart from "refused".
        if (read(SwitchVariable) != "1") return null;

        var configured = read(RootVariable)?.Trim();
        if (string.IsNullOrEmpty(configured))
        {
            refusal = RootVariable + " is not set";
            return null;
        }
        if (!Path.IsPathFullyQualified(configured))
        {
            refusal = RootVariable + " is not an absolute path";
            return null;
        }
        if (configured.Contains('%'))
        {
            refusal = RootVariable + " must not contain %";
            return null;
        }

        HangarSandboxLocation location;
        try
        {
            // The root is normalized and its trailing separator dropped, so "C:\sb\" becomes
            // "C:\sb" and DataRoot becomes "C:\sb\client-data".
            location = new HangarSandboxLocation(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured)));
        }
        catch (Exception error) when (error is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            refusal = RootVariable + " is not a valid path";
            return null;
        }

        if (!Directory.Exists(location.DataRoot))
        {
            refusal = "client-data is missing under " + RootVariable;
            return null;
        }
        if (!File.Exists(location.Manifest))
        {
            refusal = "client.dpapi is missing under " + RootVariable;
            return null;
        }
        return location;
    }

    /// <summary>Standard error and a file: the packaged client hides
    /// standard error, so a refusal recorded only there is unrecorded.
    /// </summary>
    public static void ReportRefusal(string bootstrapDirectory, string refusal)
    {
        var line = DateTimeOffset.UtcNow.ToString("O") + " hangar sandbox off: " + refusal;
        try { Console.Error.WriteLine(line); }
        catch (Exception) { }
        try
        {
            // Creating the folder first keeps the append from failing when the folder is missing;
            // it does nothing when the folder already exists.
            Directory.CreateDirectory(bootstrapDirectory);
            File.AppendAllText(
                Path.Combine(bootstrapDirectory, DiagnosticsFileName),
                line + Environment.NewLine);
        }
        catch (Exception) { }
    }
}
