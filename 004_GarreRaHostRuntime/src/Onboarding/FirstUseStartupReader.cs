/*
 * Decides once, at construction, whether this start of the host is a first use, a returning use or
 * unknown, and writes a marker file so later starts keep that answer. The constructor classifies
 * prior history from which known files and folders exist under the data root and reads the install
 * source through the supplied delegate. It then derives the observation from that history, the
 * completion and local progress stores, and the source, in that order. Every existence check walks
 * the whole path up to the volume root and throws on reparse points or entries of the wrong kind.
 * Read only returns the cached observation, and EnsureRecorded can be called again to retry a
 * marker write that failed.
 */
using System.Runtime.InteropServices;
using GarreRa.HostRuntime.Updates;
using Microsoft.Win32;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed class FirstUseStartupReader
{
    internal const string MarkerDirectory = "first-use-start-v1";
    internal const string ReturningMarker = "returning.v1";
    internal const string StartedMarker = "started.v1";

    private readonly FirstUseStartupObservation _initial;
    private readonly LocalFirstUseStore _local;
    private readonly FirstUseCompletionStore _completion;
    private readonly string _root;
    private readonly string _history;
    private readonly bool _started;
    private readonly string? _marker;
    private readonly FirstUseInstallSource? _installation;

    internal FirstUseStartupReader(string root, Func<FirstUseInstallSource?> installation)
    {
        _root = root;
        _local = new(root);
        _completion = new(root);
        try
        {
            // Checks run in priority order: legacy files beat the returning marker, which beats
            // device-use files or folders. The second group of names must be directories, and any
            // name found as the wrong kind throws and makes the history unknown.
            _history = HasAny(root, "desktop.config", "onboarding.complete",
                    "onboarding-introduction.read") ? "legacyUse"
                : HasAny(root, Marker(ReturningMarker)) ? "returning"
                : HasAny(root, "application-preferences.v1.json",
                    "application-behavior.json",
                    "local-event-log.json",
                    "overlay.settings",
                    "overlay.layout",
                    "overlay.presets",
                    "notification.settings.json",
                    "sync-privacy.settings.json",
                    "local-play-session.json")
                    || HasAny(root, true,
                        "game-log-local-v1",
                        "gameplay-time-local-v1",
                        "personal-profile-cache",
                        "chat-history",
                        "overlay-v2")
                    ? "deviceUse" : "none";
            _started = HasAny(root, Marker(StartedMarker));
            _installation = installation();
        }
        catch
        {
            // Any failure, including one from the install delegate, overwrites the history with
            // unknown, so ObserveStartup stops at unreadableHistory and no marker is chosen.
            _history = "unknown";
        }
        // Must come after the fields above are set, since ObserveStartup reads _history, _started
        // and _installation.
        _initial = ObserveStartup();
        // The returning marker makes later starts classify as returning before any store is read.
        // The started marker keeps a fresh install counted as first use on later starts, even when
        // the install source can no longer be read. Example: history none with an update source
        // gives returning/updateInstallation, so returning.v1 is written.
        _marker = _initial.Reason == "updateInstallation" ||
            (_initial.Reason == "previousUse" && _history == "deviceUse") ? ReturningMarker :
            _initial.Eligibility == "firstUse" && !_started ? StartedMarker : null;
        EnsureRecorded();
    }

    internal FirstUseStartupObservation Read() => _initial;

    /// <summary>
    /// Returns true when no marker is needed or the marker exists afterwards, and false on any
    /// other failure. An existing marker returns early, so repeated calls write nothing.
    /// </summary>
    internal bool EnsureRecorded()
    {
        if (_marker is null) return true;
        try
        {
            if (HasAny(_root, Marker(_marker))) return true;
            var directory = Path.Combine(Path.GetFullPath(_root), MarkerDirectory);
            // Throws when the marker folder exists as a file or as a reparse point, before
            // anything is created.
            HasAny(_root, true, MarkerDirectory);
            Directory.CreateDirectory(directory);
            // This recheck also validates the marker entry itself before it is opened.
            if (HasAny(_root, Marker(_marker))) return true;
            // CreateNew fails if another process created the marker first; the IOException filter
            // below then counts the existing marker as success.
            using var stream = new FileStream(Path.Combine(directory, _marker),
                FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write("1"u8);
            // Flushes through to disk so the marker is persisted before true is returned.
            stream.Flush(true);
            return true;
        }
        catch (IOException) when (SafeExists(_marker)) { return true; }
        catch { return false; }
    }

    private bool SafeExists(string name)
    {
        try { return HasAny(_root, Marker(name)); }
        catch { return false; }
    }

    private static string Marker(string name) =>
        Path.Combine(MarkerDirectory, name);

    private FirstUseStartupObservation ObserveStartup()
    {
        if (_history is "legacyUse" or "returning")
            return new("returning", "previousUse", false);
        if (_history == "unknown")
            return new("unknown", "unreadableHistory", false);

        LocalFirstUseSnapshot snapshot;
        try
        {
            if (_completion.Read() is not null)
                return new("returning", "completedSetup", false);
            snapshot = _local.Read();
        }
        catch { return new("unknown", "unreadableProgress", false); }
        // Saved progress resumes first use, except after an update install whose snapshot has a
        // revision but no progress. Example: revision 3, progress null and source update fall
        // through to the later checks.
        if (snapshot.Revision > 0 &&
            (snapshot.Progress is not null || _installation?.Kind != "update"))
        {
            return new("firstUse", "resume", true);
        }
        if (_started)
        {
            // The third value is true only when saved progress exists; with revision 0 the started
            // marker alone still yields freshInstallation.
            return new("firstUse", snapshot.Revision > 0 ? "resume" : "freshInstallation",
                snapshot.Revision > 0);
        }
        if (_history == "deviceUse") return new("returning", "previousUse", false);

        return _installation?.Kind switch
        {
            "fresh" => new("firstUse", "freshInstallation", false),
            "update" => new("returning", "updateInstallation", false),
            _ => new("unknown", "installationUnknown", false)
        };
    }

    private static bool HasAny(string root,
        params string[] names) => HasAny(root, false, names);

    /// <summary>
    /// Returns true on the first name that exists. For each name, every ancestor up to the volume
    /// root is inspected: missing entries are skipped, any reparse point throws, and the named
    /// entry must be a directory exactly when directories is true, otherwise it throws.
    /// </summary>
    private static bool HasAny(string root, bool directories,
        params string[] names)
    {
        var fullRoot = Path.GetFullPath(root);
        foreach (var name in names)
        {
            var path = Path.Combine(fullRoot, name);
            var owner = false;
            for (var current = path; current is not null;
                 current = Path.GetDirectoryName(current))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException();
                // Ancestors are checked only for reparse points; the kind is checked on the named
                // entry alone.
                if (current != path) continue;
                if (attributes.HasFlag(FileAttributes.Directory) != directories)
                    throw new IOException();
                owner = true;
            }
            if (owner) return true;
        }
        return false;
    }

    internal static FirstUseInstallSource? ReadInstalledSource(string client,
        string host, string root) => ReadInstalledSource(client, host, root,
            ReadInstalledObservation);

    /// <summary>
    /// Returns null for a null client, on any exception, for a source kind other than fresh or
    /// update, for a version that differs from the registered one, or when a second read does not
    /// equal the first.
    /// </summary>
    internal static FirstUseInstallSource? ReadInstalledSource(string client,
        string host, string root, Func<FirstUseInstalledObservation> read)
    {
        if (client is null) return null;
        try
        {
            var first = read();
            var registration = first.Registration;
            // Any exception Require throws ends in null through the catch below.
            registration.Require(client, host, root);
            var source = first.Source;
            if (source is not ({ Kind: "fresh" or "update" }) ||
                source.Version != registration.Version)
                return null;
            return read() == first ? source : null;
        }
        catch { return null; }
    }

    private static FirstUseInstalledObservation ReadInstalledObservation()
    {
        var registration = InstalledUpdateRegistration.Read();
        // Reads the 64-bit view of the current user's uninstall entry. If either value is absent
        // or is not a string, the source is null while the registration is still returned.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
            RegistryView.Registry64);
        using var key = root.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6E9A218B-6149-4F61-8C90-B34567DECA02}_is1");
        var kind = key?.GetValue("GarreRaFirstUseSource") as string;
        var version = key?.GetValue("GarreRaFirstUseSourceVersion") as string;
        return new(registration,
            kind is null || version is null ? null : new(kind, version));
    }
}
