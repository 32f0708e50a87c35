namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// An application version as a manifest names it: three or four dot-separated whole numbers,
/// compared numerically (1.10.0 is newer than 1.9.0).
/// </summary>
internal static class ApplicationUpdateVersion
{
    internal static Version Parse(string? value)
        => value is { Length: > 0 and <= 64 } && value.All(static c => char.IsAsciiDigit(c) || c == '.')
           && System.Version.TryParse(value, out var version) && version.Build >= 0
            ? version
            : throw new InvalidDataException("manifest-invalid");
}

/// <summary>
/// The outcome of one update check: <c>upToDate</c>, <c>ready</c> (a newer installer was
/// verified, downloaded and locked), <c>refused</c> (the manifest or its signature failed the
/// checks; <see cref="Error"/> says which) or <c>failed</c> (the manifest or installer could not
/// be fetched).
/// </summary>
public sealed record ApplicationUpdateCheck(string State, string CurrentVersion, string? Version = null, string? Notes = null, string? Error = null);

/// <summary>
/// What a candidate front end reported when it was started with a launch nonce.
/// </summary>
internal sealed record FlutterUpdateReady(FlutterUpdateStartupReceipt Receipt);
