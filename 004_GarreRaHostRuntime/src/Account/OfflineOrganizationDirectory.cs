/*
 * Immutable records for offline organization data: an observed entry, a stored row with an
 * optional logo timestamp, and a versioned, timestamped directory of rows.
 */
using System;
using System.Collections.Generic;

namespace GarreRa.HostRuntime.Account;
internal sealed record OfflineOrganizationObservation(string Code, string Name, string LogoImageData, bool LogoDeferred);
internal sealed record OfflineOrganizationRow(string Id, string Name, string LogoImageData, DateTimeOffset? LogoCachedAtUtc);
internal sealed record OfflineOrganizationDirectory(string Version, DateTimeOffset CachedAtUtc,
    bool Complete, IReadOnlyList<OfflineOrganizationRow> Items);
