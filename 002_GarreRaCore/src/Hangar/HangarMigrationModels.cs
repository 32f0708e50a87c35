namespace GarreRa.Core.Hangar;

/// <summary>The account a migration source is scoped to.</summary>
public sealed record MigrationOwner(string Environment, string Authority, string Subject);

/// <summary>
/// Raw ship fields carried by a migration preview. The
/// same object is what an executor staged value-for-value — exact full-content identity,
/// not a normalised comparison.
/// </summary>
public sealed record MigrationShipFields
{
    // No defaults: an accidental 8- vs 9-field construction must not compile.
    public MigrationShipFields(
        string Code,
        string DisplayName,
        string Source,
        DateTimeOffset ImportedAt,
        DateTimeOffset SyncedAt,
        string ImageMediaId,
        double CropFocusX,
        double CropFocusY,
        double CropZoom)
    {
        // Every one of the nine values is assigned here, so record equality compares all of them
        // and a staged copy matches only when each field is identical.
        this.Code = Code;
        this.DisplayName = DisplayName;
        this.Source = Source;
        this.ImportedAt = ImportedAt;
        this.SyncedAt = SyncedAt;
        this.ImageMediaId = ImageMediaId;
        this.CropFocusX = CropFocusX;
        this.CropFocusY = CropFocusY;
        this.CropZoom = CropZoom;
    }

    public string Code { get; init; }

    public string DisplayName { get; init; }

    public string Source { get; init; }

    public DateTimeOffset ImportedAt { get; init; }

    public DateTimeOffset SyncedAt { get; init; }

    public string ImageMediaId { get; init; }

    /// <summary>
    /// The crop values are compared as exact doubles, so a rounding difference counts as a changed
    /// ship.
    /// </summary>
    public double CropFocusX { get; init; }

    public double CropFocusY { get; init; }

    public double CropZoom { get; init; }
}

/// <summary>
/// One ship as a migration preview/executor sees it. <see cref="InstanceId"/> is the
/// row's real stable id — never a synthetic ordinal.
/// </summary>
public sealed record MigrationShip
{
    // No default: the instance id is the row's stable identity and must be supplied.
    public MigrationShip(
        string InstanceId,
        MigrationShipFields Fields,
        DateTimeOffset? LocalAddedAt = null)
    {
        // InstanceId is stored as given; nothing here checks it for null or empty.
        this.InstanceId = InstanceId;
        this.Fields = Fields;
        this.LocalAddedAt = LocalAddedAt;
    }

    /// <summary>
    /// The init setter still lets a `with` expression replace the id, which changes the row's
    /// identity.
    /// </summary>
    public string InstanceId { get; init; }

    /// <summary>
    /// Fields is a record, so two ships compare equal only when every field matches, not just the
    /// id.
    /// </summary>
    public MigrationShipFields Fields { get; init; }

    /// <summary>
    /// This stays null when the caller omits it.
    /// </summary>
    public DateTimeOffset? LocalAddedAt { get; init; }
}

/// <summary>
/// Ordered ships plus the owner they are scoped to — the unit a migration compares.
/// <see cref="State"/> is how a missing source is said apart from an empty and a
/// corrupt one.
/// </summary>
public sealed record MigrationHangarSource(
    MigrationOwner Owner,
    string IdentityNamespace,
    MigrationSourceState State,
    IReadOnlyList<MigrationShip> Ships);
