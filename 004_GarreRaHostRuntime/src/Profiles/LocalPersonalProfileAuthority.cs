/*
 * Merges selected modules from an imported local profile into the current one and returns a new
 * profile, leaving both inputs' module lists untouched. The selection and both profiles are
 * validated first, and the merged result is validated again before it is returned. Imported
 * modules keep the current module's visibility and position, and favorite-ship lists always come
 * from the current profile. The small records carry play style and schedule data; their Copy
 * methods duplicate the inner lists.
 */
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Profiles;

public sealed record LocalProfilePlayStyle(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Roles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Interests = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Support = null)
{
    /// <summary>
    /// Each non-null list becomes a new array and null lists stay null, so the copy shares no list
    /// instance with the original.
    /// </summary>
    public LocalProfilePlayStyle Copy() => new(Roles?.ToArray(), Interests?.ToArray(), Support?.ToArray());
}

public sealed record LocalProfileTimeWindow(
    IReadOnlyList<int> Days,
    string StartTime,
    string EndTime);

public sealed record LocalProfileSchedule(
    string TimeZoneId,
    string Rhythm,
    IReadOnlyList<LocalProfileTimeWindow> Windows)
{
    /// <summary>
    /// Rebuilds Windows and each window's Days as new arrays, while the other values are carried
    /// over by the with expression.
    /// </summary>
    public LocalProfileSchedule Copy() => this with
    {
        Windows = Windows
            .Select(w => w with { Days = w.Days.ToArray() })
            .ToArray()
    };
}

public static class SelectedLocalProfileImport
{
    public static LocalProfileContent Project(
        LocalProfileContent current,
        LocalProfileContent imported,
        LegacyProfileImportSelection selection)
    {
        selection.Validate();
        LocalPersonalProfileStore.Validate(current);
        LocalPersonalProfileStore.Validate(imported);

        // Edits happen on this separate list, so current.Modules itself is never modified.
        var modules = current.Modules.ToList();
        foreach (var id in selection.Modules)
        {
            // A missing module fails with import_source_missing, and more than one match makes
            // SingleOrDefault throw.
            var source = imported.Modules.SingleOrDefault(m => m.Id == id)
                ?? throw new LocalProfileException("profile_local.import_source_missing");
            var index = modules.FindIndex(m => m.Id == id);
            // An existing module is overwritten only when its id is also listed in ReplaceModules,
            // compared ordinally.
            if (index >= 0 && !selection.ReplaceModules.Contains(id, StringComparer.Ordinal))
                throw new LocalProfileException("profile_local.import_replacement_required");
            // Importing favorite-ships is refused while the favorites sit only at profile level
            // and no module holds them.
            if (id == "favorite-ships"
                && current.FavoriteShipIds is { Count: > 0 }
                && current.Modules.All(m => m.FavoriteShipIds is null))
            {
                throw new LocalProfileException("profile_local.import_reselection_required");
            }
            // A new module starts hidden at Position -1. Favorite ships are never taken from the
            // import: an existing favorite-ships module keeps a copy of its own list, empty when
            // null, and all other modules get null.
            var projected = source with
            {
                IsVisible = index >= 0 ? modules[index].IsVisible : false,
                Position = index >= 0 ? modules[index].Position : -1,
                FavoriteShipIds = id == "favorite-ships"
                    ? index >= 0 ? modules[index].FavoriteShipIds?.ToArray() ?? Array.Empty<string>() : Array.Empty<string>()
                    : null
            };
            // For example, 5 kept ids with an imported Span of 3 throws; a null list compares
            // false and passes.
            if (projected.FavoriteShipIds?.Count > projected.Span)
                throw new LocalProfileException("profile_local.import_reselection_required");
            if (index >= 0) modules[index] = projected;
            else modules.Add(projected);
        }

        var projectedProfile = current with
        {
            CallSign = selection.UseLegacyCallSign ? imported.CallSign : current.CallSign,
            Modules = modules,
            PlayStyle = selection.Modules.Contains("skilled-roles", StringComparer.Ordinal)
                ? imported.PlayStyle?.Copy()
                : current.PlayStyle,
            FavoriteShipIds = selection.Modules.Contains("favorite-ships", StringComparer.Ordinal)
                ? current.FavoriteShipIds ?? Array.Empty<string>()
                : current.FavoriteShipIds
        };
        // Runs after PlayStyle may have been replaced, so the main role is checked against the
        // final play style.
        projectedProfile = projectedProfile with
        {
            MainRole = LocalPersonalProfileStore.KeptMainRole(projectedProfile.MainRole, projectedProfile.PlayStyle)
        };
        LocalPersonalProfileStore.Validate(projectedProfile);
        return projectedProfile;
    }
}
