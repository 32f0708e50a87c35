/*
 * Carries out one in-place update of an installed front end on Windows, with state that ties the
 * calls into a fixed order. ValidateOriginal keeps the original registration, which InstallAsync
 * needs to map the client path into the new install. InstallAsync then sets the candidate path,
 * which ProbeAsync requires and StopCandidateAsync uses. CaptureRegistration saves the uninstall
 * key's values to a JSON file, and RestoreRegistration rebuilds the key from that file. Before
 * installing, WaitForOwnersAsync asks the running front end to close and waits for it to exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// The install steps on Windows for the front end at <paramref name="client"/>, whose folder is the
/// registered install folder. The registration is captured as the values of the installer's
/// uninstall key and restored by writing them back into a fresh key. The verified installer runs
/// with Inno Setup's silent switches; the candidate front end is where the registration then
/// points, at the same place inside the install folder as the original.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsInstalledUpdateOperations(VerifiedInstallerDownload installer, IFlutterUpdateActivation activation,
    string client) : IInstalledUpdateOperations
{
    /// <summary>
    /// One timer covers the whole of WaitForOwnersAsync, so the two minutes are shared by all
    /// matching processes rather than given to each.
    /// </summary>
    private static readonly TimeSpan OwnersTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Set only by ValidateOriginal; InstallAsync dereferences it with !, so calling InstallAsync
    /// first throws.
    /// </summary>
    private InstalledUpdateRegistration? _original;
    /// <summary>
    /// Stays null until an install succeeds: ProbeAsync then throws InvalidOperationException, and
    /// StopCandidateAsync does nothing.
    /// </summary>
    private string? _candidate;

    public void ValidateOriginal()
    {
        var registration = InstalledUpdateRegistration.Read();
        // A missing host process path throws before Require runs; Require gets the client, the
        // host's own path and the client's folder.
        registration.Require(client, Environment.ProcessPath ?? throw new InvalidDataException(),
            Path.GetDirectoryName(Path.GetFullPath(client))!);
        _original = registration;
    }

    public void CaptureRegistration(string path)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = root.OpenSubKey(InstalledUpdateRegistration.UninstallKey) ?? throw new InvalidDataException();
        // Only string, expandable string, DWORD and QWORD values are accepted, and any other kind
        // throws before a file is written. Names are kept unexpanded so that %VAR% text is written
        // back as it was. Invariant culture keeps the number text readable by the parse in
        // RestoreRegistration, for example a DWORD of -1 stored as "-1".
        var values = key.GetValueNames().Select(name => new RegistrationValue(name, key.GetValueKind(name),
            key.GetValueKind(name) is RegistryValueKind.String or RegistryValueKind.ExpandString or RegistryValueKind.DWord or RegistryValueKind.QWord
                ? Convert.ToString(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), CultureInfo.InvariantCulture)!
                : throw new InvalidDataException())).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The values are written to a .tmp file and moved over the target, so the file at path is
        // only replaced by a complete write.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(values));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void RestoreRegistration(string path)
    {
        var values = JsonSerializer.Deserialize<RegistrationValue[]>(File.ReadAllText(path)) ?? throw new InvalidDataException();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        // Removes the key with all its subkeys, and does not throw if the key is missing. Only
        // values were captured, so subkeys and any values the installer added are gone after
        // restore.
        root.DeleteSubKeyTree(InstalledUpdateRegistration.UninstallKey, false);
        using var key = root.CreateSubKey(InstalledUpdateRegistration.UninstallKey);
        // DWORD and QWORD text is parsed back to int and long. Strings go back as text with their
        // saved kind, so expandable strings stay unexpanded.
        foreach (var value in values)
            key.SetValue(value.Name, value.Kind switch
            {
                RegistryValueKind.DWord => int.Parse(value.Value, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => long.Parse(value.Value, CultureInfo.InvariantCulture),
                _ => value.Value,
            }, value.Kind);
    }

    public async Task WaitForOwnersAsync(CancellationToken cancellation)
    {
        // Quiescing only asks windows to close; a process that ignores it is waited for below
        // until the shared timeout cancels the wait.
        await activation.QuiesceAsync(cancellation).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(OwnersTimeout);
        // Exceeding the timeout surfaces as OperationCanceledException, not TimeoutException.
        foreach (var owner in WindowsFlutterUpdateActivation.Running(client))
            using (owner) await owner.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
    }

    public async Task InstallAsync(CancellationToken cancellation)
    {
        var start = new ProcessStartInfo(installer.Path) { UseShellExecute = false };
        foreach (var option in (string[])["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/SP-"]) start.ArgumentList.Add(option);
        using var setup = Process.Start(start) ?? throw new IOException("The installer did not start.");
        // Cancellation only stops the wait; it does not stop the installer.
        await setup.WaitForExitAsync(cancellation).ConfigureAwait(false);
        // On a nonzero exit the candidate is not set, so a later probe throws.
        if (setup.ExitCode != 0) throw new IOException($"The installer exited with {setup.ExitCode}.");
        // The registration is read again after the install. Example: original location C:\A and
        // client C:\A\bin\app.exe give bin\app.exe, so a new location D:\B gives D:\B\bin\app.exe.
        _candidate = Path.Combine(InstalledUpdateRegistration.Read().InstallLocation,
            Path.GetRelativePath(_original!.InstallLocation, Path.GetFullPath(client)));
    }

    public async Task<bool> ProbeAsync(string version, string nonce, CancellationToken cancellation)
    {
        // A timeout or an exit of the candidate throws from here; only a received receipt reaches
        // the comparison.
        var ready = await activation.StartAndProbeAsync(_candidate ?? throw new InvalidOperationException(), nonce, cancellation)
            .ConfigureAwait(false);
        // Both fields must match exactly, so a receipt from another launch or another version
        // returns false.
        return ready.Receipt.Nonce == nonce && ready.Receipt.Version == version;
    }

    public async Task StopCandidateAsync(CancellationToken cancellation)
    {
        if (_candidate is null) return;
        foreach (var candidate in WindowsFlutterUpdateActivation.Running(_candidate))
            using (candidate)
            {
                // Kills the whole process tree of each candidate and waits until it has exited.
                candidate.Kill(entireProcessTree: true);
                await candidate.WaitForExitAsync(cancellation).ConfigureAwait(false);
            }
    }

    /// <summary>
    /// Starts the original client path again, not the candidate.
    /// </summary>
    public Task RestartRestoredAsync(CancellationToken cancellation) => activation.StartRestoredAsync(client, cancellation);

    /// <summary>
    /// The value is held as text for every one of the four accepted kinds.
    /// </summary>
    private sealed record RegistrationValue(string Name, RegistryValueKind Kind, string Value);
}
