/*
 * Holds the path of a downloaded installer together with the manifest it was checked against and
 * an open FileStream on the file. Disposing releases only that stream.
 */
using System;
using System.IO;

namespace GarreRa.HostRuntime.Updates;

internal sealed class VerifiedInstallerDownload : IDisposable
{
    private readonly FileStream _installerLease;
    private readonly FlutterInstallerManifestV2? _manifestV2;
    public VerifiedInstallerDownload(string path, FlutterInstallerUpdateSource.Manifest manifest, FileStream lease, FlutterInstallerManifestV2? manifestV2 = null) { _installerLease = lease; _manifestV2 = manifestV2; Path = path; Manifest = manifest; }
    internal string Path { get; }
    internal string Version => Manifest.Version;
    internal FlutterInstallerUpdateSource.Manifest Manifest { get; }
    /// <summary>
    /// Yields the version-2 manifest when one was supplied, and otherwise the common manifest.
    /// </summary>
    internal object SignedManifest => (object?)_manifestV2 ?? Manifest;
    public void Dispose() => _installerLease.Dispose();
}
