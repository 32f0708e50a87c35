/*
 * Records for one legacy hangar file read: a state, an optional snapshot with Sha256 text, source
 * and rows, and for each row its line number, raw text, optional ship and optional issue.
 */
using System.Collections.Generic;
using GarreRa.Core.Hangar;

namespace GarreRa.HostRuntime.Hangar;

internal sealed record LegacyHangarFileResult(
    string State,
    LegacyHangarRead? Snapshot = null);

internal sealed record LegacyHangarRead(
    string Sha256,
    MigrationHangarSource Source,
    IReadOnlyList<LegacyHangarRow> Rows);

internal sealed record LegacyHangarRow(
    int Line,
    string Raw,
    MigrationShip? Ship,
    string? Issue);
