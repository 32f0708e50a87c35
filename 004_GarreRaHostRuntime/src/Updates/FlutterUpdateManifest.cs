/*
 * Two immutable records hold update data: one identifies a packaged client build, and the other
 * reports how a started client came up, including its nonce, process ids and readiness flags.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Updates;

public sealed record FlutterPackageIdentity(
    int SchemaVersion,
    string ClientKind,
    string Architecture,
    string Channel,
    string Version,
    string Executable)
{
    /// <summary>
    /// Each property is declared by hand but is still set from its positional parameter, so
    /// construction, deconstruction, `with` copies and value equality work as in a plain positional
    /// record.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersion;
    public string ClientKind { get; init; } = ClientKind;
    public string Architecture { get; init; } = Architecture;
    public string Channel { get; init; } = Channel;
    public string Version { get; init; } = Version;
    public string Executable { get; init; } = Executable;
}

public sealed record FlutterUpdateStartupReceipt(
    string Nonce,
    string Version,
    int BridgeProtocol,
    int ClientProcessId,
    int HostProcessId,
    bool FirstFrameRendered,
    bool HostReady)
{
    public string Nonce { get; init; } = Nonce;
    public string Version { get; init; } = Version;
    public int BridgeProtocol { get; init; } = BridgeProtocol;
    public int ClientProcessId { get; init; } = ClientProcessId;
    public int HostProcessId { get; init; } = HostProcessId;
    public bool FirstFrameRendered { get; init; } = FirstFrameRendered;
    public bool HostReady { get; init; } = HostReady;
}
