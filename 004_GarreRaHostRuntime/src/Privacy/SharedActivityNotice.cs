namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// One shared activity, as <see cref="ISharedActivityReader"/> reads it. No caller reads its
/// members yet.
/// </summary>
internal sealed record class SharedActivityRead;

/// <summary>
/// One shared activity to present, as <see cref="ISharedActivitySink"/> takes it. No caller reads
/// its members yet.
/// </summary>
public sealed record class SharedActivityNotice;
