namespace GarreRa.Core.Hangar;

/// <summary>One aligned row of the migration preview.</summary>
public sealed record MigrationPreviewRow(
    int? LocalIndex,
    int? ServerIndex,
    MigrationRowState State);

/// <summary>Result of one migration preview.</summary>
public sealed record HangarMigrationPreviewResult(
    bool SourcesComparable,
    IReadOnlyList<MigrationPreviewRow> Rows);
