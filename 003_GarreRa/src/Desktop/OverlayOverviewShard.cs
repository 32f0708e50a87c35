namespace GarreRa.Desktop;

/// <summary>One shard of the overview display model.</summary>
public sealed record OverlayOverviewShard(string Id, string Label, int Count, bool IsOwn);
